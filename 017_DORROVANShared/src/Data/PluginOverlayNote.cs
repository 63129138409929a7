namespace DORROVAN.Shared.Data;

/// <summary>
/// One selected plugin whose overlay entry is unreadable, with the kind of failure and
/// an optional error message.
/// </summary>
public sealed record PluginOverlayNote(PluginOverlayNoteKind Kind, string PluginName, string Error = null);

namespace DORROVAN.Shared.Data;

/// <summary>
/// One selected plugin whose overlay entry is unreadable, with the kind of failure and
/// an optional error message.
/// </summary>
public sealed record PluginOverlayNote(PluginOverlayNoteKind Kind, string PluginName, string Error = null);

/// <summary>Why a plugin's live overlay entry was noted.</summary>
public enum PluginOverlayNoteKind
{
    /// <summary>The live source threw; the bundled copy (if any) stays.</summary>
    LiveSourceUnreadable,
    /// <summary>The program needs GenericSetup, the bundle lacked it and the live copy was added.</summary>
    GenericSetupBakeMissing,
    /// <summary>The program needs GenericSetup and neither the bundle nor the server has it.</summary>
    GenericSetupUnavailable,
}

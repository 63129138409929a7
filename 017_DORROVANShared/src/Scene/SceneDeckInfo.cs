namespace DORROVAN.Shared.Scene;

/// <summary>
/// Payload describing a deck to spawn.
/// </summary>
public class SceneDeckInfo
{
    /// <summary>
    /// CardCount is passed through as given; nothing in this payload checks it against zero or a
    /// negative value.
    /// </summary>
    public Data.StandardDeckKind Kind { get; set; }
    public int CardCount { get; set; }
    public string? EnvelopePath { get; set; }
}

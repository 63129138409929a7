namespace lanrovel.plugins.models;

/// <summary>
/// Represents a game action with custom properties and display information.
/// </summary>
public sealed class GameActionDTO
{
    public Dictionary<string, string> Properties { get; set; }
    public string DisplayName { get; set; }

    public GameActionDTO()
    {
        Properties = new Dictionary<string, string>();
        DisplayName = string.Empty;
    }

    public GameActionDTO(Dictionary<string, string> properties, string displayName)
    {
        // The dictionary is stored as given, not copied, and may be null, unlike with the
        // parameterless constructor.
        Properties = properties;
        DisplayName = displayName;
    }
}

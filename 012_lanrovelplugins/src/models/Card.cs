namespace lanrovel.plugins.models;

/// <summary>
/// One card in play: its identity, face and movability, and the JSON attribute bag that plugins
/// read (see <see cref="CardIdentity"/>). A null OtherAttributes marks a thinned card whose
/// attributes are restored from state.
/// </summary>
[Serializable]
public sealed class Card
{
    public string CardGuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsFaceUp { get; set; }
    public bool IsMovable { get; set; }
    public string? OtherAttributes { get; set; }
}

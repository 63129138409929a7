namespace lanrovel.plugins.models;

/// <summary>
/// Card actions carried by a move; the engine stamps them into the moved cards' OtherAttributes
/// as JSON text.
/// </summary>
[Serializable]
public sealed class CardActions
{
    public string Json { get; set; } = "";
}

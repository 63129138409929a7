namespace lanrovel.plugins.models;

/// <summary>
/// Base implementation of IStandaloneTurn for rule engine plugins.
/// </summary>
public sealed class Rule_Engine_GameTurn : IStandaloneTurn
{
    /// <summary>
    /// The fields are readonly, so a turn cannot be changed once it is built.
    /// </summary>
    private readonly string _turnId;
    private readonly string _payload;
    private readonly string _author;
    private readonly int _turnIndex;

    public string TurnId => _turnId;

    public string Payload => _payload;

    public string Author => _author;

    /// <summary>
    /// The index of this turn in the game's turn sequence.
    /// </summary>
    public int TurnIndex => _turnIndex;

    /// <summary>
    /// Timestamp of when the turn was created.
    /// </summary>
    public DateTime? Timestamp { get; }

    /// <summary>
    /// Constructs a new turn for the rule engine.
    /// </summary>
    public Rule_Engine_GameTurn(int turnIndex, string turnId, string payload, string author, DateTime? timestamp = null)
    {
        // Nothing here checks for null or empty values; they are stored exactly as passed.
        _turnId = turnId;
        _payload = payload;
        _author = author;
        _turnIndex = turnIndex;
        // Timestamp stays null unless the caller supplies one, so readers must handle a missing
        // value.
        Timestamp = timestamp;
    }
}

/*
 * Holds one standalone-play turn in read-only fields behind IStandaloneTurn's properties, so
 * payload, author and index cannot change after construction.
 */
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models;

/// <summary>Standalone-play turn: a payload with its author and turn index (-1 when not given).</summary>
public sealed class REStandaloneTurn : IStandaloneTurn
{
    private readonly string _payload;
    private readonly string _author;
    private readonly int _turnIndex;

    public string Payload => _payload;
    public string Author => _author;
    public int TurnIndex => _turnIndex;

    /// <summary>
    /// System.Text.Json builds instances through this constructor, matching turnIndex, payload and
    /// author to the properties by name, ignoring case.
    /// </summary>
    [JsonConstructor]
    public REStandaloneTurn(int turnIndex, string payload, string author)
    {
        _payload = payload;
        _author = author;
        _turnIndex = turnIndex;
    }

    public REStandaloneTurn(string payload, string author)
    {
        _payload = payload;
        _author = author;
        _turnIndex = -1;
    }
}

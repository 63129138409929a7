namespace lanrovel.plugins.models;

/// <summary>
/// The keys of the table score payload that <see cref="GameFacts.TableScoreJson"/> writes and the
/// GameFacts table readers read.
/// </summary>
public sealed class ScoreProperties
{
    public int RoundsClosed { get; set; }
    public bool Over { get; set; }
    public List<double?[]>? Rounds { get; set; }
    public List<int>? Overtricks { get; set; }
    public double? Target { get; set; }
    public double? Floor { get; set; }
    public bool RoundsByGame { get; set; }
}

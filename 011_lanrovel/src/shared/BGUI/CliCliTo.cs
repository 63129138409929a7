namespace lanrovel.shared.BGUI;

/// <summary>
/// Addressee of a client-to-client message: everyone, the players, or a single user.
/// </summary>
public class CliCliTo
{
    private readonly string _value;

    /// <summary>
    /// Private, so the only addressees are All, Players and UserUid values.
    /// </summary>
    private CliCliTo(string value)
    {
        _value = value;
    }

    public static CliCliTo UserUid(string userUid) => new CliCliTo(userUid);

    /// <summary>
    /// The string sent on the wire: "all", "players" or the user uid as given.
    /// </summary>
    public override string ToString() => _value;

    public static readonly CliCliTo All = new CliCliTo("all");
    public static readonly CliCliTo Players = new CliCliTo("players");
}

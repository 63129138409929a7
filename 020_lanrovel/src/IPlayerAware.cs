/// <summary>
/// Supplies a player name for use in log messages.
/// </summary>
internal interface IPlayerAware
{
    string GetPlayerNameForLogging();
}

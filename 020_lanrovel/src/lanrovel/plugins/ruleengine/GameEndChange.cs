/*
 * Outcomes of a game-end check: none, ended, changed or reopened.
 */
namespace lanrovel.plugins.ruleengine
{
    public enum GameEndChange
    {
        None,
        Ended,
        Changed,
        Reopened
    }
}

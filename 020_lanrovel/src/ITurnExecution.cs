/*
 * Executes a foreign move synchronously and re-drives a user move asynchronously, each reporting
 * success.
 */
using System.Threading.Tasks;
using lanrovel.plugins.models;

internal interface ITurnExecution
{
    bool ExecuteForeignMove(Move move);

    Task<bool> RedriveUserMove(MoveBase move);
}

using lanrovel.shared.ClientServer.Users;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.Network;

/// <summary>
/// Hands a server-issued username propagation to the host's sink. No sink: the propagation is
/// skipped (logged). A sink that throws fails the awaiting caller.
/// </summary>
internal static class UsernamePropagationDelivery
{
    public static Task DeliverAsync(Func<UsernamePropagation, Task>? sink, UsernamePropagation propagation, ILogger logger)
    {
        if (sink is null)
        {
            logger.LogInformation("No username propagation sink wired; propagation for {UserUid} skipped", propagation.UserUid);
            return Task.CompletedTask;
        }
        logger.LogInformation("Delivering username propagation for {UserUid}", propagation.UserUid);
        return sink(propagation);
    }
}

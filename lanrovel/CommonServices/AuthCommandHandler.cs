namespace lanrovel.client.CommonServices;

using System.CommandLine;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>The sign-in command of one server profile.</summary>
public sealed class AuthCommandHandler(LocalAuthManager auth, ILogger logger)
{
    /// <summary>
    /// <c>NAME [--username U] [--password P]</c>: signs in and keeps the session in the keyfile.
    /// What is not given is asked for on the console (the password without echo).
    /// </summary>
    public Command CreateAuthCommand(string name, string description)
    {
        var username = new Option<string?>("--username", "The account's username (asked for when not given).");
        var password = new Option<string?>("--password", "The password (asked for when not given).");
        var command = new Command(name, description) { username, password };
        command.SetHandler(async context =>
        {
            var user = context.ParseResult.GetValueForOption(username) ?? Ask("Username: ", false);
            var secret = context.ParseResult.GetValueForOption(password) ?? Ask("Password: ", true);
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(secret))
            {
                logger.LogError("A username and a password are needed.");
                context.ExitCode = 2;
                return;
            }
            if (await auth.Login(user, secret))
            {
                logger.LogInformation("Signed in to {Server} as {Username} ({UserUid}).", auth.ServerUrl, auth.Username(), auth.UserUid());
            }
            else
            {
                logger.LogError("Sign-in to {Server} failed for {Username}.", auth.ServerUrl, user);
                context.ExitCode = 1;
            }
        });
        return command;
    }

    /// <summary>One line from the console; a secret is read key by key without echo when the input
    /// is a terminal.</summary>
    private static string? Ask(string prompt, bool secret)
    {
        Console.Error.Write(prompt);
        if (!secret) return Console.ReadLine()?.Trim();
        if (Console.IsInputRedirected) return Console.ReadLine();
        var text = new StringBuilder();
        for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
        {
            if (key.Key == ConsoleKey.Backspace) { if (text.Length > 0) text.Length--; }
            else if (!char.IsControl(key.KeyChar)) text.Append(key.KeyChar);
        }
        Console.Error.WriteLine();
        return text.ToString();
    }
}

/*
 * Reports the outcome of a login attempt; Succeeded falls back to a welcome message naming the
 * user when no message is given.
 */
namespace DORROVAN.Shared.Services;

public class LoginResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Username { get; set; }

    public static LoginResult Succeeded(string username, string? message = null)
        => new LoginResult { Success = true, Username = username, Message = message ?? $"Welcome, {username}!" };

    public static LoginResult Failed(string message)
        => new LoginResult { Success = false, Message = message };
}

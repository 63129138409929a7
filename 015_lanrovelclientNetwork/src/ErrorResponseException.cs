namespace lanrovel.client.Network;

/// <summary>
/// Thrown when the server answers a request with an ErrorResponse.
/// Consumers can match on Code to programmatically handle specific errors (e.g. "Conflict", "NotFound").
/// </summary>
public class ErrorResponseException : Exception
{
    /// <summary>
    /// Server error code, kept apart from the message text so callers can branch on it without
    /// parsing Message.
    /// </summary>
    public string Code { get; }

    public ErrorResponseException(string code, string message) : base(message)
    {
        Code = code;
    }
}

/*
 * Holds either a success value or an error message, built only through the two factories since the
 * constructor is private.
 */
namespace DORROVAN.Shared.Data;

public class Result<T>
{
    public bool IsSuccess { get; private set; }
    public T? Value { get; private set; }
    public string Error { get; private set; } = string.Empty;

    private Result()
    {
    }

    public static Result<T> Success(T value) => new()
    {
        IsSuccess = true,
        Value = value
    };

    /// <summary>
    /// A null error becomes "Unknown error", so Error is never null.
    /// </summary>
    public static Result<T> Failure(string error) => new()
    {
        IsSuccess = false,
        Error = error ?? "Unknown error",
    };
}

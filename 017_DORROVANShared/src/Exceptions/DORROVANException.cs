using System.Text;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Exceptions;

/// <summary>
/// A failure of the shared library whose message can carry the diagnostics of the system that raised it.
/// </summary>
public class DORROVANException : Exception
{
    public DORROVANException(string message) : base(message) { }

    /// <summary>
    /// The message followed by the diagnostics snapshot of each given source that offers one.
    /// </summary>
    public static string CreateDiagnosticErrorMessage(string message, params object?[] sources)
    {
        var sb = new StringBuilder(message);
        foreach (var source in sources)
        {
            if (source is not IDiagnosticProvider provider) continue;
            try
            {
                var snapshot = provider.GetDiagnostics();
                sb.AppendLine().Append(snapshot.SystemName).Append(": ")
                    .Append(string.Join(", ", snapshot.Entries.Select(e => $"{e.Name}={e.Count}")));
            }
            catch (Exception ex)
            {
                sb.AppendLine().Append($"({source.GetType().Name} diagnostics unavailable: {ex.Message})");
            }
        }
        return sb.ToString();
    }
}

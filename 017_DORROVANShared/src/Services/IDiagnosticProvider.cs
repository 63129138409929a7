namespace DORROVAN.Shared.Services;

/// <summary>
/// A system that can report its retained state (see DiagnosticSnapshot).
/// </summary>
public interface IDiagnosticProvider
{
    DiagnosticSnapshot GetDiagnostics();
}

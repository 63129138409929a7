namespace DORROVAN.Shared.Data;

/// <summary>
/// Auto is the first member, so it is the zero and default value.
/// </summary>
public enum PolygonTangentMode
{
    Auto,
    Symmetric,
    Broken,
}

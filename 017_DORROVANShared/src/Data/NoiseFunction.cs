namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the noise function applied to a color layer.
/// </summary>
public enum NoiseFunction
{
    /// <summary>
    /// No noise function - layer passes through unchanged.
    /// </summary>
    None,
    /// <summary>
    /// Added after None, which stays 0 and means no noise.
    /// </summary>
    Turbulence,
    FractalNoise,
}

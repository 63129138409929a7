namespace DORROVAN.Core.Component;

/// <summary>
/// A position, rotation, spacing or size in table coordinates, with the x, y, z shape of the
/// serialized Vector3Json. A value type: default is the zero vector.
/// </summary>
internal struct REngVector3
{
    public float x { get; set; }
    public float y { get; set; }
    public float z { get; set; }

    public static REngVector3 Zero => default;
}

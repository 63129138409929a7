using System;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Three.js BufferGeometry data transmitted from server to client.
/// Represents a prism card with two textured faces (+Y and -Y) and six side faces.
/// </summary>
public class CardMeshData
{
    /// <summary>Flat array of [x, y, z] per vertex, count = vertexCount * 3</summary>
    public float[] Positions { get; set; } = Array.Empty<float>();

    /// <summary>Flat array of [nx, ny, nz] per vertex, count = vertexCount * 3</summary>
    public float[] Normals { get; set; } = Array.Empty<float>();

    /// <summary>Flat array of [u, v] per vertex, count = vertexCount * 2</summary>
    public float[] UVs { get; set; } = Array.Empty<float>();

    /// <summary>Face A indices — front face, normal +Y, 2 triangles (6 indices), CCW from +Y viewpoint</summary>
    public int[] FaceAIndices { get; set; } = Array.Empty<int>();

    /// <summary>Face B indices — back face, normal -Y, 2 triangles (6 indices), CCW from -Y viewpoint</summary>
    public int[] FaceBIndices { get; set; } = Array.Empty<int>();

    /// <summary>Side indices — 6 faces × 2 triangles × 3 indices = 36 indices total</summary>
    public int[] SideIndices { get; set; } = Array.Empty<int>();

    /// <summary>Card width in meters (half of WorldWidth attribute)</summary>
    public float WidthM { get; set; }

    /// <summary>Card height in meters (half of WorldHeight attribute)</summary>
    public float HeightM { get; set; }

    /// <summary>Card thickness in meters (half of WorldThickness attribute)</summary>
    public float ThicknessM { get; set; }

    /// <summary>
    /// Positions and Normals hold three floats per vertex and UVs two, so for 24 vertices the
    /// arrays hold 72, 72 and 48 values. Index arrays refer to these vertices.
    /// </summary>
    public CardMeshData() { }
}

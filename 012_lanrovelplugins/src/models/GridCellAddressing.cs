using System;
using System.Security.Cryptography;

namespace lanrovel.plugins.models;

/// <summary>
/// Deterministic cell addressing for the grid component: cell GUID derivation and the cell
/// <c>SequenceIndex</c> packing.
/// </summary>
public static class GridCellAddressing
{
    /// <summary>
    /// Derive a cell's container GUID from its grid's GUID and its (x,y) coordinate using
    /// SHA-256, so a reference to a cell stays valid across saves without any scan.
    /// </summary>
    public static Guid DeriveGridCellGuid(Guid gridGuid, int x, int y)
    {
        // 16-byte grid GUID (Guid.ToByteArray layout) + x + y as signed 32-bit little-endian.
        // SHA-256 the 24 bytes, keep the first 16 as the new GUID.
        var buf = new byte[24];
        // Byte order follows Guid.ToByteArray, so the derived GUID depends on that layout as well
        // as the value; a different byte order would give different cell GUIDs for existing grids.
        Buffer.BlockCopy(gridGuid.ToByteArray(), 0, buf, 0, 16);
        // Coordinates are written little-endian by hand, so the hash input is the same whatever
        // the host byte order; negative values use their two's-complement bytes.
        WriteInt32LittleEndian(buf, 16, x);
        WriteInt32LittleEndian(buf, 20, y);
        byte[] hash;
        // The first 16 hash bytes become the GUID unchanged, with no version bits set, so the same
        // grid and (x, y) always give the same GUID.
        using (var sha = SHA256.Create()) hash = sha.ComputeHash(buf);
        var first16 = new byte[16];
        Buffer.BlockCopy(hash, 0, first16, 0, 16);
        return new Guid(first16);
    }

    /// <summary>
    /// Pack a grid cell's (x, y) and the grid's registry slot into the flat 32-bit
    /// <see cref="ContainerAddress"/> sequence: x at bits 15..24, y at bits 5..14, and the
    /// 11-bit grid index split over bits 0..4 and 25..30. Coordinates stay within 10 bits
    /// (1024 cells per edge); up to 2048 grids.
    /// </summary>
    public static int Pack(int x, int y, int gridIndex = 0)
    {
        // The range check covers all three inputs, although the exception names only gridIndex.
        if (x < 0 || y < 0 || x > 0x3FF || y > 0x3FF || gridIndex < 0 || gridIndex > 0x7FF)
            throw new System.ArgumentOutOfRangeException(nameof(gridIndex),
                "Grid address exceeds its coordinate or identity range.");
        // Example: Pack(3, 2, 40) = 3<<15 (98304) | 2<<5 (64) | 40&0x1F (8) | (40>>5)<<25
        // (33554432) = 33652808. Bit 31 is never set because gridIndex is at most 0x7FF, so the
        // result is never negative.
        return (x << 15) | (y << 5) | (gridIndex & 0x1F) | (((gridIndex >> 5) & 0x3FF) << 25);
    }

    /// <summary>
    /// A grid cell's registry index from its <see cref="ContainerAddress"/> sequence — the
    /// low 5 bits at 0..4 and the high bits from bit 25 up.
    /// </summary>
    public static int GridIndexOf(int sequence) => (sequence & 0x1F) | ((sequence >> 25) << 5);

    private static void WriteInt32LittleEndian(byte[] buf, int offset, int value)
    {
        // Writes the low byte first, the same layout BitConverter gives on a little-endian host.
        buf[offset]     = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        buf[offset + 3] = (byte)((value >> 24) & 0xFF);
    }
}

using System;

namespace lanrovel.plugins.models;

/// <summary>
/// Packed track address: x occupies the low 9 bits of the sequence index, the track sequence
/// the bits above it (up to 4,194,304 track sequence slots).
/// </summary>
public static class TrackCellAddressing
{
    public const int GroupIndex = 22;
    public const int MaxX = 0x1FF;
    public const int MaxTrackSequence = 0x3FFFFF;

    public static int Pack(int x, int trackSequence)
    {
        if (x < 0 || x > MaxX) throw new ArgumentOutOfRangeException(nameof(x));
        if (trackSequence < 0 || trackSequence > MaxTrackSequence)
            throw new ArgumentOutOfRangeException(nameof(trackSequence));
        // x fits in the low 9 bits (0..511), so the addition cannot carry into the sequence bits:
        // x = 5, sequence = 2 gives 1029.
        return (trackSequence << 9) + x;
    }

    public static int XOf(int sequence) => sequence & MaxX;
    /// <summary>
    /// Unsigned shift keeps the result non-negative even if the sign bit is set.
    /// </summary>
    public static int TrackSequenceOf(int sequence) => sequence >>> 9;

    public static ContainerAddress Address(int site, int trackSequence, int x)
        => new(1, site, GroupIndex, Pack(x, trackSequence));
}

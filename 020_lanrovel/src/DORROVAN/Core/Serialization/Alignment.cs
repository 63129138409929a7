/*
 * Lists serialized alignment values, matching the label text alignment members one for one.
 */
namespace DORROVAN.Core.Serialization
{
    internal enum Alignment
    {
        Top,
        Bottom,
        Left,
        Right,
        Center,
        Automatic,
        Baseline
    }
}

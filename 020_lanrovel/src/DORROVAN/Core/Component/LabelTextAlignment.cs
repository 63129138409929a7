/*
 * Lists placements for label text, including automatic and baseline options.
 */
namespace DORROVAN.Core.Component
{
    internal enum LabelTextAlignment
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

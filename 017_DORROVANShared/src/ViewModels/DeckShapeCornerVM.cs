/*
 * Plain data for one labeled card corner: identifier strings, a radius in millimetres and X and Y
 * coordinates. Its strings default to empty rather than null.
 */
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.ViewModels
{
    public class DeckShapeCornerVM
    {
        public string Id       { get; set; } = string.Empty;
        public string Number   { get; set; } = string.Empty;
        public string Label    { get; set; } = string.Empty;
        public float  RadiusMm { get; set; }

        public float  X        { get; set; }
        public float  Y        { get; set; }
    }
}

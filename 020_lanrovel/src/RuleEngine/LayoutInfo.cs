/*
 * Holds horizontal and vertical alignment choices as enums nested in a static class, both with
 * Center as the middle value.
 */
using DORROVAN.Core.Component;

namespace RuleEngine
{
    internal static class LayoutInfo
    {
        internal enum HorizontalAlignment
        {
            Left,
            Center,
            Right
        }

        internal enum VerticalAlignment
        {
            Top,
            Center,
            Bottom
        }
    }
}

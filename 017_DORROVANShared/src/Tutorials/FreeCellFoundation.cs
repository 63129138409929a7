using System;

namespace DORROVAN.Shared.Tutorials
{
    /// <summary>
    /// FreeCell-family foundation rule shared by editor tutorials.
    /// </summary>
    public static class FreeCellFoundation
    {
        /// <summary>
        /// 13 cards per foundation pile, one for each rank of a suit.
        /// </summary>
        public const int MaxCards = 13;
        /// <summary>
        /// Name of the first foundation zone; IsNamedLikeOne also accepts the others.
        /// </summary>
        public const string FirstName = "Foundation 1";

        /// <summary>
        /// All four must hold: no stacking, exactly one slot holding 13 cards, and a multi-drop of
        /// "one" compared case-sensitively. For example "One" does not match, and a null multiDrop
        /// returns false.
        /// </summary>
        public static bool Matches(
            bool stacking,
            int slots,
            int slotMax,
            string multiDrop)
            => !stacking
            && slots == 1
            && slotMax == MaxCards
            && string.Equals(multiDrop, "one", StringComparison.Ordinal);

        /// <summary>
        /// Foundation-family identity, independent of the <see cref="Matches"/>
        /// shape. Name-based: foundation zones are named "Foundation 1..n".
        /// </summary>
        public static bool IsNamedLikeOne(string name)
            => !string.IsNullOrWhiteSpace(name)
            && name.Trim().StartsWith(
                "Foundation",
                StringComparison.OrdinalIgnoreCase);
    }
}

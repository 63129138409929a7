using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Reference to a Color Set catalog item.
    /// </summary>
    [Serializable]
    [Obsolete("ColorSets are now stored as Color keywords in KeywordManifest. Use BlockColor.KeywordId/KeywordValueId instead.")]
    public struct ColorSetReference
    {
        /// <summary>The unique ID of the Color Set</summary>
        public string ColorSetId;

        /// <summary>Returns true if the ID is non-null and non-empty</summary>
        public bool IsValid => !string.IsNullOrEmpty(ColorSetId);

        /// <summary>Create a Color Set reference</summary>
        public static ColorSetReference FromColorSet(string colorSetId) => new ColorSetReference
        {
            ColorSetId = colorSetId
        };

        /// <summary>Create an empty reference</summary>
        public static ColorSetReference Empty => new ColorSetReference
        {
            ColorSetId = null
        };

        /// <summary>
        /// Equality and hash use only ColorSetId; two empty references (null ids) are equal and
        /// hash to 0.
        /// </summary>
        public override string ToString() => IsValid ? $"ColorSetReference({ColorSetId})" : "ColorSetReference(Empty)";

        public override bool Equals(object obj)
        {
            if (obj is ColorSetReference other)
                return ColorSetId == other.ColorSetId;
            return false;
        }

        /// <summary>
        /// A null id hashes to 0, consistent with Equals treating two null ids as equal.
        /// </summary>
        public override int GetHashCode() => ColorSetId?.GetHashCode() ?? 0;
    }
}

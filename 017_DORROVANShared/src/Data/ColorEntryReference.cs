using System;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Unified reference for a color entry regardless of which container type it lives in.
    /// </summary>
    [Serializable]
    public struct ColorEntryReference
    {
        /// <summary>The type of container this color entry is in</summary>
        public ColorContainerType ContainerType;

        /// <summary>
        /// ID of the parent container.
        /// Interpretation depends on ContainerType:
        /// - ColorSet: the ColorSet UID
        /// - ColorFolder: the folder UID
        /// - Unsorted: null (colors are direct children of catalog root)
        /// </summary>
        public string ContainerId;

        /// <summary>The unique ID of the color entry within its container</summary>
        public string ColorEntryId;

        /// <summary>
        /// Returns true if the container type is set and both IDs are non-null and non-empty.
        /// For Unsorted containers, ContainerId may be null so use a separate check.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            ContainerType != ColorContainerType.None &&
            !string.IsNullOrEmpty(ContainerId) &&
            !string.IsNullOrEmpty(ColorEntryId);

        /// <summary>Create a reference to a color in a Color Set</summary>
        public static ColorEntryReference FromColorSet(string colorSetId, string colorEntryId) => new ColorEntryReference
        {
            ContainerType = ColorContainerType.ColorSet,
            ContainerId = colorSetId,
            ColorEntryId = colorEntryId
        };

        /// <summary>Create a reference to a color in a Color Folder</summary>
        public static ColorEntryReference FromColorFolder(string colorFolderId, string colorEntryId) => new ColorEntryReference
        {
            ContainerType = ColorContainerType.ColorFolder,
            ContainerId = colorFolderId,
            ColorEntryId = colorEntryId
        };

        /// <summary>Create a reference to a color directly in the catalog root (Unsorted)</summary>
        public static ColorEntryReference FromUnsorted(string colorEntryId) => new ColorEntryReference
        {
            ContainerType = ColorContainerType.Unsorted,
            ContainerId = null,
            ColorEntryId = colorEntryId
        };

        /// <summary>Create an empty reference</summary>
        public static ColorEntryReference Empty => new ColorEntryReference
        {
            ContainerType = ColorContainerType.None,
            ContainerId = null,
            ColorEntryId = null
        };

        /// <summary>
        /// Unsorted references always have a null ContainerId, so IsValid is false and they print
        /// as Empty even when ColorEntryId is set.
        /// </summary>
        public override string ToString() =>
            IsValid ? $"ColorEntryReference({ContainerType}: {ContainerId}/{ColorEntryId})" : "ColorEntryReference(Empty)";
    }
}

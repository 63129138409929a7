/*
 * Stores a reusable widget as JSON together with .NET type names so it can be rebuilt later.
 * FromElementData serializes one element and, optionally, its children unchanged.
 * FromFolderChildren clones a set of elements and shifts them so their shared bounding box starts
 * at zero. The Deserialize methods reverse this, resolving the stored type names and skipping
 * anything that is not a CardElementData. Children are stored in two layers: each child's JSON
 * uses the caller's settings, while the list that wraps them uses default settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class WidgetDefinitionData
    {
        public string WidgetName = string.Empty;
        public string GroupName = string.Empty;
        public int Priority = 0;
        /// <summary>
        /// Holds a display name from GetWidgetTypeName, or "Folder" for folder widgets.
        /// </summary>
        public string WidgetType = string.Empty;
        public BlockType BlockType = BlockType.Undefined;
        /// <summary>
        /// Records the element size, or for folders the size of the children's bounding box.
        /// </summary>
        public float SourceWidth = 0f;
        public float SourceHeight = 0f;
        public string ElementDataJson = string.Empty;
        /// <summary>
        /// An assembly-qualified type name when one is available. Type.GetType needs it to find
        /// types outside the calling assembly.
        /// </summary>
        public string ElementDataTypeName = string.Empty;
        public string ChildElementsJson = string.Empty;
        public bool IsFolderWidget = false;
        public int Version = 1;

        // Widget type classification
        private static readonly Dictionary<BlockType, string> s_WidgetTypeNames = new Dictionary<BlockType, string>
        {
            { BlockType.LandingPad, "Landing Pad" },
            { BlockType.Button, "Button" },
            { BlockType.Label, "Label" },
            { BlockType.PlayfieldImage, "Image" },
            { BlockType.Grid, "Grid" },
            { BlockType.HexGrid, "Hex Grid" },
            { BlockType.Deck, "Deck" },
            { BlockType.Dice, "Dice" },
            { BlockType.Group, "Group" },
            { BlockType.Layout, "Layout" }
        };

        public static string GetWidgetTypeName(BlockType blockType)
        {
            // Block types missing from the table fall back to their enum name.
            return s_WidgetTypeNames.TryGetValue(blockType, out string typeName) ? typeName : blockType.ToString();
        }

        public bool HasChildElements => !string.IsNullOrEmpty(ChildElementsJson);

        [Serializable]
        private class ChildElementEntry
        {
            public string TypeName = string.Empty;
            public string DataJson = string.Empty;
        }

        /// <summary>
        /// Sorts block types into three numbered sections: Deck and Dice go to 0, LandingPad and
        /// Layout to 1, and everything else to 2.
        /// </summary>
        public static int GetSectionIndex(BlockType blockType)
        {
            switch (blockType)
            {
                case BlockType.Deck:
                case BlockType.Dice:
                    return 0;
                case BlockType.LandingPad:
                case BlockType.Layout:
                    return 1;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Throws if the folder name or settings are missing, or if the list is null or empty.
        /// </summary>
        public static WidgetDefinitionData FromFolderChildren(string folderName, string groupName, int priority, JsonSerializerSettings jsonSettings, List<CardElementData> childElements)
        {
            if (string.IsNullOrEmpty(folderName))
                throw new ArgumentNullException(nameof(folderName));
            if (jsonSettings == null)
                throw new ArgumentNullException(nameof(jsonSettings));
            if (childElements == null || childElements.Count == 0)
                throw new ArgumentException("Folder widget requires at least one child element", nameof(childElements));

            // Computes the union of the child rectangles; null children are skipped. For example,
            // children at (10,5) sized 20x20 and (40,15) sized 10x10 give a minimum of (10,5) and
            // a maximum of (50,35).
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (CardElementData child in childElements)
            {
                if (child == null) continue;
                float x = child.PositionX.Value;
                float y = child.PositionY.Value;
                float right = x + child.Width.Value;
                float bottom = y + child.Height.Value;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (right > maxX) maxX = right;
                if (bottom > maxY) maxY = bottom;
            }

            var entries = new List<ChildElementEntry>(childElements.Count);
            foreach (CardElementData child in childElements)
            {
                if (child == null) continue;
                // Works on a clone so the caller's elements keep their positions. ElementId is
                // copied back because CreateClone does not set it.
                CardElementData clone = child.CreateClone(null);
                clone.ElementId = child.ElementId;
                // Rebases the clone against the box minimum: the example children end up at (0,0)
                // and (30,10).
                clone.PositionX = LengthValue.FromMillimeters(child.PositionX.Value - minX);
                clone.PositionY = LengthValue.FromMillimeters(child.PositionY.Value - minY);
                entries.Add(new ChildElementEntry
                {
                    TypeName = clone.GetType().AssemblyQualifiedName ?? clone.GetType().FullName ?? string.Empty,
                    DataJson = JsonConvert.SerializeObject(clone, jsonSettings)
                });
            }

            // Out-of-range priorities are clamped to 0–100, so 150 becomes 100. The example gives
            // SourceWidth 40 and SourceHeight 30.
            return new WidgetDefinitionData
            {
                WidgetName = folderName,
                GroupName = string.IsNullOrEmpty(groupName) ? "Folders" : groupName,
                Priority = Math.Max(0, Math.Min(100, priority)),
                WidgetType = "Folder",
                BlockType = BlockType.Group,
                ElementDataJson = string.Empty,
                ElementDataTypeName = string.Empty,
                SourceWidth = Math.Max(0f, maxX - minX),
                SourceHeight = Math.Max(0f, maxY - minY),
                ChildElementsJson = JsonConvert.SerializeObject(entries),
                IsFolderWidget = true,
                Version = 1
            };
        }

        /// <summary>
        /// Creates a widget definition from a CardElementData.
        /// </summary>
        /// <param name="childElements">Optional child elements for container widgets (Landing Pads)</param>
        public static WidgetDefinitionData FromElementData(CardElementData elementData, string widgetName, string groupName, int priority, JsonSerializerSettings jsonSettings, List<CardElementData> childElements = null)
        {
            // Unlike FromFolderChildren, a null widget name falls back to the element's name, and
            // children are serialized as given, without cloning or rebasing.
            if (elementData == null)
                throw new ArgumentNullException(nameof(elementData));
            if (jsonSettings == null)
                throw new ArgumentNullException(nameof(jsonSettings), "JsonSerializerSettings must be provided (use JsonNetSettings.Default)");

            var widget = new WidgetDefinitionData
            {
                WidgetName = widgetName ?? elementData.ElementName ?? string.Empty,
                GroupName = string.IsNullOrEmpty(groupName) ? "Uncategorized" : groupName,
                Priority = Math.Max(0, Math.Min(100, priority)),
                WidgetType = GetWidgetTypeName(elementData.BlockType),
                BlockType = elementData.BlockType,
                ElementDataJson = Newtonsoft.Json.JsonConvert.SerializeObject(elementData, jsonSettings),
                ElementDataTypeName = elementData.GetType().AssemblyQualifiedName ?? elementData.GetType().FullName ?? string.Empty,
                SourceWidth = elementData.Width.Value,
                SourceHeight = elementData.Height.Value,
                Version = 1
            };

            // Store child elements if provided (for Landing Pad containers)
            if (childElements != null && childElements.Count > 0)
            {
                var childEntries = new System.Collections.Generic.List<ChildElementEntry>();
                foreach (var child in childElements)
                {
                    childEntries.Add(new ChildElementEntry
                    {
                        TypeName = child.GetType().AssemblyQualifiedName ?? child.GetType().FullName ?? string.Empty,
                        DataJson = Newtonsoft.Json.JsonConvert.SerializeObject(child, jsonSettings)
                    });
                }
                // The outer list is serialized with default settings, and DeserializeChildElements
                // reads it back the same way.
                widget.ChildElementsJson = Newtonsoft.Json.JsonConvert.SerializeObject(childEntries);
            }

            return widget;
        }

        public CardElementData DeserializeElementData(JsonSerializerSettings jsonSettings)
        {
            // This check runs before the settings check, so an empty widget returns null even when
            // the settings are null.
            if (string.IsNullOrEmpty(ElementDataJson) || string.IsNullOrEmpty(ElementDataTypeName))
                return null;
            if (jsonSettings == null)
                throw new ArgumentNullException(nameof(jsonSettings));
            var type = System.Type.GetType(ElementDataTypeName);
            // Returns null rather than throwing when the type cannot be resolved or does not
            // derive from CardElementData.
            if (type == null || !typeof(CardElementData).IsAssignableFrom(type))
                return null;
            return Newtonsoft.Json.JsonConvert.DeserializeObject(ElementDataJson, type, jsonSettings) as CardElementData;
        }

        /// <summary>
        /// Deserializes child elements for container widgets (Landing Pads).
        /// Returns empty list if no child elements stored.
        /// </summary>
        public List<CardElementData> DeserializeChildElements(JsonSerializerSettings jsonSettings)
        {
            var result = new System.Collections.Generic.List<CardElementData>();
            if (string.IsNullOrEmpty(ChildElementsJson))
                return result;
            if (jsonSettings == null)
                throw new ArgumentNullException(nameof(jsonSettings));

            // A JSON "null" yields a null list, which is treated as having no children.
            var childEntries = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<ChildElementEntry>>(ChildElementsJson);
            if (childEntries == null)
                return result;

            foreach (var entry in childEntries)
            {
                // Skips incomplete or unresolvable entries one by one, so the rest still load and
                // the result can be shorter than the stored list.
                if (string.IsNullOrEmpty(entry.TypeName) || string.IsNullOrEmpty(entry.DataJson))
                    continue;

                var type = System.Type.GetType(entry.TypeName);
                if (type == null || !typeof(CardElementData).IsAssignableFrom(type))
                    continue;

                if (Newtonsoft.Json.JsonConvert.DeserializeObject(entry.DataJson, type, jsonSettings) is CardElementData element)
                    result.Add(element);
            }

            return result;
        }
    }
}

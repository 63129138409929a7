using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Editor-side layer, folder, guide and display state for one card. Folder links are string
    /// ids; an empty or null ParentGroupId means the item sits at the root.
    /// </summary>
    [System.Serializable]
    public class CardEditorData
    {
        public List<LayerData> Layers = new();
        public List<LayerGroupData> LayerGroups = new();

        public int NextTextIndex = 1;
        public int NextNumberIndex = 1;
        public int NextImageIndex = 1;
        public int NextSymbolIndex = 1;
        public int NextGroupIndex = 1;
        public int NextUndefinedIndex = 1;
        public bool ShowBlocksInEditor = true;
        public bool ShowTextBlocksInEditor = true;
        public bool ShowImageBlocksInEditor = true;
        public bool ShowNumberBlocksInEditor = true;
        public bool ShowSymbolBlocksInEditor = true;
        public List<DORROVANColor> CustomColors = new();
        public float SfxGlobalLightAngleDeg = 135f;
        public float SfxGlobalLightElevationDeg = 30f;

        //Persisted editor UI state.
        public bool LayersPanelOpen = false;
        public bool RulersVisible = false;

        //Persisted guides for this card. Each guide carries its own line color.
        public List<GuideLineEntry> Guides = new();

        //Persisted guides visibility.
        public bool GuidesVisible = false;

        //Snap while dragging. Persisted so the toolbar toggle survives editor close.
        public bool SnapEnabled = true;

        //When this is true, the guides cannot be moved by the user until unlocked.
        //Useful for preventing accidental modifications to carefully placed guides.
        public bool LockGuides = false;

        public void AddLayer(LayerData layer)
        {
            Layers.Add(layer);
        }

        public bool RemoveLayer(LayerData layer)
        {
            return Layers.Remove(layer);
        }

        public bool RemoveLayerByElementId(string elementId)
        {
            if (string.IsNullOrEmpty(elementId))
                return false;

            // Removes every layer pointing at the element, so duplicates left in different folders
            // go together.
            return Layers.RemoveAll(l => l.ElementId == elementId) > 0;
        }

        public LayerData FindLayerByElementId(string elementId)
            => Layers.FirstOrDefault(l => l.ElementId == elementId);

        public IEnumerable<LayerData> FindLayersByElementId(string elementId)
            => Layers.Where(l => l.ElementId == elementId);

        public LayerData FindLayerByElementIdInFolder(string elementId, string parentGroupId)
        {
            // Null and empty both mean root here, so a root layer saved with either value still
            // matches.
            string scope = parentGroupId ?? string.Empty;
            return Layers.FirstOrDefault(l =>
                l.ElementId == elementId
                && (l.ParentGroupId ?? string.Empty) == scope);
        }

        public LayerData FindLayerById(string layerId)
            => Layers.FirstOrDefault(l => l.LayerId == layerId);

        /// <summary>
        /// Positions in the list become LayerOrder values 0, 1, 2... Ids with no layer are skipped
        /// but still use up their index. Only the first layer per element id is renumbered.
        /// </summary>
        public void ReorderLayers(List<string> orderedElementIds)
        {
            for (int i = 0; i < orderedElementIds.Count; i++)
            {
                LayerData layer = FindLayerByElementId(orderedElementIds[i]);
                if (layer != null)
                {
                    layer.LayerOrder = i;
                }
            }
        }

        public int HighestRenderOrder()
        {
            // An empty list counts as 0, so with no layers and no groups the result is 0, not
            // int.MinValue.
            int layerMax = Layers.Count > 0 ? Layers.Max(l => l.LayerOrder) : 0;
            int groupMax = LayerGroups.Count > 0 ? LayerGroups.Max(g => g.GroupOrder) : 0;
            return Math.Max(layerMax, groupMax);
        }

        public LayerGroupData CreateGroup(string groupName, string parentGroupId = "")
        {
            // No cycle or existence check is made on parentGroupId here; use MoveGroupToGroup when
            // the parent may be untrusted.
            LayerGroupData group = new LayerGroupData(groupName) { ParentGroupId = parentGroupId };
            LayerGroups.Add(group);
            return group;
        }

        public bool DeleteGroup(string groupId, bool deleteChildren = false)
        {
            LayerGroupData group = FindGroupById(groupId);
            if (group == null)
                return false;

            // Children move up one level to the deleted group's parent. With deleteChildren true
            // they are left pointing at a missing id until ValidateGroupReferences resets them to
            // root.
            if (!deleteChildren)
            {
                // Move children to parent (cascade)
                foreach (LayerData layer in GetLayersInGroup(groupId))
                {
                    layer.ParentGroupId = group.ParentGroupId;
                }
                foreach (LayerGroupData child in GetChildGroups(groupId))
                {
                    child.ParentGroupId = group.ParentGroupId;
                }
            }

            return LayerGroups.Remove(group);
        }

        public void MoveLayerToGroup(string layerId, string groupId)
        {
            LayerData layer = FindLayerById(layerId);
            if (layer != null)
            {
                layer.ParentGroupId = groupId ?? "";
            }
        }

        /// <summary>
        /// Parents <paramref name="groupId"/> under <paramref name="parentGroupId"/> in the
        /// editor card's group hierarchy. Returns false without changes when the move would
        /// create a cycle (moving a group inside itself or into one of its own descendants)
        /// or when the group does not exist.
        /// </summary>
        public bool MoveGroupToGroup(string groupId, string parentGroupId)
        {
            // Checked before the lookup, so a cycle is refused even when the group is missing.
            if (!CanAddGroupToGroup(groupId, parentGroupId))
                return false;

            LayerGroupData group = FindGroupById(groupId);
            if (group != null)
            {
                group.ParentGroupId = parentGroupId ?? "";
                return true;
            }
            return false;
        }

        public List<LayerData> GetLayersInGroup(string groupId)
        {
            // Exact match, so passing null finds only layers whose ParentGroupId is null, not
            // those stored as "".
            return Layers.Where(l => l.ParentGroupId == groupId).ToList();
        }

        /// <summary>
        /// Smallest render-order value across the layers that sit anywhere
        /// inside the folder. Returns null when the group has no layers at any depth.
        /// </summary>
        public int? MinDescendantLayerOrder(string groupId)
        {
            int? min = null;
            foreach (LayerData layer in GetLayersInGroup(groupId))
            {
                if (min == null || layer.LayerOrder < min.Value) min = layer.LayerOrder;
            }
            // Nested folders count too. Example: direct layers at 5 and 7 with a child folder
            // holding a layer at 2 give 2.
            foreach (LayerGroupData child in GetChildGroups(groupId))
            {
                int? childMin = MinDescendantLayerOrder(child.GroupId);
                if (childMin != null && (min == null || childMin.Value < min.Value))
                    min = childMin;
            }
            return min;
        }

        public List<LayerGroupData> GetChildGroups(string groupId)
        {
            return LayerGroups.Where(g => g.ParentGroupId == groupId).ToList();
        }

        public List<LayerGroupData> GetRootGroups()
        {
            return LayerGroups.Where(g => string.IsNullOrEmpty(g.ParentGroupId)).ToList();
        }

        public List<LayerData> GetRootLayers()
        {
            return Layers.Where(l => string.IsNullOrEmpty(l.ParentGroupId)).ToList();
        }

        public LayerGroupData FindGroupById(string groupId)
        {
            return LayerGroups.FirstOrDefault(g => g.GroupId == groupId);
        }

        public bool CanAddGroupToGroup(string childGroupId, string parentGroupId)
        {
            // Moving to the root can never create a cycle.
            if (string.IsNullOrEmpty(parentGroupId)) return true;
            if (childGroupId == parentGroupId) return false;

            // Check if parentGroupId is a descendant of childGroupId
            return !IsGroupDescendantOf(parentGroupId, childGroupId);
        }

        public bool IsGroupDescendantOf(string groupId, string potentialAncestorId)
        {
            // Bounded walk: a corrupt parent chain that forms a cycle would otherwise spin forever.
            var seen = new System.Collections.Generic.HashSet<string>();
            string current = groupId;
            // seen.Add returns false on a revisit, which ends the walk.
            while (!string.IsNullOrEmpty(current) && seen.Add(current))
            {
                LayerGroupData group = FindGroupById(current);
                if (group == null) return false;
                if (group.ParentGroupId == potentialAncestorId) return true;
                current = group.ParentGroupId;
            }
            return false;
        }

        public bool GetEffectiveGroupVisibility(string groupId)
        {
            LayerGroupData group = FindGroupById(groupId);
            // An unknown or missing group counts as visible, so layers under a broken link stay
            // shown.
            if (group == null) return true;
            if (!group.IsVisible) return false;

            // Hidden anywhere up the chain means hidden. The recursion has no cycle guard, unlike
            // the opacity walk.
            if (string.IsNullOrEmpty(group.ParentGroupId)) return true;

            return GetEffectiveGroupVisibility(group.ParentGroupId);
        }

        /// <summary>
        /// Compounded opacity for a group and every ancestor up the parent chain.
        /// Cycle-guarded so a corrupt chain terminates instead of looping forever.
        /// </summary>
        public float GetEffectiveGroupOpacity(string groupId)
        {
            float effective = 1f;
            var seen = new System.Collections.Generic.HashSet<string>();
            string current = groupId;
            while (!string.IsNullOrEmpty(current) && seen.Add(current))
            {
                LayerGroupData group = FindGroupById(current);
                if (group == null) break;
                // Each level is clamped before multiplying. Example: 0.5 inside 0.8 gives 0.4; a
                // stored 1.5 counts as 1.
                effective *= System.Math.Clamp(group.GroupOpacity, 0f, 1f);
                current = group.ParentGroupId;
            }
            return effective;
        }

        /// <summary>
        /// Compounded opacity for a layer: the layer's own opacity times its parent
        /// group's effective opacity, which itself folds in every ancestor folder
        /// (including nested ones). A layer that directly hosts a folder uses the
        /// folder's chain rather than the folder that contains it.
        /// </summary>
        public float GetEffectiveLayerOpacity(LayerData layer)
        {
            if (layer == null) return 1f;

            // A layer whose ElementId matches a group id is the folder's own row, so it starts
            // from that folder rather than from the folder above it.
            string chainStart = (!string.IsNullOrEmpty(layer.ElementId)
                && FindGroupById(layer.ElementId) != null)
                ? layer.ElementId
                : layer.ParentGroupId;

            return System.Math.Clamp(layer.LayerOpacity, 0f, 1f)
                 * GetEffectiveGroupOpacity(chainStart);
        }

        public bool GetEffectiveGroupLockState(string groupId)
        {
            LayerGroupData group = FindGroupById(groupId);
            // An unknown group counts as unlocked. Locked anywhere up the chain means locked. This
            // recursion is not cycle-guarded either.
            if (group == null) return false;
            if (group.IsLocked) return true;

            if (string.IsNullOrEmpty(group.ParentGroupId)) return false;

            return GetEffectiveGroupLockState(group.ParentGroupId);
        }

        /// <summary>
        /// Depth-first, each child followed by its own subtree. It is not cycle-guarded.
        /// </summary>
        public List<LayerGroupData> GetAllDescendantGroups(string groupId)
        {
            var result = new List<LayerGroupData>();
            var children = GetChildGroups(groupId);

            foreach (var child in children)
            {
                result.Add(child);
                result.AddRange(GetAllDescendantGroups(child.GroupId));
            }

            return result;
        }

        public List<LayerData> GetAllDescendantLayers(string groupId)
        {
            var result = new List<LayerData>(GetLayersInGroup(groupId));

            var descendantGroups = GetAllDescendantGroups(groupId);
            foreach (var group in descendantGroups)
            {
                result.AddRange(GetLayersInGroup(group.GroupId));
            }

            return result;
        }

        /// <summary>
        /// Generates missing LayerData/LayerGroupData objects for CardElementData instances that do not have corresponding layers.
        /// </summary>
        public bool GenerateMissingLayers(List<CardElementData> elements)
        {
            if (elements == null) return false;

            bool changed = false;

            foreach (var element in elements)
            {
                // Skip null elements
                if (element == null) continue;

                // Check if this element already has a corresponding layer
                bool hasLayer = Layers.Any(l => l.ElementId == element.ElementId);
                if (hasLayer) continue;
                // Create a LayerData object for this element.
                // Count the element-backed layers to determine the index used in the name.
                int initLayerCount = Layers.Count(l => !string.IsNullOrEmpty(l.ElementId));

                string displayName = GenerateLayerName(element, initLayerCount);

                LayerData layer = new LayerData(element.ElementId, displayName)
                {
                    IsVisible = element.IsVisible,
                };

                // Keep the committed pad below every block; new authored blocks
                // render above it.
                if (element.ElementId == "__freeform_pad__")
                {
                    // The min and max cover every layer, background included, so the pad can go
                    // below BACKGROUND_LAYER_ORDER. Example: lowest order -1000 gives -1001.
                    int minOrder = Layers.Count > 0
                        ? Layers.Min(l => l.LayerOrder) : 0;
                    layer.LayerOrder = minOrder - 1;
                }
                else
                {
                    int maxOrder = Layers.Count > 0 ? Layers.Max(l => l.LayerOrder) : 0;
                    layer.LayerOrder = maxOrder + 1;
                }
                Layers.Add(layer);
                changed = true;

                // Ensure a LayerGroupData object for this element if it is a group/layout
                if (element is GroupElementData)
                {
                    // Check if a matching group exists
                    var existingGroup = FindGroupById(element.ElementId);

                    // The group takes the element's id, so the folder row and its group share one
                    // id. GetEffectiveLayerOpacity relies on this link.
                    if (existingGroup == null)
                    {
                        var group = new LayerGroupData(displayName)
                        {
                            GroupId = element.ElementId
                        };

                        int maxGroupOrder = LayerGroups.Count > 0 ? LayerGroups.Max(g => g.GroupOrder) : 0;
                        group.GroupOrder = maxGroupOrder + 1;

                        LayerGroups.Add(group);
                    }
                }
            }

            return changed;
        }

        public bool RemoveOrphanedLayers(List<CardElementData> elements)
        {
            if (elements == null) return false;

            var elementIds = new HashSet<string>(
                elements.Where(e => e != null).Select(e => e.ElementId)
            );

            bool changed = false;

            // Goes backwards so RemoveAt does not shift entries not yet checked.
            for (int i = Layers.Count - 1; i >= 0; i--)
            {
                var layer = Layers[i];

                // Layers with no ElementId, such as backgrounds, are never treated as orphans.
                // Only element layers are pruned; groups are left alone.
                if (string.IsNullOrEmpty(layer.ElementId))
                    continue;

                if (!elementIds.Contains(layer.ElementId))
                {
                    Layers.RemoveAt(i);
                    changed = true;
                }
            }

            return changed;
        }

        private static string GenerateLayerName(CardElementData element, int index)
        {
            string n = element?.ElementName;
            if (!string.IsNullOrWhiteSpace(n))
            {
                return n.Trim();
            }
            // A null element or an unlisted block type falls back to "Undefined". An element name,
            // when given, is trimmed and wins over this.
            string blockType = element?.BlockType switch
            {
                BlockType.Text => "Text",
                BlockType.Number => "Number",
                BlockType.Image => "Image",
                BlockType.Symbol => "Symbol",
                BlockType.Group => "Group",
                BlockType.Layout => "Layout",
                BlockType.Label => "Label",
                BlockType.Button => "Button",
                BlockType.LandingPad => "Landing Pad",
                BlockType.Deck => "Deck",
                BlockType.Dice => "Dice",
                BlockType.Grid => "Grid",
                BlockType.HexGrid => "Hex Grid",
                BlockType.PlayfieldImage => "Playfield Image",
                _ => "Undefined"
            };

            // The index is zero-based, so the shown number is one higher.
            return $"{blockType} {index + 1}";
        }

        /// <summary>
        /// Validates and fixes any invalid references in the layer/group data.
        /// </summary>
        public void ValidateGroupReferences()
        {
            // Only broken links are reset to root. Valid links that form a cycle are kept.
            foreach (var group in LayerGroups)
            {
                if (!string.IsNullOrEmpty(group.ParentGroupId))
                {
                    if (FindGroupById(group.ParentGroupId) == null)
                    {
                        group.ParentGroupId = "";
                    }
                }
            }

            foreach (var layer in Layers)
            {
                if (!string.IsNullOrEmpty(layer.ParentGroupId))
                {
                    if (FindGroupById(layer.ParentGroupId) == null)
                    {
                        layer.ParentGroupId = "";
                    }
                }
            }
        }

        public const string BACKGROUND_LAYER_NAME = "Background";
        public const int BACKGROUND_LAYER_ORDER = -1000;
        /// <summary>
        /// Remove any extra background layers so only one survives per folder.
        /// </summary>
        public void RemoveDuplicateBackgroundLayers()
        {
            // Scanning from the end keeps the earliest background in each folder. Null and empty
            // parents count as the same root scope.
            var seenScopes = new HashSet<string>(StringComparer.Ordinal);
            for (int i = Layers.Count - 1; i >= 0; i--)
            {
                if (IsBackgroundLayer(Layers[i]))
                {
                    string scope = Layers[i].ParentGroupId ?? string.Empty;
                    if (!seenScopes.Add(scope))
                    {
                        Layers.RemoveAt(i);
                    }
                }
            }

            // Once any real background exists, layers named "Background" that carry an ElementId
            // are dropped as well, even though they are element layers.
            if (seenScopes.Count > 0)
            {
                for (int i = Layers.Count - 1; i >= 0; i--)
                {
                    var l = Layers[i];
                    if (l.LayerName == BACKGROUND_LAYER_NAME && !IsBackgroundLayer(l))
                    {
                        Layers.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if a layer is the special background layer.
        /// Background layers have the name "Background" and no ElementId.
        /// They are system-managed and cannot be deleted or moved.
        /// </summary>
        public static bool IsBackgroundLayer(LayerData layer)
        {
            return layer != null &&
                   layer.LayerName == BACKGROUND_LAYER_NAME &&
                   string.IsNullOrEmpty(layer.ElementId);
        }

        /// <summary>
        /// Gets the background layer from the layers list.
        /// Returns null if no background layer exists.
        /// </summary>
        public LayerData GetBackgroundLayer()
        {
            // Returns the first background in any folder, not just the root one.
            return Layers.FirstOrDefault(l => IsBackgroundLayer(l));
        }

        /// <summary>
        /// Checks if the card has a background layer.
        /// </summary>
        public bool HasBackgroundLayer()
        {
            return GetBackgroundLayer() != null;
        }

        public LayerData GetBackgroundLayerForFolder(string parentGroupId)
        {
            string scope = parentGroupId ?? string.Empty;
            return Layers.FirstOrDefault(l =>
                IsBackgroundLayer(l)
                && (l.ParentGroupId ?? string.Empty) == scope);
        }

        /// <summary>
        /// Ensures a background layer exists on the card.
        /// Creates one at the bottom (lowest LayerOrder) if it doesn't exist.
        /// Returns the background layer (either existing or newly created).
        /// </summary>
        public LayerData EnsureBackgroundLayerExists()
        {
            // Any folder's background counts as found, so this never adds a root background while
            // a folder already has one.
            var existingBackground = GetBackgroundLayer();
            if (existingBackground != null)
            {
                return existingBackground;
            }

            // Create background layer at the bottom
            var backgroundLayer = new LayerData
            {
                LayerName = BACKGROUND_LAYER_NAME,
                LayerOrder = BACKGROUND_LAYER_ORDER,
            };

            // Put first in the list and given order -1000 so it renders under normal layers.
            Layers.Insert(0, backgroundLayer);
            return backgroundLayer;
        }

        public LayerData EnsureBackgroundLayerForFolder(string parentGroupId)
        {
            var existing = GetBackgroundLayerForFolder(parentGroupId);
            if (existing != null) return existing;

            var backgroundLayer = new LayerData
            {
                LayerName = BACKGROUND_LAYER_NAME,
                LayerOrder = BACKGROUND_LAYER_ORDER,
                ParentGroupId = parentGroupId ?? string.Empty,
            };
            Layers.Insert(0, backgroundLayer);
            return backgroundLayer;
        }

        /// <summary>
        /// Checks if a layer can be deleted by the user.
        /// Background layers cannot be deleted.
        /// </summary>
        public static bool CanDeleteLayer(LayerData layer)
        {
            return !IsBackgroundLayer(layer);
        }

        /// <summary>
        /// Checks if a layer can be reordered.
        /// Background layers cannot be moved.
        /// </summary>
        public static bool CanMoveLayer(LayerData layer)
        {
            return !IsBackgroundLayer(layer);
        }

        /// <summary>
        /// Checks if a layer can be renamed.
        /// Background layers cannot be renamed.
        /// </summary>
        public static bool CanRenameLayer(LayerData layer)
        {
            return !IsBackgroundLayer(layer);
        }

        public CardEditorData Clone()
        {
            // The guides, layers and groups get fresh lists, filled below with copies, so editing
            // the clone does not change this card's lists.
            var clone = new CardEditorData
            {
                NextTextIndex = this.NextTextIndex,
                NextNumberIndex = this.NextNumberIndex,
                NextImageIndex = this.NextImageIndex,
                NextSymbolIndex = this.NextSymbolIndex,
                NextGroupIndex = this.NextGroupIndex,
                NextUndefinedIndex = this.NextUndefinedIndex,
                SfxGlobalLightAngleDeg = this.SfxGlobalLightAngleDeg,
                SfxGlobalLightElevationDeg = this.SfxGlobalLightElevationDeg,
                ShowBlocksInEditor = this.ShowBlocksInEditor,
                ShowTextBlocksInEditor = this.ShowTextBlocksInEditor,
                ShowImageBlocksInEditor = this.ShowImageBlocksInEditor,
                ShowNumberBlocksInEditor = this.ShowNumberBlocksInEditor,
                ShowSymbolBlocksInEditor = this.ShowSymbolBlocksInEditor,
                LayersPanelOpen = this.LayersPanelOpen,
                Layers = new List<LayerData>(),
                LayerGroups = new List<LayerGroupData>(),
                CustomColors = new List<DORROVANColor>(this.CustomColors),
                Guides = new List<GuideLineEntry>(),
                GuidesVisible = this.GuidesVisible,
                LockGuides = this.LockGuides,
                RulersVisible = this.RulersVisible,
                SnapEnabled = this.SnapEnabled
            };

            foreach (var layer in Layers)
            {
                clone.Layers.Add(layer.Clone());
            }

            foreach (var group in LayerGroups)
            {
                clone.LayerGroups.Add(group.Clone());
            }

            foreach (var guide in Guides)
            {
                // Each guide is rebuilt field by field; any new GuideLineEntry field must be added
                // to this call too.
                clone.Guides.Add(new GuideLineEntry(guide.Position, guide.IsHorizontal, guide.Color, guide.IsVisible, guide.IsLocal));
            }

            return clone;
        }
    }

    /// <summary>
    /// One guideline placed on an editor card. Carries its own line color.
    /// Persisted with the card data.
    /// </summary>
    [System.Serializable]
    public class GuideLineEntry
    {
        /// <summary>Position along the perpendicular axis.</summary>
        public float Position;
        /// <summary>True for a horizontal line (a single Y value); false for vertical (a single X value).</summary>
        public bool IsHorizontal;
        /// <summary>
        /// True for a guide the local user placed on this card; false for a guide
        /// aggregated from elsewhere.
        /// </summary>
        public bool IsLocal;
        /// <summary>Line color as a serializable DORROVANColor. Defaults to cyan.</summary>
        public DORROVANColor Color = new DORROVANColor(0f, 1f, 1f, 1f);
        /// <summary>
        /// Per-guide visibility. Defaults to true so pre-existing
        /// cards keep their guides visible.
        /// </summary>
        public bool IsVisible = true;

        /// <summary>
        /// The parameterless constructor keeps the default cyan colour and visible state.
        /// </summary>
        public GuideLineEntry()
        {
        }

        public GuideLineEntry(float position, bool isHorizontal, DORROVANColor color, bool isVisible = true, bool isLocal = false)
        {
            Position = position;
            IsHorizontal = isHorizontal;
            Color = color;
            IsVisible = isVisible;
            IsLocal = isLocal;
        }
    }
}

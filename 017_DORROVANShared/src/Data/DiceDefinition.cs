/*
 * Models a dice block as one layout shared by N faces. Each element is either shared or scoped to
 * one face through ElementScopes. CreateDefault builds a 67 mm square face and one full-face text
 * element per face, scoped to that face. GetScope and SetScope keep the rule that an absent entry
 * means shared, and the multi-sided members read through them. SideInfos builds face metadata,
 * keyed by DiceFaceKeys, and caches it until Sides changes.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Dice block with N faces (1..Sides). Elements without a scope entry are shared across all faces.
    /// </summary>
    [Serializable]
    public class DiceDefinition : BlockDefinition, IMultiSidedBlockDefinition, IScopedElementBlockDefinition
    {
        /// <summary>Number of faces.</summary>
        public int Sides = 6;

        /// <summary>Coin alignment setting.</summary>
        public CoinAlignment CoinAlignment;

        /// <summary>Edge radius.</summary>
        public float EdgeRadius;

        /// <summary>Per-element side scope. Missing entries default to the shared scope.</summary>
        public Dictionary<string, ElementSideScope> ElementScopes = new Dictionary<string, ElementSideScope>();

        /// <summary>Default face size in millimeters.</summary>
        public const float DefaultFaceMm = 67f;

        /// <summary>Reserved keyword id of the per-face keyword.</summary>
        public const string FaceKeywordId = "__dice_face__";
        public const string FaceKeywordName = "Face";

        public static DiceDefinition CreateDefault(int sides)
        {
            // Counts below 1 reset to 6, so CreateDefault(0) or CreateDefault(-2) gives six faces;
            // there is no upper limit.
            if (sides < 1) sides = 6;
            // Thickness and corner radius are passed as 0, giving a 67 by 67 face with zero corner
            // radius.
            var def = new DiceDefinition
            {
                Sides = sides,
                CardName = "New Dice",
                SizeData = new CardSizeData(DefaultFaceMm, DefaultFaceMm, 0f, 0f),
                LayoutData = new CardLayoutData(),
                EditorData = new CardEditorData()
            };

            // One text element per face, scoped to its own face.
            for (int i = 1; i <= sides; i++)
            {
                // Face i shows its own number: for example, face 3 gets the text "3" and scope
                // Face(3).
                var elem = MakeDefaultTextElement(i.ToString());
                def.LayoutData.Elements.Add(elem);
                def.ElementScopes[elem.ElementId] = ElementSideScope.Face(i);
            }
            return def;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens. The element is anchored top-left at
        /// 0,0, sized to the full default face, and has AutoFit on.
        /// </summary>
        public static TextElementData MakeDefaultTextElement(string text)
        {
            return new TextElementData
            {
                ElementId = System.Guid.NewGuid().ToString("N"),
                ElementName = "Text",
                BlockType = BlockType.Text,
                IsVisible = true,
                TextContent = text ?? string.Empty,
                PositionX = LengthValue.FromMillimeters(0f),
                PositionY = LengthValue.FromMillimeters(0f),
                Anchor = CardAnchorPoint.TopLeft,
                Width = LengthValue.FromMillimeters(DefaultFaceMm),
                Height = LengthValue.FromMillimeters(DefaultFaceMm),
                FontName = "Roboto-Medium",
                FontSize = 60f,
                Alignment = TextAlignment.MiddleCenter,
                AutoFit = true
            };
        }

        public ElementSideScope GetScope(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return ElementSideScope.Shared();
            // A missing entry reads as shared, just like an empty id.
            if (!ElementScopes.TryGetValue(elementId, out var scope)) return ElementSideScope.Shared();
            return scope;
        }

        public void SetScope(string elementId, ElementSideScope scope)
        {
            if (string.IsNullOrEmpty(elementId)) return;
            // Shared scopes are removed instead of stored, so shared elements have no entry and
            // GetScope still reports them as shared.
            if (scope.IsShared)
                ElementScopes.Remove(elementId);
            else
                ElementScopes[elementId] = scope;
        }

        /// <summary>
        /// Evaluation is deferred: the scope test runs while the caller enumerates, against the
        /// elements present at that time.
        /// </summary>
        IEnumerable<CardElementData> IMultiSidedBlockDefinition.GetElementsForScope(ElementSideScope scope)
        {
            if (LayoutData?.Elements == null) yield break;
            foreach (var elem in LayoutData.Elements)
            {
                // Elements with no id are skipped for every scope, including Shared, even though
                // GetScope would report them as shared.
                if (elem == null || string.IsNullOrEmpty(elem.ElementId)) continue;
                if (GetScope(elem.ElementId).Equals(scope))
                    yield return elem;
            }
        }

        int IMultiSidedBlockDefinition.SideCount => Sides;
        MultiSideStorage IMultiSidedBlockDefinition.StorageMode => MultiSideStorage.ScopedElements;

        private System.Collections.Generic.IReadOnlyList<SideMetadata> _sideInfosCache;
        private int _sideInfosCacheCount = -1;
        IReadOnlyList<SideMetadata> IMultiSidedBlockDefinition.SideInfos
        {
            get
            {
                // The cache is reused only while Sides matches the count it was built for; for
                // example, raising Sides from 6 to 8 rebuilds eight entries on the next read. The
                // starting value of -1 forces the first build.
                if (_sideInfosCache != null && _sideInfosCacheCount == Sides) return _sideInfosCache;
                var arr = new List<SideMetadata>(Sides);
                for (int i = 1; i <= Sides; i++)
                    arr.Add(new SideMetadata("face-" + i, DiceFaceKeys.For(i), ""));
                _sideInfosCache = arr;
                _sideInfosCacheCount = Sides;
                return _sideInfosCache;
            }
        }
    }

    /// <summary>
    /// Cached face-option keys for dice side metadata.
    /// </summary>
    internal static class DiceFaceKeys
    {
        private static readonly string[] _keys = new[]
        {
            "", // index 0 unused
            "dice_face_1", "dice_face_2", "dice_face_3", "dice_face_4", "dice_face_5",
            "dice_face_6", "dice_face_7", "dice_face_8", "dice_face_9", "dice_face_10",
            "dice_face_11", "dice_face_12", "dice_face_13", "dice_face_14", "dice_face_15",
            "dice_face_16", "dice_face_17", "dice_face_18", "dice_face_19", "dice_face_20"
        };

        public static string For(int faceIndex)
        {
            // Indices 1 to 20 come from the table, and anything else is built by concatenation.
            // For example, For(24) gives "dice_face_24", and For(0) gives "dice_face_0" rather
            // than the unused empty slot.
            if (faceIndex < 1 || faceIndex >= _keys.Length)
                return "dice_face_" + faceIndex;
            return _keys[faceIndex];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Authored artwork definition for the Token block type.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Token is the two-sided round counter kind (native <see cref="DORROVAN.Shared.Data.BlockShape.Circle"/>,
    /// square default size). It reuses <see cref="BlockDefinition.SizeData"/> for dimensions,
    /// inherits <see cref="BlockDefinition.LayoutData"/> as the front layout, and carries a
    /// single <see cref="BackLayoutData"/> for the back side.
    /// </para>
    /// <para>
    /// There is intentionally NO elements / positioning override state here (no chips, no
    /// aligning, no gap behaviour): a token is a single 35 mm round asset pair with nothing to
    /// differentiate from a pip besides its shape and the extra back side.
    /// </para>
    /// </remarks>
    [Serializable]
    public class TokenDefinition : BlockDefinition, IMultiSidedBlockDefinition, IMultipleLayoutsBlockDefinition
    {
        /// <summary>
        /// Default side length in millimeters (native circle at the kind default 35 mm).
        /// </summary>
        public const float DefaultSideMm = 35f;

        /// <summary>
        /// One entry per side; order front then back, which lines up with side indices 1 and 2.
        /// </summary>
        private static readonly IReadOnlyList<SideMetadata> _sideInfos = new[]
        {
            new SideMetadata("front", "side_front", ""),
            new SideMetadata("back", "side_back", ""),
        };

        /// <summary>
        /// Back-face layout. Defaults to a fresh empty <see cref="CardLayoutData"/> the
        /// same way <see cref="BlockDefinition.LayoutData"/> does.
        /// </summary>
        public CardLayoutData BackLayoutData = new CardLayoutData();
        /// <summary>
        /// Holds elements in shared scope, which appear on neither face list.
        /// </summary>
        public CardLayoutData SharedLayoutDataField = new CardLayoutData();

        /// <inheritdoc />
        public CardLayoutData GetLayoutData(int sideIndex)
        {
            // Side indices are 1-based: 1 is the front via LayoutData, 2 is the back; anything
            // else, including 0, throws.
            if (sideIndex == 1) return LayoutData;
            if (sideIndex == 2) return BackLayoutData;
            throw new ArgumentOutOfRangeException(nameof(sideIndex),
                "TokenDefinition supports side indices 1 (front) and 2 (back) only; got " + sideIndex);
        }

        /// <summary>
        /// Creates a default token definition: a square 35 x 35 mm body that the kind
        /// silhouette renders as a round token, with empty front and back layouts.
        /// </summary>
        public static TokenDefinition CreateDefault()
        {
            // Front and back get fresh, separate layouts so the two faces never share one element
            // list.
            return new TokenDefinition
            {
                CardName = "New Token",
                SizeData = new CardSizeData(DefaultSideMm, DefaultSideMm, 0f, 0f),
                LayoutData = new CardLayoutData(),
                BackLayoutData = new CardLayoutData(),
                EditorData = new CardEditorData(),
            };
        }

        /// <summary>
        /// Side count 2 has to match _sideInfos and the indices GetLayoutData accepts.
        /// </summary>
        int IMultiSidedBlockDefinition.SideCount => 2;
        MultiSideStorage IMultiSidedBlockDefinition.StorageMode => MultiSideStorage.MultipleLayouts;
        IReadOnlyList<SideMetadata> IMultiSidedBlockDefinition.SideInfos => _sideInfos;
        CardLayoutData IMultipleLayoutsBlockDefinition.GetLayoutData(int sideIndex) => GetLayoutData(sideIndex);
        CardLayoutData? IMultipleLayoutsBlockDefinition.SharedLayoutData => SharedLayoutDataField;

        /// <inheritdoc />
        public ElementSideScope GetScope(string? elementId)
        {
            // A null or empty id, or an id found on neither face, reports shared scope.
            if (string.IsNullOrEmpty(elementId))
                return ElementSideScope.Shared();

            // Only front and back (face 1 and face 2) are supported
            if (LayoutData?.Elements?.Any(e => e?.ElementId == elementId) == true)
                return ElementSideScope.Face(1);
            // The front is checked before the back, so an id present on both faces reports face 1.
            if (BackLayoutData?.Elements?.Any(e => e?.ElementId == elementId) == true)
                return ElementSideScope.Face(2);

            return ElementSideScope.Shared();
        }

        /// <inheritdoc />
        public void SetScope(string? elementId, ElementSideScope scope)
        {
            // Null or empty ids are ignored silently.
            if (string.IsNullOrEmpty(elementId))
                return;

            // Moving to the scope the element already has does nothing.
            var currentScope = GetScope(elementId);
            if (currentScope.Equals(scope))
                return;

            CardElementData? element = null;
            // Only the first match is removed from the source list.
            if (currentScope.IsShared)
            {
                element = SharedLayoutDataField?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
                if (element != null)
                    SharedLayoutDataField!.Elements.Remove(element);
            }
            else
            {
                // Face index comes from GetScope, so it is 1 or 2 and cannot throw here.
                var otherLayout = GetLayoutData(currentScope.FaceIndex);
                element = otherLayout?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
                if (element != null)
                    otherLayout!.Elements.Remove(element);
            }

            // When nothing was found to remove, nothing is added, so an unknown id is never
            // created.
            if (element == null)
                return;

            // The shared layout is created on demand if it is null.
            if (scope.IsShared)
                (SharedLayoutDataField ?? (SharedLayoutDataField = new CardLayoutData())).Elements.Add(element);
            else
                GetLayoutData(scope.FaceIndex).Elements.Add(element);
        }

        /// <inheritdoc />
        IEnumerable<CardElementData> IMultiSidedBlockDefinition.GetElementsForScope(ElementSideScope scope)
        {
            // A missing shared list yields an empty sequence; a bad face index still throws from
            // GetLayoutData.
            if (scope.IsShared)
                return SharedLayoutDataField?.Elements ?? Enumerable.Empty<CardElementData>();
            return GetLayoutData(scope.FaceIndex).Elements ?? Enumerable.Empty<CardElementData>();
        }
    }
}

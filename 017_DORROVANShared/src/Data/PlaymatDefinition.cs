using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The Playmat block definition — a rectangular playfield block with a top face,
/// a bottom face and elements shared by both.
/// </summary>
[Serializable]
public class PlaymatDefinition : BlockDefinition, IMultiSidedBlockDefinition, IMultipleLayoutsBlockDefinition
{
    /// <summary>Default playmat width in millimeters.</summary>
    public const float DefaultWidthMm = 600f;
    /// <summary>Default playmat height in millimeters.</summary>
    public const float DefaultHeightMm = 420f;

    /// <summary>
    /// Fields for the bottom side (side index 2). Canonical Playmat has two faces
    /// (top at side index 1, bottom at side index 2); the bottom face's layout lives
    /// here.
    /// </summary>
    public CardLayoutData BackLayoutData = new();

    /// <summary>
    /// Shared elements — render on both faces. Persists alongside
    /// <see cref="BlockDefinition.LayoutData"/> and <see cref="BackLayoutData"/>.
    /// </summary>
    public CardLayoutData SharedLayoutDataField = new();

    /// <summary>
    /// Standard 600 × 420 mm playmat definition with a default layout and
    /// an initialized editor data block.
    /// </summary>
    public static PlaymatDefinition CreateDefault() => new()
    {
        CardName = "New Playmat",
        SizeData = new CardSizeData(DefaultWidthMm, DefaultHeightMm, 0f, 0f),
        LayoutData = new CardLayoutData(),
        EditorData = new CardEditorData()
    };

    // --- IMultiSidedBlockDefinition implementation --------------------------
    //
    // Canonical playmats have two faces (top side index 1, bottom side index 2).
    // Side 0 is rejected — the front is "top" in this model.

    int IMultiSidedBlockDefinition.SideCount => 2;

    MultiSideStorage IMultiSidedBlockDefinition.StorageMode => MultiSideStorage.MultipleLayouts;

    /// <summary>
    /// Order follows side indices: entry 0 is side 1 (top), entry 1 is side 2 (bottom).
    /// </summary>
    private static readonly IReadOnlyList<SideMetadata> _topAndBottomSideInfos = new SideMetadata[]
    {
        new SideMetadata("top",    "side_top"),
        new SideMetadata("bottom", "side_bottom"),
    };

    IReadOnlyList<SideMetadata> IMultiSidedBlockDefinition.SideInfos => _topAndBottomSideInfos;

    /// <summary>
    /// Returns the layout dict for the requested face. Side index 1 → top face
    /// (<see cref="BlockDefinition.LayoutData"/>); side index 2 → bottom face
    /// (<see cref="BackLayoutData"/>). Any other index throws.
    /// </summary>
    public CardLayoutData GetLayoutData(int sideIndex)
    {
        if (sideIndex == 1) return LayoutData;
        if (sideIndex == 2) return BackLayoutData;
        throw new ArgumentOutOfRangeException(nameof(sideIndex),
            $"PlaymatDefinition supports side indices 1 (top) and 2 (bottom) only; got {sideIndex}.");
    }

    CardLayoutData IMultipleLayoutsBlockDefinition.GetLayoutData(int sideIndex) => GetLayoutData(sideIndex);

    CardLayoutData IMultipleLayoutsBlockDefinition.SharedLayoutData => SharedLayoutDataField;

    /// <summary>
    /// Returns the scope of an element by searching the front and back dicts.
    /// Elements not found in either face default to shared.
    /// </summary>
    public ElementSideScope GetScope(string elementId)
    {
        // A null or empty id reports shared without searching.
        if (string.IsNullOrEmpty(elementId)) return ElementSideScope.Shared();

        // Check front face (side 1)
        if (LayoutData?.Elements != null && LayoutData.Elements.Any(e => e?.ElementId == elementId))
            return ElementSideScope.Face(1);

        // Check back face (side 2)
        if (BackLayoutData?.Elements != null && BackLayoutData.Elements.Any(e => e?.ElementId == elementId))
            return ElementSideScope.Face(2);

        // If not in either face, treat as shared
        return ElementSideScope.Shared();
    }

    /// <summary>
    /// Moves an element between scopes, repartitioning the dicts.
    /// Looks up the element in its current scope dict and removes it, then adds it to the new scope dict.
    /// </summary>
    public void SetScope(string elementId, ElementSideScope scope)
    {
        if (string.IsNullOrEmpty(elementId)) return;

        // Because GetScope returns shared for unknown ids, an id found nowhere is treated as
        // shared and then not found there either.
        var current = GetScope(elementId);
        if (current.Equals(scope)) return; // No-op if already in destination scope

        CardElementData? element = null;

        // Extract from current scope
        if (current.IsShared)
        {
            element = SharedLayoutDataField?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
            // The element is removed before insertion, so it is never in two scopes at once.
            if (element != null)
                SharedLayoutDataField!.Elements.Remove(element);
        }
        else
        {
            var currentLayout = GetLayoutData(current.FaceIndex);
            element = currentLayout?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
            if (element != null)
                currentLayout!.Elements.Remove(element);
        }

        // Not found means nothing was removed; the call leaves all faces untouched.
        if (element == null) return; // Element not found in current scope

        // Insert into new scope
        if (scope.IsShared)
        {
            SharedLayoutDataField ??= new CardLayoutData();
            SharedLayoutDataField.Elements.Add(element);
        }
        else
        {
            // A face index other than 1 or 2 throws here, after the element was already removed
            // from its old scope.
            var newLayout = GetLayoutData(scope.FaceIndex);
            newLayout.Elements.Add(element);
        }
    }

    /// <summary>
    /// Returns the elements in the requested scope: front face for side 1, back for side 2,
    /// shared for shared.
    /// </summary>
    System.Collections.Generic.IEnumerable<CardElementData> IMultiSidedBlockDefinition.GetElementsForScope(ElementSideScope scope)
    {
        if (scope.IsShared)
            return SharedLayoutDataField?.Elements ?? System.Linq.Enumerable.Empty<CardElementData>();

        // Invalid face indices throw from GetLayoutData rather than returning empty.
        var layout = GetLayoutData(scope.FaceIndex);
        return layout.Elements ?? System.Linq.Enumerable.Empty<CardElementData>();
    }
}

using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Data;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DORROVAN.Srv.CardLayout
{
    /// <summary>
    /// Command data for card element list state changes (add/delete elements without full updates)
    /// </summary>
    [Serializable]
    public class CardElementListCommandData
    {
        /// <summary>
        /// Every class here keeps its state in public fields rather than properties.
        /// Newtonsoft.Json writes public fields by default. System.Text.Json writes them only with
        /// IncludeFields or [JsonInclude], and otherwise leaves them out. The [Serializable]
        /// attribute changes what neither library writes.
        /// </summary>
        public string CardDefinitionGuid = string.Empty;

        // For Add operations - list of elements to add (supports bulk operations for group deletion of empty layers)
        public List<string> ElementDataJsonList = new List<string>(); // JSON serialized CardElement
        /// <summary>
        /// ElementDataJsonList, ElementIndices and ElementLayoutKeys are read by position: entry i
        /// of each list describes the same element. Append to all three together so they keep the
        /// same length; a bulk add of three elements needs three entries in each list.
        /// </summary>
        public List<int> ElementIndices = new List<int>(); // Position in element list for each element
        public List<int> ElementLayoutKeys = new List<int>(); // SideIndex for each element

        // Orphaned child re-parenting support (when parent elements are deleted, their children become top-level)
        public List<string> OrphanedChildDataJsonList = new List<string>(); // JSON for each orphaned child
        /// <summary>
        /// OrphanedChildDataJsonList, OrphanedChildIndices and OrphanedChildLayoutKeys pair up by
        /// position, the same way as the element lists above. Keep their lengths equal.
        /// </summary>
        public List<int> OrphanedChildIndices = new List<int>(); // Original position for each orphan
        public List<int> OrphanedChildLayoutKeys = new List<int>();  // Layout key (side index) for each orphan

        // Layer undo support - when deleting elements that have associated layers
        public List<string> DeletedLayerDataJsonList = new List<string>(); // JSON serialized layers that were deleted
        /// <summary>
        /// Entry i here belongs with entry i of DeletedLayerDataJsonList, linking each deleted
        /// layer back to its element.
        /// </summary>
        public List<string> DeletedLayerElementIds = new List<string>(); // Element IDs of deleted layers (for layer-element association restore)
        // SideIndex indicates which side (front/back) these elements belong to
        public int SideIndex = 1;
        /// <summary>
        /// If never assigned, this holds the enum's zero-valued member, so records built without
        /// setting it all carry that mode.
        /// </summary>
        public BlockDeletionMode DeletionMode;

        public CardElementListCommandData() : base()
        {
        }
    }

    /// <summary>
    /// Command data for card element state changes (add/delete/property)
    /// </summary>
    [Serializable]
    public class CardElementCommandData
    {
        /// <summary>
        /// If never assigned, this is 0, which cannot be told apart from a real first position.
        /// </summary>
        public int ElementIndex;
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty; // ID of element for undo tombstoning support
        public string NewElementDataJson = string.Empty;
        public string PreviousElementDataJson = string.Empty;
        public string AnchorElementId = string.Empty; // ID of element that defines the section ordering for this element
        public int SideIndex = 1; // Track which side this element belongs to (1=Front, 2=Back)


        public CardElementCommandData() : base()
        {
        }
    }

    /// <summary>
    /// Command data for card element property changes (e.g. Name, Content)
    /// </summary>
    [Serializable]
    public class CardElementPropertyCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;

        public string PropertyName = string.Empty; // "Name" or "Content"
        public string NewValueJson = string.Empty; // Serialized new value
        public string PreviousValueJson = string.Empty; // Serialized old value

        /// <summary>
        /// The previous state of WasPropertyOverridden flag (for undo)
        /// </summary>
        public bool WasPropertyOverridden = false;

        /// <summary>
        /// Flag to clear ChildContentOverride when undoing a ContentPropertyOverride change.
        /// </summary>
        public bool ClearChildOverride = false;
    }




    /// <summary>
    /// Command data for moving a block
    /// Supports undo/redo of block position changes
    /// </summary>
    [Serializable]
    public class MoveBlockCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        /// <summary>
        /// Coordinates are kept as text, so whatever replays them has to parse them back. A field
        /// that was never assigned stays an empty string rather than holding a number.
        /// </summary>
        public string OldPositionX = string.Empty;
        public string OldPositionY = string.Empty;
        public string NewPositionX = string.Empty;
        public string NewPositionY = string.Empty;

        // Flag to skip group re-evaluation (for insert mode)
        public bool SkipGroupReEvaluation = false;
    }

    /// <summary>
    /// Command implementation for resizing elements
    /// Stores previous and new dimensions to allow undo/redo
    /// </summary>
    [Serializable]
    public class ResizeBlockCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        /// <summary>
        /// Sizes and tracks are text like the positions; an unassigned one stays an empty string.
        /// </summary>
        public string OldWidth = string.Empty;
        public string OldHeight = string.Empty;
        public string NewWidth = string.Empty;
        public string NewHeight = string.Empty;
        public string OldTrack = string.Empty;
        public string NewTrack = string.Empty;
        
        // Support for position changes during resize
        // When resizing from top-left handles, both position AND size change
        public string OldPositionX = string.Empty;
        public string OldPositionY = string.Empty;
        public string NewPositionX = string.Empty;
        public string NewPositionY = string.Empty;

        // Content position at resize start (for undo)
        public float? OldContentLeftMm;
        /// <summary>
        /// Nullable, so null can mean the content position was not captured, which a 0 mm value
        /// could not express. The type does not force left and top to be null together, so code
        /// reading them should check each one.
        /// </summary>
        public float? OldContentTopMm;

        // Content position after resize (for redo)
        public float? NewContentLeftMm;
        /// <summary>
        /// Same nullable rule as the old pair: null is distinct from 0 mm.
        /// </summary>
        public float? NewContentTopMm;
    }

    /// <summary>
    /// Command implementation for rotating blocks.
    /// Stores previous and new rotation angles to allow undo/redo.
    /// </summary>
    [Serializable]
    public class RotateBlockCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public float OldRotation;
        public float NewRotation;
    }

    /// <summary>
    /// Command implementation for rotating the content of a block.
    /// Stores previous and new rotation angles to allow undo/redo.
    /// </summary>
    [Serializable]
    public class RotateContentCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public float OldContentRotation;
        public float NewContentRotation;
        /// <summary>
        /// This holds the override state before the change, so undo can put back whether the
        /// rotation was overridden as well as the angle.
        /// </summary>
        public bool WasRotationOverridden = false;
    }

    /// <summary>
    /// Command implementation for flipping the content of a block.
    /// Stores previous and new flip states to allow undo/redo.
    /// </summary>
    [Serializable]
    public class FlipContentCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public bool OldFlippedHorizontal = false;
        public bool OldFlippedVertical = false;
        public bool NewFlippedHorizontal = false;
        public bool NewFlippedVertical = false;
        /// <summary>
        /// One override flag per axis, because each flip axis has its own override state that undo
        /// has to restore separately.
        /// </summary>
        public bool WasHorizontalFlipOverridden = false;
        public bool WasVerticalFlipOverridden = false;
    }

    /// <summary>
    /// Command implementation for selection changes.
    /// Stores previous and new selection IDs to allow undo/redo of selection changes.
    /// </summary>
    [Serializable]
    public class SelectionCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        /// <summary>
        /// Both lists hold whole selections, not the IDs that were added or removed.
        /// </summary>
        public List<string> PreviousSelectionIds = new List<string>();
        public List<string> NewSelectionIds = new List<string>();
    }

    /// <summary>
    /// Command implementation for creating and selecting an element in a single operation.
    /// </summary>
    [Serializable]
    public class CreateAndSelectCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public string ElementDataJson = string.Empty;
        public List<string> PreviousSelectionIds = new List<string>();
        public int ElementIndex;
        /// <summary>
        /// A record deserialized without this field keeps the initializer value, true, because both
        /// serializers construct through the parameterless constructor.
        /// </summary>
        public bool SelectAfterCreation = true;
        public string LayerDataJson = string.Empty; // Layer data to undo when creating the first block
        public int SideIndex = 1; // Track which side this element belongs to (1=Front, 2=Back)
    }

    /// <summary>
    /// Command data for changing text content of a TextContentRenderer.
    /// Enables undo/redo of text content changes.
    /// </summary>
    [Serializable]
    public class TextContentChangeCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public string OldContent = string.Empty;
        public string NewContent = string.Empty;
    }

    /// <summary>
    /// Command data for changing number content of a NumberContentRenderer.
    /// Enables undo/redo of number content changes.
    /// </summary>
    [Serializable]
    public class NumberContentChangeCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public string OldContent = string.Empty; // numeric value serialized as string
        public string NewContent = string.Empty; // numeric value serialized as string
    }

    /// <summary>
    /// Command implementation for moving content
    /// Stores previous and new content positions to allow undo/redo
    /// </summary>
    [Serializable]
    public class MoveContentCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public float OldContentLeftMm;
        public float OldContentTopMm;
        public float NewContentLeftMm;
        public float NewContentTopMm;
    }

    /// <summary>
    /// Command implementation for resizing content
    /// Stores previous and new content dimensions to allow undo/redo
    /// </summary>
    [Serializable]
    public class ResizeContentCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public float OldContentLeftMm;
        public float OldContentTopMm;
        public float OldContentWidthMm;
        public float OldContentHeightMm;
        public float NewContentLeftMm;
        public float NewContentTopMm;
        public float NewContentWidthMm;
        public float NewContentHeightMm;
    }

    /// <summary>
    /// Command implementation for image size field changes
    /// Stores old and new image sizes
    /// </summary>
    [Serializable]
    public class ImageSizeFieldCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        /// <summary>
        /// Percentages are whole numbers, so a fractional percentage is not kept.
        /// </summary>
        public int OldWidthPercent;
        public int OldHeightPercent;
        public int NewWidthPercent;
        public int NewHeightPercent;
        /// <summary>
        /// There is only one lock flag, not an old and a new one, so undo and redo both see the
        /// same lock state.
        /// </summary>
        public bool AspectRatioLocked;
    }

    /// <summary>
    /// Command implementation for setting/changing background image.
    /// Stores the selected texture and optional metadata to allow undo/redo.
    /// </summary>
    [Serializable]
    public class SetBackgroundImageCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;

        // New texture info (the asset we're switching to)
        public string NewTextureGuid = string.Empty;
        public string NewAssetDisplayName = string.Empty;

        // New metadata.
        // HasValidDisplaySize distinguishes "not set" from "set".
        public bool NewHasValidDisplaySize;
        /// <summary>
        /// Width, height, DPI and natural pixel size only carry meaning when NewHasValidDisplaySize
        /// is true, because that flag is what tells "set" apart from "not set".
        /// </summary>
        public float NewDisplayWidthMm;
        public float NewDisplayHeightMm;
        public float NewDisplayDpi;
        public int NewNaturalWidthPixels;
        public int NewNaturalHeightPixels;

        // Old texture info (the previous asset, for undo)
        public string OldTextureGuid = string.Empty;
        public string OldAssetDisplayName = string.Empty;

        // Old metadata (for undo) — mirrors old element state at command creation.
        // OldUseCustomContentPositioning tells undo what the content flag was before.
        public bool OldUseCustomContentPositioning;
        /// <summary>
        /// Same rule for the old side: the old display values below count only when this flag is
        /// true.
        /// </summary>
        public bool OldHasValidDisplaySize;
        public float OldDisplayWidthMm;
        public float OldDisplayHeightMm;
        public float OldDisplayDpi;
        public int OldNaturalWidthPixels;
        public int OldNaturalHeightPixels;
        /// <summary>
        /// Only the before-state records a content rectangle and the custom-positioning flag. The
        /// after-state has no matching fields.
        /// </summary>
        public float OldContentLeftMm;
        public float OldContentTopMm;
        public float OldContentWidthMm;
        public float OldContentHeightMm;
    }

    /// <summary>
    /// Command implementation for paste operations - stores paste/cut commands for undo
    /// </summary>
    [Serializable]
    public class PasteBlocksCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string PastedElementsJson = string.Empty; // Serialized CardElements
        /// <summary>
        /// One index for each inserted element, giving where it landed in the element list.
        /// </summary>
        public List<int> InsertIndices = new List<int>(); // Where elements were inserted

        // Preserve target parent to prevent element nesting
        public string TargetParentGroupId = string.Empty; // Target parent folder/group for pasted elements (empty = root)

        // Preserve COPIED elements' parents to prevent nesting (overridden when PreserveOriginalFolderParents)
        public List<string> OriginalElementIds = new List<string>(); // IDs of COPIED elements (for undo linking)
        /// <summary>
        /// Entry i is the parent group of entry i in OriginalElementIds. Keep both lists the same
        /// length. PreserveOriginalFolderParents overrides these values.
        /// </summary>
        public List<string> OriginalParentGroupIds = new List<string>(); // Original parent group before copy
        public bool PreserveOriginalFolderParents = false; // True for cross-explorer drag-drop paste (keep each folder under its original parent)

        // Cut operation support - preserve cut FOLDERS' metadata
        public string PastedFoldersJson = string.Empty; // JSON array of LayerGroup objects that were cut
        /// <summary>
        /// Entry i here pairs with entry i of OriginalFolderParentIds, the folder's parent before
        /// the cut.
        /// </summary>
        public List<string> OriginalFolderIds = new List<string>(); // IDs of cut folders
        public List<string> OriginalFolderParentIds = new List<string>(); // Original parent folder IDs before cut

        // Ordering anchor support for Duplicate/Paste
        // Store the original source element/folder ID to maintain proper dependency ordering with templates
        public string AnchorElementId = string.Empty; // Original source element ID (for top-level folders/elements)
        /// <summary>
        /// Only filled when the source is a folder; AnchorElementId covers top-level elements and
        /// folders.
        /// </summary>
        public string AnchorFolderId = string.Empty; // Original source folder ID (for folders)
        
        // Side index support for chronological replay
        public int SideIndex = 1; // 1=Front, 2=Back
    }

    /// <summary>
    /// Command implementation for cut operations - stores cut commands for undo
    /// Undo restores elements to their original positions before they were cut
    /// </summary>
    [Serializable]
    public class CutBlocksCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string CutElementsJson = string.Empty; // Serialized CardElements at their original locations
        /// <summary>
        /// These indices give where each cut element sat before the cut, so undo can reinsert it
        /// there.
        /// </summary>
        public List<int> OriginalIndices = new List<int>(); // Where elements were before cut (for undo)

        // Store cut folder metadata
        public List<string> CutLayerDataJsonList = new List<string>(); // Layer states before cut

        // Store cut logical folder hierarchy changes
        public List<string> CutLayerGroupDataJsonList = new List<string>(); // LayerGroup states before cut (for undo)
        
        // Side index support for chronological replay
        public int SideIndex = 1; // 1=Front, 2=Back
    }

    /// <summary>
    /// Command implementation for creating a child block - supports undo by deleting the child
    /// </summary>
    [Serializable]
    public class CreateChildBlockCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ParentElementId = string.Empty; // Parent that the child is associated with
        public string ChildElementJson = string.Empty; // Serialized child CardElement
        /// <summary>
        /// This is the insertion position in the element list. If never assigned it is 0, the start
        /// of the list.
        /// </summary>
        public int InsertIndex; // Where the child was inserted in the elements list

        /// <summary>
        /// Guides whether the child block should be inserted as a sibling of its parent or as its first child.
        /// </summary>
        public bool IsCreatingSibling = false;
        
        /// <summary>
        /// Template element ID for undo.
        /// </summary>
        public string TemplateElementId = string.Empty;
    }

    /// <summary>
    /// Command implementation for reordering blocks
    /// Stores the original positions of elements to allow undo/redo by restoring positions
    /// </summary>
    [Serializable]
    public class ReorderBlocksCommandData
    {
        public string CardDefinitionGuid = string.Empty;

        /// <summary>
        /// ElementIds, OriginalIndices and NewIndices line up by position: entry i of each
        /// describes the same moved element.
        /// </summary>
        public List<string> ElementIds = new List<string>(); // IDs of elements that were moved
        public string Operation = string.Empty; // "Up", "Down", or "Move"
        public List<int> OriginalIndices = new List<int>(); // Original indices of elements before move (for undo)
        public List<int> NewIndices = new List<int>(); // New indices of elements after move (for redo)
        public List<string> OriginalOrder = new List<string>(); // Complete original element order (for undo)
    }

    /// <summary>
    /// Command implementation for reordering layers
    /// </summary>
    [Serializable]
    public class ReorderLayerCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string SourceLayerId = string.Empty;
        public int OriginalIndex; // 0-based index in the flattened list (loose layers only)
        public int TargetIndex; // 0-based target index
        public List<string> OriginalLayerOrder = new List<string>(); // For undo
        public List<string> OriginalOrder = new List<string>(); // Complete original layer ID order (for undo)
    }

    /// <summary>
    /// Command implementation for reordering layer groups
    /// </summary>
    [Serializable]
    public class ReorderLayerGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string SourceGroupId = string.Empty;
        public int OriginalIndex; // 0-based index in the flattened list
        public int TargetIndex; // 0-based target index
        public List<string> OriginalGroupOrder = new List<string>(); // For undo
    }

    /// <summary>
    /// Command implementation for reordering items in the unified hierarchy
    /// Drag-and-drop reordering between groups and layers can span levels,
    /// so this supports source and target at different hierarchy levels.
    /// Visual index 0 = topmost (renders in front), so we store it as-is.
    /// </summary>
    [Serializable]
    public class ReorderUnifiedHierarchyCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string SourceItemId = string.Empty;
        public bool IsSourceGroup;
        public int TargetVisualIndex; // 0 = topmost (renders in front)
        /// <summary>
        /// The names Id, Order and IsGroup exist only at compile time. A serializer sees the
        /// tuple's Item1, Item2 and Item3 fields instead. Renaming the elements therefore leaves
        /// stored data alone, while reordering or retyping them changes how existing records are
        /// read. System.Text.Json skips these tuple fields unless field inclusion is switched on;
        /// Newtonsoft.Json writes them.
        /// </summary>
        public List<(string Id, int Order, bool IsGroup)> OriginalHierarchy = new List<(string, int, bool)>();
    }

	/// <summary>
    /// Command implementation for placing a new guide
    /// </summary>
    [Serializable]
    public class PlaceGuideCommandData
	{
        /// <summary>
        /// Guide records carry no card GUID and no guide ID. A guide is described only by its
        /// position, orientation, color and local flag.
        /// </summary>
        public float GuidePosition; // Position in mm
        public bool IsHorizontal; // true = horizontal guide, false = vertical guide
        public DORROVANColor GuideColor; // Color for the guide
        public bool IsLocal; // true = local guide, false = global guide

	}

	/// <summary>
    /// Command implementation for repositioning an existing guide
    /// </summary>
    [Serializable]
    public class RepositionGuideCommandData
	{
        /// <summary>
        /// Orientation and color have one value shared by both states; only the position and the
        /// local flag differ between before and after.
        /// </summary>
        public float OriginalPosition; // Original position in mm
        public float NewPosition; // New position in mm
        public bool IsHorizontal; // true = horizontal guide, false = vertical guide
        public DORROVANColor GuideColor; // Color for the guide
        public bool OriginalIsLocal; // Original local flag
        public bool NewIsLocal; // New local flag (for upgrades)
	}

	/// <summary>
    /// Command implementation for deleting a guide
    /// </summary>
    [Serializable]
    public class DeleteGuideCommandData
	{
        /// <summary>
        /// The same four values as PlaceGuideCommandData, so the deleted guide can be described the
        /// same way it was placed.
        /// </summary>
        public float GuidePosition; // Position in mm
        public bool IsHorizontal; // true = horizontal guide, false = vertical guide
        public DORROVANColor GuideColor; // Color for the guide
        public bool IsLocal; // true = local guide, false = global guide
	}

    /// <summary>
    /// Command data for deleting a layer (stores full layer structure for restoration)
    /// </summary>
    [Serializable]
    public class DeleteLayerCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;
        public string LayerName = string.Empty;
        public string ElementId = string.Empty;

        /// <summary>
        /// Full serialized layer data for restoration
        /// </summary>
        public string LayerDataJson = string.Empty;

        /// <summary>
        /// Index in the Elements array where the layer's content started
        /// </summary>
        public int ElementIndex;

        /// <summary>
        /// Serialized element data for the element renderer
        /// </summary>
        public string ElementDataJson = string.Empty;

        /// <summary>
        /// Orphaned child element data (if re-parented during layer deletion)
        /// </summary>
        public List<string> OrphanedChildDataJsonList = new List<string>();

        /// <summary>
        /// Original indices of orphaned children
        /// </summary>
        public List<int> OrphanedChildIndices = new List<int>();

        /// <summary>
        /// Side index (1 = front, 2 = back) for proper element placement on undo/redo
        /// </summary>
        public int SideIndex = 1;
    }

    /// <summary>
    /// Command data for renaming a layer
    /// </summary>
    [Serializable]
    public class RenameLayerCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;

        public string OldLayerName = string.Empty;

        public string NewLayerName = string.Empty;
    }

    /// <summary>
    /// Command data for contextual layer reordering (Up/Down/Top/Bottom menu options)
    /// </summary>
    [Serializable]
    public class LayerContextualReorderCommandData
    {
        public string CardDefinitionGuid = string.Empty;

        /// <summary>
        /// Flattened list of layer IDs being reordered (for all operations including undo/redo)
        /// </summary>
        public List<string> LayerIds = new List<string>();
        
        /// <summary>
        /// Operation type: "Up", "Down", "Top", or "Bottom"
        /// </summary>
        public string Operation = string.Empty;
        
        /// <summary>
        /// Original order for undo (flattened layer IDs)
        /// </summary>
        public List<string> OriginalLayerOrder = new List<string>();

        // The ORIGINAL per-item Order values for undo
        // (need these to properly restore individual layer/folder Order values)
        /// <summary>
        /// Dictionary of layer IDs to their ORIGINAL Order values (before reordering) for proper undo
        /// </summary>
        public Dictionary<string, int> OriginalLayerOrderValues = new Dictionary<string, int>();
        
        /// <summary>
        /// Dictionary of group/folder IDs to their ORIGINAL Order values (before reordering) for proper undo
        /// </summary>
        public Dictionary<string, int> OriginalGroupOrderValues = new Dictionary<string, int>();
    }

    /// <summary>
    /// Command data for creating an empty layer (layer without elements)
    /// </summary>
    [Serializable]
    public class CreateEmptyLayerCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;
        public string LayerName = string.Empty;
        public string LayerDataJson = string.Empty;
    }

    /// <summary>
    /// Command data for creating a new layer group
    /// </summary>
    [Serializable]
    public class CreateLayerGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string GroupName = string.Empty;
        public string ParentGroupId = string.Empty;
        public string GroupDataJson = string.Empty;
    }

    /// <summary>
    /// Command data for deleting multiple layers as a single undo operation
    /// </summary>
    [Serializable]
    public class DeleteMultipleLayersCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        /// <summary>
        /// LayerIds, LayerNames, ElementIds, LayerDataJsonList and ElementDataJsonList are read by
        /// position. Entry i of each describes the same deleted layer, so all five must stay the
        /// same length.
        /// </summary>
        public List<string> LayerIds = new List<string>();
        public List<string> LayerNames = new List<string>();
        public List<string> ElementIds = new List<string>();
        public List<string> LayerDataJsonList = new List<string>();
        public List<string> ElementDataJsonList = new List<string>();
        
        // Side index support for chronological replay
        public int SideIndex = 1; // 1=Front, 2=Back
    }

    /// <summary>
    /// Command data for deleting a layer group
    /// </summary>
    [Serializable]
    public class DeleteLayerGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string GroupName = string.Empty;
        public string GroupDataJson = string.Empty; // Full group state for restore
        public bool DeleteChildren = false; // Whether contents were deleted too
        public List<string> AffectedLayerDataJsonList = new List<string>(); // Layers that were moved/deleted
        public List<string> AffectedGroupDataJsonList = new List<string>(); // Child groups affected
    }

    /// <summary>
    /// Command data for renaming a layer group
    /// </summary>
    [Serializable]
    public class RenameLayerGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string OldGroupName = string.Empty;
        public string NewGroupName = string.Empty;
        /// <summary>
        /// This is the state before the rename, so undo can restore whether the old name was custom
        /// as well as its text.
        /// </summary>
        public bool OldGroupHadCustomName = false;
    }

    /// <summary>
    /// Command data for moving a layer to a different group
    /// </summary>
    [Serializable]
    public class MoveLayerToGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;
        public string OldParentGroupId = string.Empty;
        public string NewParentGroupId = string.Empty;
        
        /// <summary>
        /// If true, do not reorder groups when moving layer (used during UpdateCardLayoutGroupOrder processing)
        /// </summary>
        public bool SkipHierarchyUpdate = false;

        /// <summary>
        /// Restores layer.IsManuallyAssigned in undo/redo.
        /// </summary>
        public bool PreviousHasManualGroupAssignment;
    }

    /// <summary>
    /// Command data for moving a group to a different group
    /// </summary>
    [Serializable]
    public class MoveGroupToGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string OldParentGroupId = string.Empty;
        public string NewParentGroupId = string.Empty;
    }

    /// <summary>
    /// Command data for reordering a group within its parent scope
    /// </summary>
    [Serializable]
    public class ReorderGroupWithinGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string TargetGroupId = string.Empty;
        public string ParentGroupId = string.Empty;
        public bool InsertBefore;
        /// <summary>
        /// Both Order values are recorded, so undo can put each group back without working its
        /// place out again.
        /// </summary>
        public int OriginalGroupOrder;
        public int TargetGroupOrder;
    }

    /// <summary>
    /// Command data for reordering a layer within its parent group scope
    /// </summary>
    [Serializable]
    public class ReorderLayerWithinGroupCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;
        public string TargetLayerId = string.Empty;
        public string GroupId = string.Empty;
        public bool InsertBefore;
        /// <summary>
        /// Both the moved layer's and the target layer's Order values are recorded, because the
        /// reorder can change both.
        /// </summary>
        public int OriginalLayerOrder;
        public int OriginalTargetLayerOrder;
    }

    /// <summary>
    /// Command data for reordering a group relative to a layer (both at same hierarchy level)
    /// </summary>
    [Serializable]
    public class ReorderGroupRelativeToLayerCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string GroupId = string.Empty;
        public string TargetLayerId = string.Empty;
        public string ParentGroupId = string.Empty;
        public bool InsertBefore;
        public int OriginalGroupOrder;
        /// <summary>
        /// Recorded together with OriginalGroupOrder, so the group's and the layer's positions can
        /// both be restored.
        /// </summary>
        public int TargetLayerOrder;
    }

    /// <summary>
    /// Command implementation for setting or changing a block's keyword assignment.
    /// Captures old and new keyword IDs to enable undo/redo.
    /// </summary>
    [System.Serializable]
    public class SetKeywordCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;
        public string OldKeywordId = string.Empty; // Empty = no keyword
        public string NewKeywordId = string.Empty; // Empty = no keyword

        /// <summary>
        /// True if the block was tagged for keyword properties at command creation time.
        /// </summary>
        public bool WasBlockTagged = false;

        /// <summary>
        /// Parameterless constructor for deserialization
        /// </summary>
        public SetKeywordCommandData() : base()
        {
        }

        /// <summary>
        /// A null oldKeywordId or newKeywordId is stored as empty, which is the "no keyword" value.
        /// elementId and cardDefinitionGuid are stored as given, so a null argument replaces their
        /// empty-string defaults with null.
        /// </summary>
        public SetKeywordCommandData(string elementId, string oldKeywordId, string newKeywordId, string cardDefinitionGuid, bool wasBlockTagged) : base()
        {
            ElementId = elementId;
            OldKeywordId = oldKeywordId ?? string.Empty;
            NewKeywordId = newKeywordId ?? string.Empty;
            CardDefinitionGuid = cardDefinitionGuid;
            WasBlockTagged = wasBlockTagged;
        }
    }

    /// <summary>
    /// Command data for adjusting image dimensions to fit a block (with undo/redo support)
    /// Captures both the before and after states of image/block dimensions
    /// </summary>
    [Serializable]
    public class AdjustImageToBlockCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string ElementId = string.Empty;

        // Old state (before adjustment)
        public float OldVisualWidthPixels;
        public float OldVisualHeightPixels;
        public float OldVisualLeftPixels;
        public float OldVisualTopPixels;
        public bool OldUseAbsoluteContentPositioning;
        public float OldContentWidthPixels;
        public float OldContentHeightPixels;
        public float OldContentLeftPixels;
        public float OldContentTopPixels;
        
        // Store old content scale mode for undo
        public int OldContentScaleMode;
        
        // Track content override state for undo/redo
        public bool OldHasCustomContentPositioning;
        
        // Track old millimeter values
        public float OldCustomContentLeftMm;
        public float OldCustomContentTopMm;
        public float OldCustomContentWidthMm;
        public float OldCustomContentHeightMm;

        // New state (after adjustment)
        public bool NewUseAbsoluteContentPositioning;
        /// <summary>
        /// The after-state has no block visual size, block position or millimetre fields. Only the
        /// content pixels, the absolute-positioning flag and the scale mode are recorded for it.
        /// </summary>
        public float NewContentWidthPixels;
        public float NewContentHeightPixels;
        public float NewContentLeftPixels;
        public float NewContentTopPixels;
        
        // Store new content scale mode for redo
        public int NewContentScaleMode;
    }

    /// <summary>
    /// Command data for adding or removing visual effects from a layer or group.
    /// Stores old and new DORROVANLayerEffects as JSON to support undo/redo.
    /// </summary>
    [Serializable]
    public class SetLayerEffectsCommandData
    {
        public string CardDefinitionGuid = string.Empty;
        public string LayerId = string.Empty;
        public string GroupId = string.Empty;

        /// <summary>
        /// JSON-serialized previous DORROVANLayerEffects state.
        /// Null/empty means there were no effects before (undo removes them instead).
        /// </summary>
        public string PreviousEffectsJson = string.Empty;

        /// <summary>
        /// JSON-serialized new DORROVANLayerEffects state.
        /// Null/empty means no effects after this command (remove command).
        /// </summary>
        public string NewEffectsJson = string.Empty;
    }

    /// <summary>
    /// Command for changing WHERE an element is pinned (front, back, or both sides)
    /// </summary>
    [Serializable]
    public class SetElementSideScopeCommandData
    {
        public string ElementId = string.Empty;
        /// <summary>
        /// Unlike most records here, this one stores no CardDefinitionGuid. An unassigned scope
        /// holds the enum's zero-valued member.
        /// </summary>
        public DORROVAN.Shared.Data.ElementSideScope BeforeScope;
        public DORROVAN.Shared.Data.ElementSideScope AfterScope;
        
        // Layer side scope change support
        public bool TouchLayerOrder;
        public string BeforeLayerParentGroupId = string.Empty;
        public string AfterLayerParentGroupId = string.Empty;
        public int BeforeLayerOrder;
        public int AfterLayerOrder;
    }

    /// <summary>
    /// Command for "pinning" an element to another side by creating a pinned copy
    /// </summary>
    [Serializable]
    public class CopyElementToSideCommandData
    {
        public string NewElementId = string.Empty;
        public string ElementJson = string.Empty;
        public string LayerJson = string.Empty;
        public DORROVAN.Shared.Data.ElementSideScope Scope;
    }
}

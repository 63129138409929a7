/*
 * Holds the editable settings of a landing pad, a card-receiving area on a layout, and turns them
 * into the runtime attribute record that describes card placement. Settings arrive through
 * Newtonsoft.Json deserialization or one at a time through TrySetProperty. The behavior type is
 * not stored directly; it is encoded in GroupIndex through two lookup switches. Because
 * VectorBetweenCards, FirstCardPosition and the alignments are not serialized,
 * RegenerateDerivedFields rebuilds them after deserialization and resize, and ApplyAutoSize can
 * then grow the pad to fit. ToAttributes reads those derived values, applies per-type overrides
 * and converts millimetres to metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORROVAN.Shared.Scene;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Models.GameEngine;
using DORROVAN.Shared.Scene.Logic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Serialized layout element for one pad. Most public fields are plain data, but GroupIndex
    /// doubles as the behavior type, and several JsonIgnore fields are recomputed rather than
    /// loaded.
    /// </summary>
    [Serializable]
    public class LandingPadElementData : CardElementData, IPluginConfigurable
    {
        /// <summary>
        /// Copied to the runtime attributes, kept by clones and listed as a synchronized property;
        /// nothing in this class reads it for layout.
        /// </summary>
        public int SiteIndex;
        /// <summary>
        /// Encodes the behavior type through GetBehaviorTypeForGroupIndex, so writing a number here
        /// changes how every layout method treats the pad. 15, 16 and values above 21 other than
        /// 100 decode to StockPile.
        /// </summary>
        public int GroupIndex;
        public int SequenceIndex;
        /// <summary>
        /// ApplyAutoSize clamps this to at least 1 before using it as the number of stacking steps
        /// plus one.
        /// </summary>
        public int MaximumNumberOfCards = 52;
        /// <summary>
        /// Read only through RegenerateDerivedFields; NaN or infinity is treated as 0 there, and
        /// tableaux use its absolute value, so the sign only matters for the fallback case.
        /// </summary>
        public float SpacingMm = 30f;  // Non-zero so editor-created tableaux show card values
        [JsonIgnore]
        public Vec3 VectorBetweenCards = new Vec3(0f, 30f, 0f);
        [JsonIgnore]
        public Vec3 FirstCardPosition = Vec3.Zero;
        // Alignment enum values: 0 = start (Min), 1 = middle, 2 = end (Max)
        [JsonIgnore] public int HorizontalAlignment = 1; // Default: Middle
        [JsonIgnore] public int VerticalAlignment = 1;   // Default: Middle
        /// <summary>
        /// Stored, serialized and cloned; no layout method here reads it.
        /// </summary>
        public enum HandOrientation
        {
            South,
            West,
            North,
            East,
            SouthWest,
            NorthWest,
            NorthEast,
            SouthEast
        }

        /// <summary>
        /// Direction in which a tableau stacks. Staircase sets no X or Y step, so cards differ only
        /// in Z, and it also sets the staircaseLayout flag in the attributes.
        /// </summary>
        public enum TableauLayout
        {
            Down,
            Up,
            Left,
            Right,
            Staircase,
            CenterHorizontal,
            CenterVertical
        }
        /// <summary>
        /// An all-zero rotation is treated as unset by RegenerateDerivedFields and replaced with
        /// this default.
        /// </summary>
        public Vec3 CardsEulerRotation = new Vec3(0f, 180f, 0f); // Up By Default
        /// <summary>
        /// X and Y at or below 1e-06 are replaced with 63 by 88 in the layout code, but
        /// ApplyAutoSize refuses to resize when either is at or below zero.
        /// </summary>
        public Vec3 DefaultCardDimensionsMm = new Vec3(63f, 88f, 0.3f); // Card thickness in NDC Z-depth
        /// <summary>
        /// ElementId of the deck whose card size this pad uses when not auto-sizing (e.g. Standard Deck).
        /// When set and that deck exists, pads always use that deck's current dimensions; no need to re-paste.
        /// </summary>
        public string CardSizeSourceDeckElementId = "";
        /// <summary>
        /// Gap added on the anchored side of tableaux and non-fanned hands, and to the auto-sized
        /// length when the stack is edge-aligned.
        /// </summary>
        public float EdgeMarginMm = 10f;
        /// <summary>
        /// Passed through unchanged to the attributes; nothing here scales dimensions by it.
        /// </summary>
        public float CardScalePercent = 100f; // 0-100, percentage of deck card size to scale to
        public bool FaceUpValue = true; // Whether cards should be face up or face down
        /// <summary>
        /// Single and PickAbove map to and from the PickCardTakesMultiple flag; Multiple has no
        /// boolean equivalent and reads back as false there.
        /// </summary>
        public enum PickMode
        {
            Single,
            PickAbove,
            Multiple
        }
        
        // Card management settings
        [JsonIgnore] public int ZLevel = 0;
        public bool ClickThroughWhenEmpty = false;
        public TableauLayout TableauLayoutValue = TableauLayout.Down;
        public bool AutoSizePad = false;
        public bool SingleCardMoves = false;
        public PickMode PickModeValue = PickMode.Single;
        [JsonIgnore] private bool _pickModeExplicit = false; // Set true when PickModeValue is read from JSON; PickCardTakesMultiple must not overwrite it
        public bool FaceUpControlled = false;
        
        /// <summary>
        /// Fan and spacing settings used only when the behavior type is Hand.
        /// RegenerateDerivedFields overwrites FanAnglePerCard and FanPivotOffset, so only the other
        /// fields keep what was set.
        /// </summary>
        [Serializable]
        public class LandingPadHandSettings
        {
            public bool FanCards = true;
            public float FanAnglePerCard = 6f;
            public float FanCenterAngle = 0f;
            public DORROVANVector2 FanPivotOffset = DORROVANVector2.Zero;
            public float AxisInsetMm = 0f;
            public float FanSpacingMm = 0f;
            public bool IsPlayerHand = false;
            public float FanSpreadOffsetMm = 0f;
            public bool AllowOverlap = true;
            public bool IsMovableControlled = false;
            public bool IsMovableValue = false;
        }

        /// <summary>
        /// Scatter limits for heap and pot pads, passed to the attributes with the offset converted
        /// to metres.
        /// </summary>
        [Serializable]
        public class LandingPadHeapSettings
        {
            public float MaxOffsetMm = 8f;
            public float MaxRotationDegrees = 15f;
        }

        /// <summary>
        /// Null by default; RegenerateDerivedFields, TrySetProperty and clones create or copy it as
        /// needed, while ToAttributes skips heap values when it is still null.
        /// </summary>
        public LandingPadHeapSettings Heap;
        public HandOrientation HandOrientationValue = HandOrientation.South;

        // Nested hand settings
        public LandingPadHandSettings Hand = new LandingPadHandSettings();

        public string Label = "";
        /// <summary>When true, Label is a deliberate custom name and should be preserved across host hydration. When false, Label may be overwritten with a behavior default (e.g. "Visual Aid") when the logical row is ensured.</summary>
        public bool HasCustomName = false;
        /// <summary>
        /// A fully transparent fill by default, with an opaque white border.
        /// </summary>
        public BlockColor FillColor = BlockColor.FromColor(new DORROVANColor(0f, 0f, 0f, 0f));
        public BlockColor BorderColor = BlockColor.FromColor(DORROVANColor.White);
        public float BorderWidth = 1f;
        /// <summary>
        /// JSON string retaining custom GridFelt / HexGridFelt configuration data.
        /// </summary>
        public string FeltConfigJson;

        // Card Physics Jitter
        public CardJitterLevel JitterLevel = CardJitterLevel.Medium;

        // Plugins
        public List<PluginReference> EnabledPlugins = new List<PluginReference>();
        /// <summary>
        /// Per-plugin key/value settings, looked up by exact plugin name in GetPluginConfig and
        /// flattened into a dictionary in ToAttributes.
        /// </summary>
        public List<PluginConfigEntry> PluginConfigs = new List<PluginConfigEntry>();

        /// <summary>
        /// Encodes a behavior type as its GroupIndex. Indices 15 and 16 are unused, and
        /// FaceUpStockPile and any unlisted type map to 0, so after assignment they read back as
        /// StockPile.
        /// </summary>
        public static int GetGroupIndexForBehaviorType(LandingPadBehaviorType type)
        {
            switch (type)
            {
                case LandingPadBehaviorType.StockPile: return 0;
                case LandingPadBehaviorType.DrawPile: return 1;
                case LandingPadBehaviorType.Tableau: return 2;
                case LandingPadBehaviorType.Foundation: return 3;
                case LandingPadBehaviorType.Holder: return 4;
                case LandingPadBehaviorType.VisualAidHolder: return 5;
                case LandingPadBehaviorType.Hand: return 6;
                case LandingPadBehaviorType.TrickArea: return 7;
                case LandingPadBehaviorType.TricksWon: return 8;
                case LandingPadBehaviorType.FreePlacement: return 9;
                case LandingPadBehaviorType.Grid: return 10;
                case LandingPadBehaviorType.HexGrid: return 11;
                case LandingPadBehaviorType.GridItem: return 12;
                case LandingPadBehaviorType.HexGridItem: return 13;
                case LandingPadBehaviorType.Heap: return 14;
                case LandingPadBehaviorType.LineStore: return 17;
                case LandingPadBehaviorType.Bank: return 18;
                case LandingPadBehaviorType.Wallet: return 19;
                case LandingPadBehaviorType.Pot: return 20;
                case LandingPadBehaviorType.River: return 21;
                // Sharing index 0 with StockPile means this type is not recoverable from
                // GroupIndex.
                case LandingPadBehaviorType.FaceUpStockPile: return 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Inverse of GetGroupIndexForBehaviorType for every listed index, with 100 also accepted
        /// as FreePlacement and any other value falling back to StockPile.
        /// </summary>
        public static LandingPadBehaviorType GetBehaviorTypeForGroupIndex(int groupIndex)
        {
            switch (groupIndex)
            {
                case 0: return LandingPadBehaviorType.StockPile;
                case 1: return LandingPadBehaviorType.DrawPile;
                case 2: return LandingPadBehaviorType.Tableau;
                case 3: return LandingPadBehaviorType.Foundation;
                case 4: return LandingPadBehaviorType.Holder;
                case 5: return LandingPadBehaviorType.VisualAidHolder;
                case 6: return LandingPadBehaviorType.Hand;
                case 7: return LandingPadBehaviorType.TrickArea;
                case 8: return LandingPadBehaviorType.TricksWon;
                case 9: return LandingPadBehaviorType.FreePlacement;
                case 10: return LandingPadBehaviorType.Grid;
                case 11: return LandingPadBehaviorType.HexGrid;
                case 12: return LandingPadBehaviorType.GridItem;
                case 13: return LandingPadBehaviorType.HexGridItem;
                case 14: return LandingPadBehaviorType.Heap;
                case 17: return LandingPadBehaviorType.LineStore;
                case 18: return LandingPadBehaviorType.Bank;
                case 19: return LandingPadBehaviorType.Wallet;
                case 20: return LandingPadBehaviorType.Pot;
                case 21: return LandingPadBehaviorType.River;
                case 100: return LandingPadBehaviorType.FreePlacement;
                default: return LandingPadBehaviorType.StockPile;
            }
        }

        /// <summary>
        /// Computed from GroupIndex on every read, so the many BehaviorType checks in the layout
        /// methods each decode it again; setting it rewrites GroupIndex.
        /// </summary>
        [JsonIgnore]
        public LandingPadBehaviorType BehaviorType
        {
            get => GetBehaviorTypeForGroupIndex(GroupIndex);
            set => GroupIndex = GetGroupIndexForBehaviorType(value);
        }

        /// <summary>
        /// Write-only hook that lets JSON carrying a "BehaviorType" value set the group. It acts
        /// only while GroupIndex is still 0, so a nonzero GroupIndex read earlier wins, while a
        /// GroupIndex appearing later in the JSON overwrites whatever this set.
        /// </summary>
        [JsonProperty("BehaviorType")]
        private LandingPadBehaviorType LegacyBehaviorType
        {
            set
            {
                if (GroupIndex == 0)
                    GroupIndex = GetGroupIndexForBehaviorType(value);
            }
        }

        /// <summary>
        /// Boolean view of PickModeValue: true only for PickAbove, and setting false selects
        /// Single, discarding Multiple.
        /// </summary>
        [JsonIgnore]
        public bool PickCardTakesMultiple
        {
            get => PickModeValue == PickMode.PickAbove;
            set => PickModeValue = value ? PickMode.PickAbove : PickMode.Single;
        }

        public override bool SupportsPlugins => true;

        public override List<PluginReference> GetEnabledPlugins() => EnabledPlugins;

        /// <summary>
        /// A null list becomes an empty one, so later reads of EnabledPlugins need no null check
        /// after this setter.
        /// </summary>
        public override void SetEnabledPlugins(List<PluginReference> plugins) =>
            EnabledPlugins = plugins ?? new List<PluginReference>();

        /// <summary>
        /// Sets only the block type; Label stays empty, unlike the named constructor.
        /// </summary>
        public LandingPadElementData()
        {
            BlockType = BlockType.LandingPad;
        }

        public List<PluginConfigEntry> GetPluginConfigs() => PluginConfigs;

        public void SetPluginConfigs(List<PluginConfigEntry> configs) =>
            PluginConfigs = configs ?? new List<PluginConfigEntry>();

        /// <summary>
        /// Returns the first entry whose name matches exactly, or null for an empty name, a null
        /// list or no match; later entries with the same name are ignored here.
        /// </summary>
        public PluginConfigEntry GetPluginConfig(string pluginName)
        {
            if (string.IsNullOrEmpty(pluginName) || PluginConfigs == null) return null;
            for (int i = 0; i < PluginConfigs.Count; i++)
            {
                if (PluginConfigs[i].PluginName == pluginName)
                    return PluginConfigs[i];
            }
            return null;
        }

        /// <summary>
        /// Uses the element name as the initial Label.
        /// </summary>
        public LandingPadElementData(string name, float width = 70f, float height = 100f) 
            : base(name, width, height)
        {
            BlockType = BlockType.LandingPad;
            Label = name;
        }

        /// <summary>
        /// Applies one property given its name and a JSON-encoded value, returning true when this
        /// class handled it and otherwise deferring to the base class. Nothing here recomputes
        /// VectorBetweenCards or FirstCardPosition, so spacing, layout or behavior changes reach
        /// them only when RegenerateDerivedFields runs afterwards.
        /// </summary>
        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            switch (propertyName)
            {
                // Core properties
                case "SiteIndex":
                    SiteIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;
                case "GroupIndex":
                    GroupIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;
                case "SequenceIndex":
                    SequenceIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;
                case "MaximumNumberOfCards":
                    MaximumNumberOfCards = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;

                // Management settings
                case "ZLevel":
                    ZLevel = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;
                case "ClickThroughWhenEmpty":
                    ClickThroughWhenEmpty = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "SpacingMm":
                    SpacingMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "TableauLayoutValue":
                    TableauLayoutValue = JsonConvert.DeserializeObject<TableauLayout>(valueJson, jsonSettings);
                    return true;
                case "CardsEulerRotation":
                    CardsEulerRotation = JsonConvert.DeserializeObject<Vec3>(valueJson, jsonSettings);
                    return true;
                case "DefaultCardDimensionsMm":
                    DefaultCardDimensionsMm = JsonConvert.DeserializeObject<Vec3>(valueJson, jsonSettings);
                    return true;
                case "CardSizeSourceDeckElementId":
                    // A JSON null is stored as an empty string, keeping the field non-null.
                    CardSizeSourceDeckElementId = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                    return true;
                case "AutoSizePad":
                    AutoSizePad = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "EdgeMarginMm":
                    EdgeMarginMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "CardScalePercent":
                    CardScalePercent = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "BehaviorType":
                    // Goes through the BehaviorType setter, so this writes GroupIndex rather than
                    // a separate field.
                    BehaviorType = JsonConvert.DeserializeObject<LandingPadBehaviorType>(valueJson, jsonSettings);
                    return true;
                case "SingleCardMoves":
                    SingleCardMoves = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "PickModeValue":
                    PickModeValue = JsonConvert.DeserializeObject<PickMode>(valueJson, jsonSettings);
                    // Marks the mode as set explicitly so a later PickCardTakesMultiple value in
                    // the same batch cannot collapse Multiple to Single.
                    _pickModeExplicit = true;
                    return true;
                case "PickCardTakesMultiple":
                    // The legacy flag applies only while no explicit PickModeValue has been set on
                    // this instance; if it arrives first, a following PickModeValue still
                    // overwrites it.
                    if (!_pickModeExplicit)
                        PickCardTakesMultiple = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "FaceUpValue":
                    FaceUpValue = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "FaceUpControlled":
                    FaceUpControlled = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "Hand":
                    // A JSON null is replaced by default hand settings, keeping Hand non-null for
                    // the flat hand keys below.
                    Hand = JsonConvert.DeserializeObject<LandingPadHandSettings>(valueJson, jsonSettings) ?? new LandingPadHandSettings();
                    return true;
                case "Heap":
                    // Unlike Hand, a JSON null is stored as is; the heap keys below and
                    // RegenerateDerivedFields recreate it on demand.
                    Heap = JsonConvert.DeserializeObject<LandingPadHeapSettings>(valueJson, jsonSettings);
                    return true;
                case "HandOrientationValue":
                    HandOrientationValue = JsonConvert.DeserializeObject<HandOrientation>(valueJson, jsonSettings);
                    return true;
                    
                // Hand settings
                case "FanCards":
                    // Flat hand keys write into the nested settings, so Hand is created first when
                    // missing.
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanCards = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "FanAnglePerCard":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanAnglePerCard = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "FanCenterAngle":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanCenterAngle = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "FanPivotOffset":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanPivotOffset = JsonConvert.DeserializeObject<DORROVANVector2>(valueJson, jsonSettings);
                    return true;
                case "AxisInsetMm":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.AxisInsetMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "FanSpacingMm":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanSpacingMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "IsPlayerHand":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.IsPlayerHand = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "FanSpreadOffsetMm":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.FanSpreadOffsetMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "AllowOverlap":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.AllowOverlap = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "IsMovableControlled":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.IsMovableControlled = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "IsMovableValue":
                    if (Hand == null) Hand = new LandingPadHandSettings();
                    Hand.IsMovableValue = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                    
                // Heap settings
                case "MaxOffsetMm":
                    // Heap keys also create the nested settings lazily, using defaults for the
                    // field not being set.
                    if (Heap == null) Heap = new LandingPadHeapSettings();
                    Heap.MaxOffsetMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "MaxRotationDegrees":
                    if (Heap == null) Heap = new LandingPadHeapSettings();
                    Heap.MaxRotationDegrees = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                    
                // Card stack jitter (physics for cards in this pad)
                case "JitterLevel":
                    JitterLevel = JsonConvert.DeserializeObject<CardJitterLevel>(valueJson, jsonSettings);
                    return true;

                // Cosmetic/Content properties
                case "Label":
                    // Null becomes an empty string so label comparisons and display never see
                    // null.
                    Label = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                    return true;
                case "HasCustomName":
                    HasCustomName = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "FillColor":
                    FillColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                    return true;
                case "BorderColor":
                    BorderColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                    return true;
                case "BorderWidth":
                    BorderWidth = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "FeltConfigJson":
                    // Stored verbatim, including null; its contents are not parsed here.
                    FeltConfigJson = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings);
                    return true;

                case "EnabledPlugins":
                    EnabledPlugins = JsonConvert.DeserializeObject<List<PluginReference>>(valueJson, jsonSettings) ?? new List<PluginReference>();
                    return true;
                case "PluginConfigs":
                    PluginConfigs = JsonConvert.DeserializeObject<List<PluginConfigEntry>>(valueJson, jsonSettings) ?? new List<PluginConfigEntry>();
                    return true;

                // Unrecognised names, including inherited ones such as dimensions, are handled by
                // the base class, which decides the return value.
                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// The five values listed here are the ones named for synchronization; the behavior type
        /// travels inside GroupIndex.
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return new List<string>
            {
                nameof(BlockType),
                nameof(SiteIndex),
                nameof(GroupIndex),
                nameof(SequenceIndex),
                nameof(MaximumNumberOfCards)
            };
        }
        
        /// <summary>
        /// Extends the base list with the names a clone may override. The alignments and
        /// FirstCardPosition are listed, but RegenerateDerivedFields recomputes them for tableaux,
        /// rivers and hands.
        /// </summary>
        public override List<string> GetOverridableProperties()
        {
            var props = base.GetOverridableProperties(); // Gets Dimensions Array & CloneToQuadrants
            props.AddRange(new List<string>
            {
                // Physics & Layout
                "SpacingMm",
                "TableauLayoutValue",
                "FirstCardPosition",
                "CardsEulerRotation",
                "CardSizeSourceDeckElementId",
                "DefaultCardDimensionsMm",
                "AutoSizePad",
                "EdgeMarginMm",
                "CardScalePercent",
                "HorizontalAlignment",
                "VerticalAlignment",
                
                // Rules & Behavior
                "BehaviorType",
                "SingleCardMoves",
                "PickModeValue",
                "FaceUpValue",
                "FaceUpControlled",
                
                // Settings Structs
                "Hand",
                "HandOrientationValue",
                
                // Capacity
                "MaximumNumberOfCards",
                
                // Cosmetic
                "Label",
                "FillColor",
                "BorderColor",
                "BorderWidth",
                "EnabledPlugins"
            });
            return props;
        }

        // Override methods
        public override void OnAfterResize()
        {
            // Pad size feeds FirstCardPosition for tableaux and hands, so a resize must recompute
            // it.
            RegenerateDerivedFields();
        }

        public override void OnAfterDeserialization()
        {
            // VectorBetweenCards, FirstCardPosition and the alignments are JsonIgnore, so this is
            // what restores them after a load.
            RegenerateDerivedFields();
        }

        /// <summary>
        /// Regenerates derived fields like VectorBetweenCards, FirstCardPosition,
        /// and group-specific defaults based on current settings.
        /// Used after load, post-clone overrides, and cloud sync.
        /// </summary>
        public void RegenerateDerivedFields()
        {
            // Treats a zero rotation as unset; a deliberately zero rotation therefore cannot be
            // kept here.
            if (CardsEulerRotation.x == 0f && CardsEulerRotation.y == 0f && CardsEulerRotation.z == 0f)
                CardsEulerRotation = new Vec3(0f, 180f, 0f);

            // Guards the non-finite case only; negative spacing passes through for non-tableau
            // types.
            float vSpacing = SpacingMm;
            if (float.IsNaN(vSpacing) || float.IsInfinity(vSpacing))
                vSpacing = 0f;

            // Each branch below chooses the stacking step for one group of behavior types. Only
            // the tableau, river and hand branches use the pad size and margins.
            if (BehaviorType == LandingPadBehaviorType.StockPile)
            {
                // Stock piles stack straight down in Z by 0.3 mm, matching the default card
                // thickness; FirstCardPosition is left as it was.
                VectorBetweenCards = new Vec3(0f, 0f, -0.3f);
            }
            else if (BehaviorType == LandingPadBehaviorType.Tableau || BehaviorType == LandingPadBehaviorType.River)
            {
                // For tableaux, alignment is derived from TableauLayout
                // HorizontalAlignment: 0 = start (Left), 1 = middle, 2 = end (Right)
                // VerticalAlignment: 0 = start (Bottom), 1 = middle, 2 = end (Top)
                
                float stackSpacingMm = System.MathF.Abs(vSpacing);
                // Example: Down with SpacingMm 30 gives a step of (0, -30, -0.03). Staircase
                // matches no case and keeps X and Y at 0, so only Z separates its cards.
                float x = 0f;
                float y = 0f;

                if (TableauLayoutValue == TableauLayout.Down)
                {
                    y = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    y = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    x = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    x = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.CenterHorizontal)
                {
                    // Cards center themselves, stack toward the right.
                    x = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.CenterVertical)
                {
                    // Cards center themselves, stack downwards.
                    y = -stackSpacingMm;
                }

                // The Z step of 0.03 mm is a tenth of a card's default thickness, so fanned
                // tableau cards sit close in depth.
                VectorBetweenCards = new Vec3(x, y, -0.03f);

                // Derive alignment from layout
                HorizontalAlignment = 1; // Default center
                VerticalAlignment = 1;    // Default center
                
                // The anchor is opposite the stacking direction: a Down stack anchors at the
                // bottom edge value 0, while centred layouts stay at 1 and are placed in the
                // middle.
                if (TableauLayoutValue == TableauLayout.Down)
                {
                    VerticalAlignment = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    VerticalAlignment = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    HorizontalAlignment = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    HorizontalAlignment = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Staircase)
                {
                    VerticalAlignment = 0;     // Bottom
                }
                
                // Calculate FirstCardPosition based on alignment and margin
                float padWidth = Width.Value;
                // Card sizes at or below 1e-06 fall back to 63 by 88 so the position calculation
                // never receives a zero card.
                float padHeight = Height.Value;
                
                Vec3 cardDims = DefaultCardDimensionsMm;
                if (cardDims.x <= 1e-06f) cardDims.x = 63f;
                if (cardDims.y <= 1e-06f) cardDims.y = 88f;
                
                // The margin is applied only on the stacking axis and only at an edge anchor.
                // Example: Down with EdgeMarginMm 10 gives margin (0, -10, 0); Right gives (+10,
                // 0, 0); CenterHorizontal gives none.
                Vec3 margin = Vec3.Zero;
                float absX = System.MathF.Abs(VectorBetweenCards.x);
                float absY = System.MathF.Abs(VectorBetweenCards.y);
                
                // A zero step on both axes, as with Staircase, counts as vertical, so Staircase
                // takes the bottom-edge margin.
                if (absX > absY)
                {
                    // Horizontal tableau
                    if (HorizontalAlignment == 0) margin.x += EdgeMarginMm;
                    else if (HorizontalAlignment == 2) margin.x -= EdgeMarginMm;
                }
                else
                {
                    // Vertical tableau
                    if (VerticalAlignment == 0) margin.y -= EdgeMarginMm;
                    else if (VerticalAlignment == 2) margin.y += EdgeMarginMm;
                }
                
                // The layout helper receives pad size, card size, both alignments and the signed
                // margin and returns the pad-local card position.
                Vec3 localPos = LandingPadLayoutLogic.CalculateReceiverLocalPosition(
                    padWidth, padHeight, cardDims, HorizontalAlignment, VerticalAlignment, margin);
                
                // Z is layout-driven (per-card stacking), X/Y belong to the pad's origin
                FirstCardPosition = new Vec3(localPos.x, localPos.y, FirstCardPosition.z);
            }
            else if (BehaviorType == LandingPadBehaviorType.Hand)
            {
                // Recalibrate fan geometry
                if (Hand == null) Hand = new LandingPadHandSettings();
                
                // In a hand the card height acts as the fan radius used for the angle below; both
                // dimensions fall back to 63 by 88 when unset.
                float padDepth = DefaultCardDimensionsMm.y;
                float cardWidth = DefaultCardDimensionsMm.x;
                if (padDepth <= 1e-06f) padDepth = 88f;
                if (cardWidth <= 1e-06f) cardWidth = 63f;
                
                float fanSpacingMm = Hand.FanSpacingMm;
                // Derives the angle between neighbouring cards from the desired spacing at the
                // card's far end, overwriting any stored angle. Example: FanSpacingMm 12 and card
                // height 88 give atan(12/88), about 7.77 degrees; zero or negative spacing gives
                // 0.
                Hand.FanAnglePerCard = fanSpacingMm > 1e-06f ? System.MathF.Atan(fanSpacingMm / padDepth) * (180f / System.MathF.PI) : 0f;
                
                float axisInsetMm = Hand.AxisInsetMm;
                // The pivot sits a fifth of a card width from the card's centre, 12.6 mm for a 63
                // mm card; any stored pivot offset is replaced.
                float pivotLateralOffsetMm = 0.2f * cardWidth;
                
                Hand.FanPivotOffset = new DORROVANVector2(pivotLateralOffsetMm, 0f);
                
                // FanCards mode vs non-FanCards mode
                if (Hand.FanCards)
                {
                    // Fanned cards share one origin and differ only in Z; the spread comes from
                    // the per-card angle.
                    VectorBetweenCards = new Vec3(0f, 0f, -0.03f);
                    // Example: a 63 mm card gives -31.5 + 12.6 = -18.9 for the first card's X.
                    float startLocalX = -cardWidth / 2f + pivotLateralOffsetMm;
                    // Starts at the bottom edge of the pad raised by AxisInsetMm; Height.Value is
                    // used directly here, without the card-size fallback.
                    float startLocalY = -Height.Value / 2f + axisInsetMm;
                    FirstCardPosition = new Vec3(startLocalX, startLocalY, FirstCardPosition.z);
                }
                else
                {
                    // Unfanned hands lay cards out in a row to the right by FanSpacingMm, anchored
                    // top-left.
                    VectorBetweenCards = new Vec3(fanSpacingMm, 0f, -0.03f);
                    // These alignments are written back to the fields, so they persist in clones
                    // and in ToAttributes.
                    HorizontalAlignment = 0;
                    VerticalAlignment = 2;

                    float padWidth = Width.Value;
                    float padHeight = Height.Value;

                    Vec3 cardDims = DefaultCardDimensionsMm;
                    if (cardDims.x <= 1e-06f) cardDims.x = 63f;
                    if (cardDims.y <= 1e-06f) cardDims.y = 88f;

                    Vec3 margin = Vec3.Zero;
                    // With the fixed top-left anchor both margins apply: EdgeMarginMm 10 gives
                    // (+10, +10, 0), moving the first card in from the left and the top.
                    if (HorizontalAlignment == 0) margin.x += EdgeMarginMm;
                    else if (HorizontalAlignment == 2) margin.x -= EdgeMarginMm;

                    if (VerticalAlignment == 0) margin.y -= EdgeMarginMm;
                    else if (VerticalAlignment == 2) margin.y += EdgeMarginMm;

                    // Same placement helper as for tableaux, with this hand's alignment and
                    // margin.
                    Vec3 localPos = LandingPadLayoutLogic.CalculateReceiverLocalPosition(
                        padWidth, padHeight, cardDims, HorizontalAlignment, VerticalAlignment, margin);
                    
                    FirstCardPosition = new Vec3(localPos.x, localPos.y, FirstCardPosition.z);
                }
            }
            else if (BehaviorType == LandingPadBehaviorType.Foundation)
            {
                // Foundations stack like stock piles in Z but also reset the first card to the pad
                // origin.
                VectorBetweenCards = new Vec3(0f, 0f, -0.3f);
                FirstCardPosition = Vec3.Zero;
            }
            else if (BehaviorType == LandingPadBehaviorType.Heap)
            {
                // Heaps place all cards at the origin; scatter comes from the heap settings, which
                // are created here if missing.
                if (Heap == null) Heap = new LandingPadHeapSettings();
                VectorBetweenCards = Vec3.Zero;
                FirstCardPosition = Vec3.Zero;
            }
            else
            {
                // Every other type, such as DrawPile, Holder, Pot or Bank, steps cards along Y by
                // the raw spacing; ToAttributes later replaces the step for Bank, Wallet and Pot.
                VectorBetweenCards = new Vec3(0f, vSpacing, 0f);
                FirstCardPosition = Vec3.Zero;
            }
        }

        public bool ApplyAutoSize()
        {
            // Returns whether Width or Height changed; nothing happens unless auto-sizing is on.
            if (!AutoSizePad) return false;

            // For autosize, we need to look at DefaultCardDimensionsMm instead of physical Width/Height,
            // because the pad's physical footprint will expand to encompass its children.
            Vec3 cardDims = DefaultCardDimensionsMm;
            // Uses only the configured card size, not the pad's current size, and gives up on
            // non-positive dimensions rather than shrinking the pad to nothing.
            if (cardDims.x <= 0f || cardDims.y <= 0f) return false;

            // At least one card is assumed, so an empty or negative capacity yields a one-card
            // pad.
            int maxCards = Math.Max(1, MaximumNumberOfCards);
            
            Vec3 vector = VectorBetweenCards;
            int hAlign = HorizontalAlignment;
            int vAlign = VerticalAlignment;
            
            // Rebuilds the tableau direction from the magnitude of the current step, preferring Y
            // and falling back to X, so RegenerateDerivedFields should have run for the current
            // SpacingMm. Only the four directional layouts set a step here; other layouts leave it
            // zero.
            if (BehaviorType == LandingPadBehaviorType.Tableau)
            {
                // The 1e-07 threshold catches horizontal layouts, whose Y step is exactly zero.
                float stackSpacingMm = System.MathF.Abs(vector.y);
                if (stackSpacingMm <= 1e-07f) stackSpacingMm = System.MathF.Abs(vector.x);
                float x = 0f;
                float y = 0f;

                if (TableauLayoutValue == TableauLayout.Down)
                {
                    y = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    y = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    x = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    x = stackSpacingMm;
                }

                // The stored Z step is kept; it does not affect the size.
                vector = new Vec3(x, y, vector.z);
                hAlign = 1;
                vAlign = 1;
                
                if (TableauLayoutValue == TableauLayout.Down)
                {
                    vAlign = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    vAlign = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    hAlign = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    hAlign = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Staircase)
                {
                    vAlign = 0;     // Bottom
                }
            }
            
            // Local copies only; this method does not write VectorBetweenCards or the alignment
            // fields.
            float absX = System.MathF.Abs(vector.x);
            float absY = System.MathF.Abs(vector.y);
            
            float cardW = cardDims.x;
            float cardH = cardDims.y;

            // Only tableaux grow along their stacking axis; every other type resizes to exactly
            // one card.
            if (BehaviorType == LandingPadBehaviorType.Tableau)
            {
                if (absX > absY)
                {
                    bool isEdge = !(hAlign == 1);
                    // Example: Right with a 30 mm step, 52 cards and a 10 mm margin gives 63 + 10
                    // + 51 × 30 = 1603 mm of width.
                    cardW = cardDims.x + (isEdge ? EdgeMarginMm : 0f) + (maxCards - 1) * absX;
                }
                else
                {
                    bool isEdge = !(vAlign == 1);
                    // Example: Down with the same settings gives 88 + 10 + 51 × 30 = 1628 mm; a
                    // zero step leaves one card height plus any edge margin.
                    cardH = cardDims.y + (isEdge ? EdgeMarginMm : 0f) + (maxCards - 1) * absY;
                }
            }

            // Width and Height are assigned only when they differ by more than 0.01, so repeated
            // calls with unchanged settings report no change.
            bool changed = false;
            LengthValue newWidth = LengthValue.FromMillimeters(cardW);
            LengthValue newHeight = LengthValue.FromMillimeters(cardH);

            if (System.MathF.Abs(Width.Value - newWidth.Value) > 0.01f)
            {
                Width = newWidth;
                changed = true;
            }
            if (System.MathF.Abs(Height.Value - newHeight.Value) > 0.01f)
            {
                Height = newHeight;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Builds the runtime attribute record, converting millimetres to metres. It reads the
        /// derived fields as they stand, so RegenerateDerivedFields should already reflect the
        /// current settings; per-type overrides near the end replace the step for most piles.
        /// </summary>
        public sCard_LandingPad_Attributes ToAttributes()
        {
            var attrs = new sCard_LandingPad_Attributes
            {
                siteIndex = SiteIndex,
                groupIndex = GroupIndex,
                sequenceIndex = SequenceIndex,
                maximumNumberOfCards = MaximumNumberOfCards
            };
            
            // Working copies; the fields themselves are not modified.
            Vec3 vector = VectorBetweenCards;
            int hAlign = HorizontalAlignment;
            int vAlign = VerticalAlignment;
            
            if (BehaviorType == LandingPadBehaviorType.Tableau)
            {
                // Same direction rebuild as ApplyAutoSize, but here CenterHorizontal and
                // CenterVertical also get a step, matching RegenerateDerivedFields.
                float stackSpacingMm = System.MathF.Abs(vector.y);
                if (stackSpacingMm <= 1e-07f) stackSpacingMm = System.MathF.Abs(vector.x);
                float x = 0f;
                float y = 0f;

                if (TableauLayoutValue == TableauLayout.Down)
                {
                    y = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    y = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    x = -stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    x = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.CenterHorizontal)
                {
                    x = stackSpacingMm;
                }
                else if (TableauLayoutValue == TableauLayout.CenterVertical)
                {
                    y = -stackSpacingMm;
                }

                // Alignments are rederived from the layout so they stay consistent with the
                // rebuilt step even if the stored fields differ.
                vector = new Vec3(x, y, vector.z);
                hAlign = 1;
                vAlign = 1;
                
                if (TableauLayoutValue == TableauLayout.Down)
                {
                    vAlign = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Up)
                {
                    vAlign = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Left)
                {
                    hAlign = 2;
                }
                else if (TableauLayoutValue == TableauLayout.Right)
                {
                    hAlign = 0;
                }
                else if (TableauLayoutValue == TableauLayout.Staircase)
                {
                    vAlign = 0;     // Bottom
                }
            }

            // Example: a (0, -30, -0.03) mm step becomes (0, -0.03, -0.00003) m.
            attrs.vectorBetweenCards = vector * 0.001f; // mm → meters
            // Marks the first card position as relative to the pad rather than to the scene.
            attrs.firstCardPositionIsPadLocal = true;
            
            attrs.firstCardPosition = FirstCardPosition * 0.001f; // mm → meters
            attrs.padRotationDegrees = RotationDegrees;
            // Check override for CardsEulerRotation
            Vec3 eulerRotation = CardsEulerRotation;
            // Tableaux always take this branch; hands only when face-up control is on. When
            // controlled, face up gives a 180-degree Y rotation and face down gives zero;
            // otherwise the stored rotation is used.
            if (BehaviorType == LandingPadBehaviorType.Tableau || (BehaviorType == LandingPadBehaviorType.Hand && FaceUpControlled))
            {
                if (!FaceUpControlled)
                    eulerRotation = CardsEulerRotation;
                else
                    eulerRotation = FaceUpValue ? new Vec3(0f, 180f, 0f) : Vec3.Zero;
            }
            
            attrs.cardsEulerRotation = eulerRotation;
            attrs.defaultCardDimensions = DefaultCardDimensionsMm * 0.001f; // mm → meters
            attrs.autoSizePad = AutoSizePad;
            attrs.edgeMargin = EdgeMarginMm * 0.001f; // mm → meters
            
            // Hands replace the step regardless of VectorBetweenCards, using the card thickness in
            // metres as the Z step.
            if (BehaviorType == LandingPadBehaviorType.Hand)
            {
                // A zero thickness falls back to 0.0003 m, the 0.3 mm default.
                float depthMeters = System.MathF.Abs(attrs.defaultCardDimensions.z);
                if (depthMeters <= 1e-07f) depthMeters = 0.0003f;
                if (Hand != null && !Hand.FanCards)
                {
                    float spacingMm = Hand.FanSpacingMm;
                    // Unfanned hands with no spacing use 12 mm between cards, so a zero setting
                    // still spreads them in a row.
                    if (spacingMm <= 1e-06f) spacingMm = 12f;
                    attrs.vectorBetweenCards = new Vec3(spacingMm / 1000f, 0f, -depthMeters);
                }
                else
                {
                    attrs.vectorBetweenCards = new Vec3(0f, 0f, -depthMeters);
                }
            }
            
            // Derived alignments are used for tableaux; other types pass the stored field values
            // through.
            attrs.horizontalAlignment = hAlign;
            attrs.verticalAlignment = vAlign;
            attrs.behaviorType = BehaviorType;
            attrs.pickMode = (int)PickModeValue;
            // Single-card moves follow the pick mode, true only for Single; the SingleCardMoves
            // field is not consulted here.
            attrs.singleCardMoves = (PickModeValue == PickMode.Single);
            attrs.faceUpValue = FaceUpValue;
            attrs.faceUpControlled = FaceUpControlled;
            
            // Hand properties
            if (attrs.behaviorType == LandingPadBehaviorType.Hand && Hand != null)
            {
                attrs.fanCards = Hand.FanCards;
                attrs.allowOverlap = Hand.AllowOverlap;
                attrs.isPlayerHand = Hand.IsPlayerHand;
                // FanAnglePerCard and FanPivotOffset carry the values RegenerateDerivedFields
                // computed; the pivot is converted from millimetres to metres.
                attrs.fanAnglePerCard = Hand.FanAnglePerCard;
                attrs.fanCenterAngle = Hand.FanCenterAngle;
                attrs.fanPivotOffset = new Vec2(Hand.FanPivotOffset.x / 1000f, Hand.FanPivotOffset.y / 1000f);
                attrs.fanSpreadOffset = Hand.FanSpreadOffsetMm / 1000f;
                attrs.isMovableControlled = Hand.IsMovableControlled;
                attrs.isMovableValue = Hand.IsMovableValue;
            }
            
            // Heap/Pot properties
            if (attrs.behaviorType == LandingPadBehaviorType.Heap || attrs.behaviorType == LandingPadBehaviorType.Pot)
            {
                // Pots share the heap scatter settings; without a Heap object the attribute record
                // keeps its defaults.
                if (Heap != null)
                {
                    attrs.heapMaxOffset = Heap.MaxOffsetMm / 1000f;
                    attrs.heapMaxRotationDegrees = Heap.MaxRotationDegrees;
                }
            }

            // Override VectorBetweenCards for specific behavior types AFTER UI mapping
            if (attrs.behaviorType == LandingPadBehaviorType.StockPile || attrs.behaviorType == LandingPadBehaviorType.Foundation || 
                attrs.behaviorType == LandingPadBehaviorType.Heap || attrs.behaviorType == LandingPadBehaviorType.Bank || 
                attrs.behaviorType == LandingPadBehaviorType.Wallet || attrs.behaviorType == LandingPadBehaviorType.Pot)
            {
                // These pile types always stack straight down 0.3 mm per card in Z, discarding any
                // spacing computed above.
                attrs.vectorBetweenCards = new Vec3(0f, 0f, -0.0003f);
            }

            // Tableaux keep their X and Y step but always use a 0.03 mm Z step.
            if (attrs.behaviorType == LandingPadBehaviorType.Tableau)
            {
                // Override Z-depth for Tableau to 0.00003f (0.03mm)
                attrs.vectorBetweenCards = new Vec3(attrs.vectorBetweenCards.x, attrs.vectorBetweenCards.y, -0.00003f);
            }

            // Set from the layout for every behavior type, not only tableaux.
            attrs.staircaseLayout = TableauLayoutValue == TableauLayout.Staircase;
            
            attrs.cardScalePercent = CardScalePercent;

            // Plugin data
            if (EnabledPlugins != null)
                attrs.enabledPlugins = EnabledPlugins.ToNameList();
            // Flattens each entry into a name-to-values dictionary; a repeated plugin name
            // overwrites the earlier entry, and null entries or empty names are skipped.
            if (PluginConfigs != null)
            {
                attrs.pluginConfigs = new Dictionary<string, Dictionary<string, string>>();
                foreach (var cfg in PluginConfigs)
                {
                    if (cfg != null && !string.IsNullOrEmpty(cfg.PluginName))
                    {
                        var dict = new Dictionary<string, string>();
                        if (cfg.Values != null)
                            foreach (var kv in cfg.Values)
                                dict[kv.Key] = kv.Value;
                        // The value dictionary is a fresh copy, so changing the attributes does
                        // not alter the entry's Values.
                        attrs.pluginConfigs[cfg.PluginName] = dict;
                    }
                }
            }

            return attrs;
        }

        /// <summary>
        /// Copies this pad into a new element with the given name, or the element name plus "
        /// Clone". The object initializer runs after the constructor, so the clone's Label is the
        /// source Label rather than the new name.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            // Hand and Heap are rebuilt field by field and the list properties get new lists,
            // while plugin config entries, extra strokes and quadrant settings are shallow copies
            // whose items stay shared with the source.
            var newElement = new LandingPadElementData(cloneName ?? ElementName + " Clone", Width.Value, Height.Value)
            {
                PositionX = PositionX,
                PositionY = PositionY,
                Anchor = Anchor,
                RotationDegrees = RotationDegrees,
                IsVisible = IsVisible,
                MirrorHorizontal = MirrorHorizontal,
                MirrorVertical = MirrorVertical,
                BlockType = this.BlockType,
                KeywordId = KeywordId,
                ParentElementId = ParentElementId,
                
                // General Overrides & Masking
                OverriddenProperties = new System.Collections.Generic.List<string>(OverriddenProperties),
                CloneToQuadrants = CloneToQuadrants,
                QuadrantSettings = QuadrantSettings != null ? (QuadrantCloneSettings[])QuadrantSettings.Clone() : null,
                
                HasCustomFillColor = HasCustomFillColor,
                CustomFillColor = CustomFillColor,
                IsNoColorFill = IsNoColorFill,
                
                HasCustomStroke = HasCustomStroke,
                CustomStroke = CustomStroke,
                IsNoColorStroke = IsNoColorStroke,
                ExtraStrokes = new System.Collections.Generic.List<StrokeData>(ExtraStrokes),

                // Z-Depth (NDC compositing depth nudges)
                ZSeparationAboveMm = ZSeparationAboveMm,
                ZSeparationBelowMm = ZSeparationBelowMm,

                // Composed Multi-Slot Aesthetics
                Rendering = (Rendering ?? new ElementRenderingData()).Clone(),
                
                IsReferencePip = IsReferencePip,
                
                // Landing pad groups
                SiteIndex = SiteIndex,
                GroupIndex = GroupIndex,
                SequenceIndex = SequenceIndex,
                FeltConfigJson = FeltConfigJson,
                
                // LandingPad features
                ZLevel = ZLevel,
                ClickThroughWhenEmpty = ClickThroughWhenEmpty,
                MaximumNumberOfCards = MaximumNumberOfCards,
                SpacingMm = SpacingMm,
                VectorBetweenCards = VectorBetweenCards, 
                TableauLayoutValue = TableauLayoutValue,
                FirstCardPosition = FirstCardPosition, 
                CardsEulerRotation = CardsEulerRotation,
                CardSizeSourceDeckElementId = CardSizeSourceDeckElementId,
                DefaultCardDimensionsMm = DefaultCardDimensionsMm,
                AutoSizePad = AutoSizePad,
                EdgeMarginMm = EdgeMarginMm,
                CardScalePercent = CardScalePercent,
                HorizontalAlignment = HorizontalAlignment,
                VerticalAlignment = VerticalAlignment,
                SingleCardMoves = SingleCardMoves,
                PickModeValue = PickModeValue,
                FaceUpValue = FaceUpValue,
                FaceUpControlled = FaceUpControlled,
                HandOrientationValue = HandOrientationValue,
                JitterLevel = JitterLevel,
                Heap = Heap == null ? null : new LandingPadHeapSettings
                {
                    MaxOffsetMm = Heap.MaxOffsetMm,
                    MaxRotationDegrees = Heap.MaxRotationDegrees
                },
                
                Hand = Hand == null ? new LandingPadHandSettings() : new LandingPadHandSettings
                {
                    FanCards = Hand.FanCards,
                    FanAnglePerCard = Hand.FanAnglePerCard,
                    FanCenterAngle = Hand.FanCenterAngle,
                    FanPivotOffset = Hand.FanPivotOffset,
                    AxisInsetMm = Hand.AxisInsetMm,
                    FanSpacingMm = Hand.FanSpacingMm,
                    IsPlayerHand = Hand.IsPlayerHand,
                    FanSpreadOffsetMm = Hand.FanSpreadOffsetMm,
                    AllowOverlap = Hand.AllowOverlap,
                    IsMovableControlled = Hand.IsMovableControlled,
                    IsMovableValue = Hand.IsMovableValue
                },


                Label = Label,
                HasCustomName = HasCustomName,
                FillColor = FillColor,
                BorderColor = BorderColor,
                BorderWidth = BorderWidth,

                // Plugins
                EnabledPlugins = EnabledPlugins.Select(p => new PluginReference(p.PluginName)).ToList(),
                PluginConfigs = new List<PluginConfigEntry>(PluginConfigs ?? new List<PluginConfigEntry>()),
            };
            // Derived fields are copied as they are rather than recomputed, so the clone matches
            // the source until RegenerateDerivedFields runs on it.
            return newElement;
        }
    }
}

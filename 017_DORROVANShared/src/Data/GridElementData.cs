/*
 * Holds the serializable settings of a grid element that lays out cards in rows and columns: size
 * and card defaults, visible and active sub-ranges, cell overrides, line, axis-label, board and
 * stack styling, and rect or hex layout. The Resolved properties turn zero or negative Visible and
 * Active counts into fallbacks, each level falling back to the one above it. TrySetProperty
 * assigns one named setting from a JSON string and hands any other name to the base class. The
 * plugin overrides expose the per-cell plugin list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Composer element that lays out child cards in a grid of rows and columns.
    /// </summary>
    [Serializable]
    public class GridElementData : CardElementData
    {
        public bool AutoFitBoardCanvas;

        /// <summary>
        /// The default grid is 2 by 2; these counts are the base of the visible and active
        /// fallbacks below.
        /// </summary>
        public int Rows = 2;

        public int Columns = 2;

        public List<PluginReference> CellEnabledPlugins = new List<PluginReference>();

        /// <summary>
        /// Empty string by default; TrySetProperty also turns a JSON null into empty.
        /// </summary>
        public string CardSizeSourceDeckElementId = "";

        /// <summary>
        /// Default card size in millimetres, 63 by 88.
        /// </summary>
        public float DefaultCardWidthMm = 63f;
        public float DefaultCardHeightMm = 88f;

        public bool PreInstantiateAll = true;

        /// <summary>
        /// Zero or negative means not set; VisibleRowsResolved then uses Rows, and VisibleCols
        /// works the same way with Columns.
        /// </summary>
        public int VisibleRows = 0;

        public int VisibleCols = 0;

        /// <summary>
        /// Zero or negative means not set; ActiveRowsResolved then uses the resolved visible rows,
        /// and ActiveCols works the same way.
        /// </summary>
        public int ActiveRows = 0;

        public int ActiveCols = 0;

        /// <summary>
        /// The fallback chain runs Active, then Visible, then Rows or Columns, with no clamping
        /// between levels. For example, Rows 5 with VisibleRows 0 and ActiveRows 0 resolves to 5
        /// visible and 5 active. VisibleRows 3 with ActiveRows -1 resolves to 3 active. ActiveRows
        /// 7 stays 7 even with 5 rows.
        /// </summary>
        public int VisibleRowsResolved => VisibleRows <= 0 ? Rows : VisibleRows;
        public int VisibleColsResolved => VisibleCols <= 0 ? Columns : VisibleCols;
        public int ActiveRowsResolved => ActiveRows <= 0 ? VisibleRowsResolved : ActiveRows;
        public int ActiveColsResolved => ActiveCols <= 0 ? VisibleColsResolved : ActiveCols;

        /// <summary>
        /// The default mask color is black at 0.38 alpha.
        /// </summary>
        public BlockColor ActiveMaskColor = BlockColor.FromColor(new DORROVANColor(0f, 0f, 0f, 0.38f));

        public GridLineMode LineMode = GridLineMode.Side;

        public CardJitterLevel CellJitterLevel;

        /// <summary>
        /// TrySetProperty replaces a JSON null with an empty list, so this stays non-null through
        /// that path.
        /// </summary>
        public List<global::lanrovel.plugins.models.CellOverride> Overrides
            = new List<global::lanrovel.plugins.models.CellOverride>();

        public BlockColor GridLineColor = BlockColor.FromColor(new DORROVANColor(0.45f, 0.6f, 0.45f, 1f));

        /// <summary>
        /// Width in mm of the grid lines.
        /// </summary>
        public float GridLineWidthMm = 1f;

        public bool GridLineDots = false;

        /// <summary>
        /// Axis label strip position.
        /// </summary>
        public int AxisLabelMode = 3;

        public bool AxisLabelsInside;

        public string ColAxisLabelReferenceBlockId = string.Empty;

        public string RowAxisLabelReferenceBlockId = string.Empty;

        public List<string> CellReferenceBlockIds = new List<string>();

        /// <summary>
        /// The default stack depth is 1; the two offsets below default to zero millimetres.
        /// </summary>
        public int StackDepth = 1;

        public float StackOffsetXMm = 0f;
        public float StackOffsetYMm = 0f;

        public GridSpacingPreset MarginPreset;
        public GridSpacingPreset PaddingPreset;

        /// <summary>
        /// Rect by default; the named constructor switches it to Hex when given BlockType.HexGrid.
        /// </summary>
        public GridLayoutKind LayoutKind = GridLayoutKind.Rect;

        public bool HexOddRowsShorter = false;
        public HexAxisOrientation HexAxis = HexAxisOrientation.Vertical;
        public int SiteIndex;

        /// <summary>
        /// These enums give their members explicit values, so the numbers behind existing members
        /// stay fixed if members are reordered or added.
        /// </summary>
        public enum GridLineMode { Side = 0, Center = 1 }
        public enum GridSpacingPreset { Small = 0, Medium = 1, Large = 2, None = 3 }
        public enum CellDistributionMode { Checkerboard = 0, PerColumn = 1, PerLine = 2 }
        public enum GridLayoutKind : int { Rect = 0, Hex = 1 }
        public enum HexAxisOrientation : int { Vertical = 0, Horizontal = 1 }

        public CellDistributionMode CellDistribution = CellDistributionMode.Checkerboard;

        public int AxisLabelScheme;

        public float AxisLabelMinCellMm = 0f;

        public string AxisLabelFontFamily = string.Empty;

        /// <summary>
        /// Axis-label glyph height in mm.
        /// </summary>
        public float AxisLabelSizeMm;

        /// <summary>Axis-label color.</summary>
        public BlockColor AxisLabelColor = BlockColor.FromColor(new DORROVANColor(0.84f, 0.85f, 0.88f, 1f));

        /// <summary>
        /// Axis-label background. Default #FFFFFF.
        /// </summary>
        public string AxisLabelBackgroundColor = "#FFFFFF";

        /// <summary>
        /// Empty by default; like BoardStyle, a JSON null read through TrySetProperty becomes empty
        /// again.
        /// </summary>
        public string BoardFrameColor = string.Empty;

        public bool AxisLabelBold = true;

        public string BoardStyle = string.Empty;

        public BlockColor BoardSurfaceColor = BlockColor.FromColor(new DORROVANColor(0.23f, 0.17f, 0.11f, 1f));

        public bool GridLinesVisible = true;

        public float CellCornerRadiusPct = 0f;

        /// <summary>
        /// Reports plugin support; GetEnabledPlugins and SetEnabledPlugins below work on
        /// CellEnabledPlugins.
        /// </summary>
        public override bool SupportsPlugins => true;

        public GridElementData()
        {
            // Parameterless construction keeps the Rect layout default and marks the block as a
            // plain grid.
            BlockType = DORROVAN.Shared.Data.BlockType.Grid;
        }

        public GridElementData(string name, BlockType blockType = DORROVAN.Shared.Data.BlockType.Grid, float width = 200f, float height = 200f)
            : base(name, width, height)
        {
            // The given block type replaces the default, and a HexGrid type also selects the hex
            // layout, so type and layout agree from construction.
            BlockType = blockType;
            if (blockType == DORROVAN.Shared.Data.BlockType.HexGrid)
                LayoutKind = GridLayoutKind.Hex;
        }

        /// <summary>
        /// Returns the element's own list, so changes made through the result change this element.
        /// </summary>
        public override List<PluginReference> GetEnabledPlugins() => CellEnabledPlugins;

        public override void SetEnabledPlugins(List<PluginReference> plugins)
        {
            // A null argument is replaced by an empty list, so the field is non-null after this
            // call.
            CellEnabledPlugins = plugins ?? new List<PluginReference>();
        }

        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            // Local helper that deserializes the incoming JSON text with the caller's settings
            // into the type each case needs.
            T Read<T>() => JsonConvert.DeserializeObject<T>(valueJson, jsonSettings);

            // Names match exactly, case included. Each handled name returns true after one
            // assignment, with values stored as given; non-positive Visible or Active counts are
            // left for the Resolved properties to handle.
            switch (propertyName)
            {
                case "Rows": Rows = Read<int>(); return true;
                case "Columns": Columns = Read<int>(); return true;
                case "AutoFitBoardCanvas": AutoFitBoardCanvas = Read<bool>(); return true;
                case "MarginPreset": MarginPreset = Read<GridSpacingPreset>(); return true;
                case "PaddingPreset": PaddingPreset = Read<GridSpacingPreset>(); return true;
                case "LayoutKind": LayoutKind = Read<GridLayoutKind>(); return true;
                case "HexOddRowsShorter": HexOddRowsShorter = Read<bool>(); return true;
                case "HexAxis": HexAxis = Read<HexAxisOrientation>(); return true;
                case "SiteIndex": SiteIndex = Read<int>(); return true;
                // String and list settings fall back to their field defaults when the JSON is
                // null, so later reads see no null.
                case "CardSizeSourceDeckElementId": CardSizeSourceDeckElementId = Read<string>() ?? ""; return true;
                case "DefaultCardWidthMm": DefaultCardWidthMm = Read<float>(); return true;
                case "DefaultCardHeightMm": DefaultCardHeightMm = Read<float>(); return true;
                case "PreInstantiateAll": PreInstantiateAll = Read<bool>(); return true;
                case "Overrides":
                    Overrides = Read<List<global::lanrovel.plugins.models.CellOverride>>()
                        ?? new List<global::lanrovel.plugins.models.CellOverride>();
                    return true;
                case "VisibleRows": VisibleRows = Read<int>(); return true;
                case "VisibleCols": VisibleCols = Read<int>(); return true;
                case "ActiveRows": ActiveRows = Read<int>(); return true;
                case "ActiveCols": ActiveCols = Read<int>(); return true;
                case "ActiveMaskColor": ActiveMaskColor = Read<BlockColor>(); return true;
                case "GridLineColor": GridLineColor = Read<BlockColor>(); return true;
                case "GridLineWidthMm": GridLineWidthMm = Read<float>(); return true;
                case "LineMode": LineMode = Read<GridLineMode>(); return true;
                case "CellJitterLevel": CellJitterLevel = Read<CardJitterLevel>(); return true;
                case "AxisLabelMode": AxisLabelMode = Read<int>(); return true;
                case "ColAxisLabelReferenceBlockId": ColAxisLabelReferenceBlockId = Read<string>() ?? string.Empty; return true;
                case "RowAxisLabelReferenceBlockId": RowAxisLabelReferenceBlockId = Read<string>() ?? string.Empty; return true;
                case "AxisLabelsInside": AxisLabelsInside = Read<bool>(); return true;
                case "CellReferenceBlockIds": CellReferenceBlockIds = Read<List<string>>() ?? new List<string>(); return true;
                case "CellDistribution": CellDistribution = Read<CellDistributionMode>(); return true;
                case "AxisLabelScheme": AxisLabelScheme = Read<int>(); return true;
                case "AxisLabelMinCellMm": AxisLabelMinCellMm = Read<float>(); return true;
                case "AxisLabelFontFamily": AxisLabelFontFamily = Read<string>() ?? string.Empty; return true;
                case "AxisLabelSizeMm": AxisLabelSizeMm = Read<float>(); return true;
                case "AxisLabelColor": AxisLabelColor = Read<BlockColor>(); return true;
                case "AxisLabelBackgroundColor": AxisLabelBackgroundColor = Read<string>() ?? "#FFFFFF"; return true;
                case "BoardFrameColor": BoardFrameColor = Read<string>() ?? string.Empty; return true;
                case "AxisLabelBold": AxisLabelBold = Read<bool>(); return true;
                case "BoardStyle": BoardStyle = Read<string>() ?? string.Empty; return true;
                case "BoardSurfaceColor": BoardSurfaceColor = Read<BlockColor>(); return true;
                case "GridLinesVisible": GridLinesVisible = Read<bool>(); return true;
                case "GridLineDots": GridLineDots = Read<bool>(); return true;
                case "CellCornerRadiusPct": CellCornerRadiusPct = Read<float>(); return true;
                case "StackDepth": StackDepth = Read<int>(); return true;
                case "StackOffsetXMm": StackOffsetXMm = Read<float>(); return true;
                case "StackOffsetYMm": StackOffsetYMm = Read<float>(); return true;
                default:
                    // Any name not listed here goes to the base class, which decides whether it is
                    // handled.
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }
    }
}

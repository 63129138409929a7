using Newtonsoft.Json;

namespace DORROVAN.Shared.Models
{
    /// <summary>
    /// A baked card atlas of one generation group: the image's asset path and grid, and which
    /// render hash sits in which cell. Cards whose hash has a cell of their own can be sliced from
    /// the atlas instead of being rendered again.
    /// </summary>
    public class AtlasInfo
    {
        public string AssetPath = "";
        /// <summary>Hash of the atlas image bytes as uploaded.</summary>
        public string ContentHash = "";
        public int Width;
        public int Height;
        public int Columns;
        public int Rows;
        public int CellWidth;
        public int CellHeight;
        /// <summary>Set when the cards changed after the atlas was baked; freshness checks then pass over it.</summary>
        public bool IsOutdated;
        /// <summary>Render hash to its cell.</summary>
        public Dictionary<string, AtlasCell> HashToCell = new Dictionary<string, AtlasCell>();

        // The downscaled copy used for thumbnails.
        public string SmallAssetPath;
        public int SmallWidth;
        public int SmallHeight;
        public int SmallCellHeight;
        public int SmallGridCols;
        public int SmallGridRows;

        /// <summary>
        /// True when another hash points at the same cell as <paramref name="renderHash"/>: that
        /// cell shows one of them only, so neither can be sliced from it.
        /// </summary>
        public bool IsCellShared(string renderHash)
        {
            if (HashToCell == null || string.IsNullOrEmpty(renderHash)
                || !HashToCell.TryGetValue(renderHash, out var cell) || cell == null)
                return false;
            foreach (var kv in HashToCell)
            {
                if (kv.Key == renderHash || kv.Value == null) continue;
                if (kv.Value.Col == cell.Col && kv.Value.Row == cell.Row) return true;
            }
            return false;
        }

        /// <summary>The card with this render hash has its own cell inside the grid.</summary>
        public bool CanSliceCard(string renderHash)
        {
            if (string.IsNullOrEmpty(renderHash) || HashToCell == null) return false;
            if (!HashToCell.TryGetValue(renderHash, out var cell) || cell == null) return false;
            if (Columns <= 0 || cell.Col < 0 || cell.Row < 0 || cell.Col >= Columns) return false;
            if (Rows > 0 && cell.Row >= Rows) return false;
            return !IsCellShared(renderHash);
        }

        /// <summary>
        /// The cells hold at least <paramref name="dpi"/> for a card of the given size in mm.
        /// </summary>
        public bool CellsMeetDpi(float dpi, float cardWidthMm, float cardHeightMm)
        {
            if (CellWidth <= 0 || CellHeight <= 0) return false;
            // One pixel of slack for the rounding done when the atlas was baked.
            float neededW = cardWidthMm / 25.4f * dpi;
            float neededH = cardHeightMm / 25.4f * dpi;
            return CellWidth + 1 >= neededW && CellHeight + 1 >= neededH;
        }

        /// <summary>RIFF container whose form type is WEBP.</summary>
        public static bool LooksLikeWebP(byte[] data) =>
            data != null && data.Length >= 12
            && data[0] == (byte)'R' && data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'F'
            && data[8] == (byte)'W' && data[9] == (byte)'E' && data[10] == (byte)'B' && data[11] == (byte)'P';

        /// <summary>
        /// Pixel size from a WebP header: the first chunk is VP8X (extended), VP8 (lossy) or VP8L
        /// (lossless).
        /// </summary>
        public static bool TryReadWebPHeader(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (!LooksLikeWebP(data) || data.Length < 30) return false;
            string chunk = System.Text.Encoding.ASCII.GetString(data, 12, 4);
            switch (chunk)
            {
                case "VP8X":
                    // 24-bit little-endian canvas size minus one, at offsets 24 and 27.
                    width = 1 + (data[24] | data[25] << 8 | data[26] << 16);
                    height = 1 + (data[27] | data[28] << 8 | data[29] << 16);
                    break;
                case "VP8 ":
                    // Key frame start code 9D 01 2A, then 14-bit width and height.
                    if (data[23] != 0x9D || data[24] != 0x01 || data[25] != 0x2A) return false;
                    width = (data[26] | data[27] << 8) & 0x3FFF;
                    height = (data[28] | data[29] << 8) & 0x3FFF;
                    break;
                case "VP8L":
                    // Signature 0x2F, then 14-bit width-1 and height-1 packed in four bytes.
                    if (data[20] != 0x2F) return false;
                    int bits = data[21] | data[22] << 8 | data[23] << 16 | data[24] << 24;
                    width = 1 + (bits & 0x3FFF);
                    height = 1 + ((bits >> 14) & 0x3FFF);
                    break;
                default:
                    return false;
            }
            return width > 0 && height > 0;
        }
    }
}

using System;
using System.Globalization;
using System.Text;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Pure functions for header-peek image inspection. Given the first
    /// ~64 KB of an image file, extract format-specific metadata
    /// without decoding pixels:
    /// <list type="bullet">
    ///   <item><description>Dimensions for PNG (IHDR), JPEG (SOF0–SOF3), WebP (VP8 / VP8L / VP8X), SVG (width / height / viewBox).</description></item>
    ///   <item><description>Print DPI for PNG (pHYs), JPEG (JFIF APP0).</description></item>
    /// </list>
    /// <para>
    /// Lives in the shared models library so every consumer shares one
    /// implementation.
    /// </para>
    /// </summary>
    public static class ImageHeaderParser
    {
        /// <summary>
        /// Conventional print resolution used as the fallback whenever no
        /// intrinsic DPI can be read from an image's header.
        /// </summary>
        public const float DefaultDpi = 300f;

        /// <summary>
        /// Returns the DPI this <paramref name="data"/> intrinsically
        /// reports via its header metadata (see <see cref="TryGetDpi"/>),
        /// or <see cref="DefaultDpi"/> when it declares no resolution.
        /// </summary>
        public static float GetDpiOrDefault(byte[] data)
            => TryGetDpi(data, out var dpi) ? dpi : DefaultDpi;

        /// <summary>
        /// Format-sniffing header peek. Inspects the magic bytes and
        /// dispatches to the appropriate per-format parser.
        /// </summary>
        public static bool TryGetDimensions(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (data == null || data.Length < 4) return false;

            // WebP (RIFF....WEBP) — delegated to AtlasInfo's header reader.
            if (AtlasInfo.LooksLikeWebP(data))
                return AtlasInfo.TryReadWebPHeader(data, out width, out height);

            // PNG: 8-byte signature + IHDR chunk carrying 32-bit BE width + height.
            // Offsets: 0..7 signature, 8..11 chunk length,
            // 12..15 chunk type "IHDR", 16..19 width, 20..23 height.
            if (data.Length >= 24
                && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                // The PNG check only tests the first four signature bytes and never confirms the
                // chunk type is IHDR, so a truncated or reordered file can yield garbage; a top
                // bit set in byte 16 or 20 makes the int negative and fails the positive test.
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return width > 0 && height > 0;
            }

            // JPEG: SOI (FF D8 FF) + a sequence of markers until SOF0–SOF3.
            if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                // SOF0 to SOF3 are the baseline, extended, progressive and lossless frame headers;
                // other C-range markers such as DHT (C4) are not matched.
                int sofOffset = FindJpegSegment(data, m => m >= 0xC0 && m <= 0xC3);
                if (sofOffset >= 0)
                {
                    // SOF segment layout: marker(2), length(2),
                    // precision(1), height (2 BE), width (2 BE).
                    if (sofOffset + 9 > data.Length) return false;
                    // JPEG stores height before width in the SOF segment, so height is read first
                    // from offsets 5 and 6.
                    height = (data[sofOffset + 5] << 8) | data[sofOffset + 6];
                    width = (data[sofOffset + 7] << 8) | data[sofOffset + 8];
                    return width > 0 && height > 0;
                }
            }

            // SVG: text file starting with `<`. Allow a UTF-8 BOM in
            // front (some authoring tools emit one) and parse `width` +
            // `height` attributes off the `<svg>` start tag; fall back to
            // the viewBox dimensions when width/height are missing.
            int svgStart = 0;
            // The BOM is skipped only for the leading-byte check; TryGetSvgDimensions decodes from
            // offset 0, and the BOM just becomes a leading character before the tag search.
            if (data.Length > 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) svgStart = 3;
            if (svgStart < data.Length && data[svgStart] == (byte)'<')
            {
                // A file that starts with '<' but is not SVG falls through to false, because the
                // inner parser needs an "<svg" tag.
                if (TryGetSvgDimensions(data, out width, out height)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the nominal print DPI recorded in the image's own
        /// header metadata, or false when the format doesn't record a
        /// resolution (most PNGs and many JPEGs carry no pHYs / JFIF
        /// density — callers should fall back to a default in that case).
        /// <para>
        /// PNG: the pHYs chunk — unit byte 1 = metres (pixels per metre
        /// × 0.0254); any other unit counts as unspecified. The scan
        /// stops at the first IDAT or IEND chunk.
        /// JPEG: the JFIF APP0 segment — density unit 1 = pixels per
        /// inch, 2 = pixels per centimetre.
        /// Anything not recognised: false.
        /// </para>
        /// </summary>
        public static bool TryGetDpi(byte[] data, out float dpi)
        {
            dpi = 0f;
            if (data == null || data.Length < 4) return false;

            // PNG: walk chunks until pHYs; image data (IDAT) or the end
            // marker (IEND) means no density chunk precedes the pixels.
            if (data.Length >= 24
                && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                // Chunk walking starts right after the 8-byte signature, so IHDR is the first
                // chunk visited.
                int pos = 8;
                while (pos + 8 <= data.Length)
                {
                    // The length is read as long so a 32-bit length with the top bit set stays
                    // positive and the next-offset sum cannot overflow int.
                    long chunkLen = ((long)data[pos] << 24) | ((long)data[pos+1] << 16)
                                  | ((long)data[pos+2] << 8) | data[pos+3];
                    bool isPhys = data[pos+4] == 'p' && data[pos+5] == 'H'
                               && data[pos+6] == 'Y' && data[pos+7] == 's';
                    bool isData = data[pos+4] == 'I' && data[pos+5] == 'D'
                               && data[pos+6] == 'A' && data[pos+7] == 'T';
                    bool isEnd = data[pos+4] == 'I' && data[pos+5] == 'E'
                               && data[pos+6] == 'N' && data[pos+7] == 'D';
                    if (isPhys)
                    {
                        // pHYs holds X ppu (4), Y ppu (4) and a unit byte (1), so 9 data bytes sit
                        // at pos+8..pos+16; the unit byte is at pos+16.
                        if (chunkLen < 9 || pos + 8 + 9 > data.Length) return false;
                        long ppuX = ((long)data[pos+8] << 24) | ((long)data[pos+9] << 16)
                                  | ((long)data[pos+10] << 8) | data[pos+11];
                        byte unit = data[pos+16];
                        if (unit != 1 || ppuX <= 0) return false;
                        // Pixels per metre to per inch: for example 11811 ppm × 0.0254 ≈ 300 DPI.
                        float physPpi = ppuX * 0.0254f;
                        return IsPlausibleDpi(physPpi, out dpi);
                    }
                    else if (isData || isEnd)
                    {
                        return false;
                    }
                    // Chunk framing: length(4) + type(4) + data(chunkLen) + crc(4)
                    long next = pos + 8 + chunkLen + 4;
                    // Requiring room for the next chunk's 8-byte header keeps the indexing in the
                    // next iteration in bounds and makes the int cast safe within the array
                    // length.
                    if (next + 8 > data.Length) return false;
                    pos = (int)next;
                }
                return false;
            }

            // JPEG: APP0 JFIF segment near the front, after any fill bytes.
            if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                int app0 = FindJpegSegment(data, m => m == 0xE0);
                // Need: marker (2) + length (2) + "JFIF\0" (5) + version (2) + units (1) + Xd (2) + Yd (2) = 16.
                if (app0 < 0 || app0 + 16 > data.Length) return false;
                if (data[app0 + 4] != (byte)'J'
                    || data[app0 + 5] != (byte)'F'
                    || data[app0 + 6] != (byte)'I'
                    || data[app0 + 7] != (byte)'F'
                    || data[app0 + 8] != 0x00) return false;
                // JFIF stores density units as ONE byte (at app0+11),
                // with the X density in the following two bytes.
                byte units = data[app0 + 11];
                // Only the X density is used; Y density is ignored.
                int density = (data[app0 + 12] << 8) | data[app0 + 13];
                if (units == 1) return IsPlausibleDpi(density, out dpi);
                // Pixels per centimetre to per inch: for example 118 × 2.54 ≈ 299.7 DPI.
                if (units == 2) return IsPlausibleDpi(density * 2.54f, out dpi);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Walks a JPEG's segment stream and returns the file offset
        /// of the first segment whose marker byte matches the given
        /// predicate, or -1. Skips fill bytes (extra runs of 0xFF
        /// before the marker) and the standalone markers RST
        /// (FF D0–D7), SOI (FF D8) and TEM (FF 01), which have no
        /// length field. Stops at SOS (FF DA) or EOI (FF D9) since
        /// what follows SOS is the entropy-coded scan, not
        /// length-prefixed headers.
        /// </summary>
        private static int FindJpegSegment(byte[] data, Func<byte, bool> isTarget)
        {
            // Starts after the 2-byte SOI, so the walk begins at the first marker after FF D8.
            int pos = 2;
            while (pos + 1 < data.Length)
            {
                // A non-FF byte where a marker is expected means the stream is out of sync, so the
                // search ends rather than guessing.
                if (data[pos] != 0xFF) break;
                // Extra 0xFF fill bytes are skipped; pos ends on the last FF, so data[pos+1] is
                // the marker code.
                while (pos + 1 < data.Length && data[pos + 1] == 0xFF)
                    pos++;
                if (pos + 1 >= data.Length) break;
                byte m = data[pos + 1];
                if (isTarget(m)) return pos;
                if (m == 0xDA || m == 0xD9) break;
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD8))
                {
                    pos += 2;
                    continue;
                }
                if (pos + 3 >= data.Length) break;
                int len = (data[pos + 2] << 8) | data[pos + 3];
                // The length field counts itself, so anything under 2 is malformed and would loop
                // or move backwards.
                if (len < 2) break;
                // The next marker sits at marker(2) + len; the length excludes the marker bytes.
                // For example, pos 2 with len 16 gives 20.
                long next = pos + 2L + len;
                if (next + 1 >= data.Length) break;
                pos = (int)next;
            }
            return -1;
        }

        /// <summary>
        /// Shared range check for both PNG and JPEG densities; on rejection dpi is reset to 0.
        /// </summary>
        private static bool IsPlausibleDpi(float candidate, out float dpi)
        {
            // Reject obvious lies — 0 or absurd outliers. 10-10000 DPI
            // covers every real print medium; anything outside this
            // range is almost certainly a writer bug or a value that
            // was never meant as print density.
            if (candidate < 10f || candidate > 10000f) { dpi = 0f; return false; }
            dpi = candidate;
            return true;
        }

        /// <summary>
        /// Pulls the intrinsic pixel dimensions off an SVG `&lt;svg&gt;`
        /// element by scanning the first 4 KB as text. Prefers explicit
        /// `width` / `height` attributes when present and numeric; falls
        /// back to the `viewBox` width and height when width + height are
        /// absent, percentages, or the 512×512 pair. Returns false on
        /// malformed or non-numeric markup rather than throwing.
        /// <para>
        /// Units are stripped — a `width="5in"` is treated as 5, which is
        /// what a pixel-dimension caller wants; unit-aware rendering is a
        /// separate concern.
        /// </para>
        /// </summary>
        private static bool TryGetSvgDimensions(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;

            // Scan at most the first 4 KB — `<svg ... >` is always near
            // the start of a valid SVG (after the XML prolog and optional
            // doctype).
            int scanLen = Math.Min(data.Length, 4096);
            // Decoding a fixed byte window can split a multibyte character at the end; that only
            // affects text past the tag of interest.
            string prefix = Encoding.UTF8.GetString(data, 0, scanLen);

            // Anchor on the `<svg` open tag. Case-insensitive to tolerate
            // `<SVG>` variants from some emitters.
            int svgTagStart = prefix.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            if (svgTagStart < 0) return false;

            // End-of-tag `>` within the prefix. If the tag straddles the
            // scan window the rest of the prefix is used as the tag.
            int svgTagEnd = prefix.IndexOf('>', svgTagStart + 4);
            // With no closing '>', the tag runs to the end of the window, so attributes cut off at
            // 4 KB are simply not found.
            if (svgTagEnd < 0) svgTagEnd = prefix.Length;
            string svgTag = prefix.Substring(svgTagStart, svgTagEnd - svgTagStart);

            bool hasW = TryExtractNumericAttribute(svgTag, "width", out double wAttr);
            bool hasH = TryExtractNumericAttribute(svgTag, "height", out double hAttr);
            bool hasVb = TryExtractViewBoxDimensions(svgTag, out double vbW, out double vbH);

            // Rounding, not truncation: for example 99.6 becomes 100.
            int wIntAttr = hasW ? (int)Math.Round(wAttr) : 0;
            int hIntAttr = hasH ? (int)Math.Round(hAttr) : 0;

            // Prefer explicit pixel width/height when both are positive
            // and not the 512×512 pair alongside a viewBox.
            if (wIntAttr > 0 && hIntAttr > 0 && !(wIntAttr == 512 && hIntAttr == 512 && hasVb))
            {
                width = wIntAttr;
                height = hIntAttr;
                return true;
            }

            // A 512×512 pair with a viewBox present: prefer the viewBox
            // dimensions, because many exporters emit 512×512 defaults
            // alongside a real viewBox, and we want the actual aspect
            // ratio rather than a perfect square.
            if ((wIntAttr == 512 && hIntAttr == 512) && hasVb && vbW > 0 && vbH > 0)
            {
                width = (int)Math.Round(vbW);
                height = (int)Math.Round(vbH);
                return true;
            }

            // Fallback: use the viewBox dimensions when width/height are
            // missing or unusable. `viewBox="min-x min-y width height"`.
            // This is the common case for icon exports where width/height
            // are omitted and only viewBox is present.
            if (hasVb && vbW > 0 && vbH > 0)
            {
                width = (int)Math.Round(vbW);
                height = (int)Math.Round(vbH);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a numeric SVG attribute (width / height) and strips any
        /// trailing unit suffix (px / pt / em / in / cm / mm). Percentage
        /// values return false — they're relative, so they have no
        /// absolute pixel size to report. Handles both `attr="..."` and
        /// `attr='...'` quoting.
        /// </summary>
        private static bool TryExtractNumericAttribute(string svgTag, string attrName, out double value)
        {
            value = 0;
            string raw = ExtractAttributeValue(svgTag, attrName);
            if (raw == null) return false;
            raw = raw.Trim();
            // Percentages are rejected before suffix stripping, so "100%" never parses as 100.
            if (raw.Length == 0 || raw.Contains('%')) return false;

            // Strip any unit suffix we know about — a NumberStyles.Float
            // parse of `"123px"` would fail on the px.
            foreach (var suffix in new[] { "px", "pt", "rem", "em", "cm", "mm", "in", "ex", "pc" })
            {
                if (raw.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring(0, raw.Length - suffix.Length).Trim();
                    break;
                }
            }

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value > 0;
            return false;
        }

        /// <summary>
        /// Parses a `viewBox="minX minY width height"` attribute and
        /// returns the width (3rd value) and height (4th). Accepts both
        /// whitespace- and comma-separated lists per SVG 2.
        /// </summary>
        private static bool TryExtractViewBoxDimensions(string svgTag, out double vbWidth, out double vbHeight)
        {
            vbWidth = 0;
            vbHeight = 0;
            string raw = ExtractAttributeValue(svgTag, "viewBox");
            if (raw == null) return false;

            // Width and height are the 3rd and 4th entries; min-x and min-y are ignored, so "0 0
            // 24 24" gives 24×24.
            string[] parts = raw.Trim().Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return false;

            return double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out vbWidth)
                && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out vbHeight)
                && vbWidth > 0 && vbHeight > 0;
        }

        /// <summary>
        /// Extracts a quoted attribute value by name. Accepts `name="..."`
        /// or `name='...'`. Returns null when the attribute is absent.
        /// Intentionally doesn't handle escaped quotes inside values —
        /// numeric attribute bodies can't contain a matching quote
        /// in well-formed XML.
        /// </summary>
        private static string ExtractAttributeValue(string svgTag, string attrName)
        {
            // `attrName="..."` form — by far the most common.
            string dq = attrName + "=\"";
            // A plain substring search, so "width" also matches inside "stroke-width=" if that
            // appears first in the tag.
            int i = svgTag.IndexOf(dq, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                int valStart = i + dq.Length;
                int valEnd = svgTag.IndexOf('"', valStart);
                // An empty value (valEnd == valStart) is treated as absent and falls through to
                // the single-quote form.
                if (valEnd > valStart)
                    return svgTag.Substring(valStart, valEnd - valStart);
            }

            string sq = attrName + "='";
            i = svgTag.IndexOf(sq, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                int valStart = i + sq.Length;
                int valEnd = svgTag.IndexOf('\'', valStart);
                if (valEnd > valStart)
                    return svgTag.Substring(valStart, valEnd - valStart);
            }

            return null;
        }
    }
}

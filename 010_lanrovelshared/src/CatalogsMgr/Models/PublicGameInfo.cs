using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// The public info file of a published game: only what a public listing needs.
    ///
    /// A deliberately small, closed file. Only the known keys are read, everything else is ignored, and every
    /// text is cleaned to plain text before it is written and again after it is read, see <see cref="Create"/>.
    /// schema is 1. uid, name, description, designer, min_players, max_players, published_at, in that order.
    /// </summary>
    public sealed class PublicGameInfo
    {
        /// <summary>The id of this file's shape, the only one that reads are accepted.</summary>
        public int Schema => CurrentSchema;

        /// <summary>The shape's id.</summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// The largest the file is allowed to be, a larger file is not read.
        /// </summary>
        public const int MaxFileBytes = 16384;

        /// <summary>How much of the name is kept, everything past is cut.</summary>
        public const int MaxNameLength = 80;

        /// <summary>How much of the designer is kept.</summary>
        public const int MaxDesignerLength = 80;

        /// <summary>How much of the description is kept.</summary>
        public const int MaxDescriptionLength = 500;

        /// <summary>The smallest and biggest player counts that are believable.</summary>
        public const int MinPlayersBound = 1;
        /// <summary>The smallest and biggest player counts that are believable.</summary>
        public const int MaxPlayersBound = 99;

        /// <summary>
        /// The latest moment that is kept, 9999-12-31 23:59:59 UTC, in seconds since 1970. A later or negative
        /// time is stored as zero.
        /// </summary>
        public const long MaxPublishedAt = 253_402_300_799;

        /// <summary>How deep the file is allowed to be, a file that goes deeper than this is not read.</summary>
        public const int MaxDepth = 64;

        /// <summary>
        /// The order here sets which name wins when matched, and it matches the order ToJsonBytes
        /// writes.
        /// </summary>
        private static readonly string[] Keys =
            { "schema", "uid", "name", "description", "designer", "min_players", "max_players", "published_at" };

        /// <summary>The game's id, exactly as it is allowed to look.</summary>
        public string Uid { get; }

        /// <summary>The game's name, clean plain text, up to <see cref="MaxNameLength"/>.</summary>
        public string Name { get; }

        /// <summary>The description, plain text, blank lines kept one at a time, up to <see cref="MaxDescriptionLength"/>.</summary>
        public string Description { get; }

        /// <summary>The designer, a short line, up to <see cref="MaxDesignerLength"/>.</summary>
        public string Designer { get; }

        /// <summary>The fewest players that are allowed, kept inside <see cref="MinPlayersBound"/> and the most.</summary>
        public int MinPlayers { get; }

        /// <summary>The most players that are allowed, kept inside the bounds and never under the fewest.</summary>
        public int MaxPlayers { get; }

        /// <summary>
        /// When the game was published, a plain count of seconds since 1970 UTC. Zero means it does not say.
        /// </summary>
        public long PublishedAt { get; }

        private PublicGameInfo(string uid, string name, string description, string designer,
                               int minPlayers, int maxPlayers, long publishedAt)
        {
            Uid = uid;
            Name = name;
            Description = description;
            Designer = designer;
            MinPlayers = minPlayers;
            MaxPlayers = maxPlayers;
            PublishedAt = publishedAt;
        }

        /// <summary>
        /// Builds the info to be written. It goes through the same cleaning as a file that is read back, so there
        /// is exactly one view of what this is allowed to hold.
        /// </summary>
        public static PublicGameInfo Create(string uid, string name, string description, string designer,
                                             int minPlayers, int maxPlayers, long publishedAt)
        {
            // Checked before cleaning, so an id with any character outside the allowed set is
            // refused and never altered.
            if (!IsMintedUid(uid))
            {
                throw new ArgumentException(
                    "Not a catalog uid (letters, digits, '-', '_', at most 35)", nameof(uid));
            }
            // A null name is treated as empty and so rejected below, a name made only of spaces or
            // invisible characters is rejected the same way.
            string cleanName = CleanLine(name ?? "", MaxNameLength);
            if (cleanName.Length == 0)
            {
                throw new ArgumentException("The name is empty once cleaned up", nameof(name));
            }

            // Out of range counts are pulled in, not refused, for example 0 and 150 become 1 and
            // 99.
            int min = Math.Clamp(minPlayers, MinPlayersBound, MaxPlayersBound);
            // A maximum under the minimum is raised to it, so 6 and 3 become 6 and 6.
            int max = Math.Max(min, Math.Clamp(maxPlayers, MinPlayersBound, MaxPlayersBound));
            return new PublicGameInfo(
                uid, cleanName, CleanText(description ?? "", MaxDescriptionLength),
                CleanLine(designer ?? "", MaxDesignerLength), min, max,
                publishedAt is >= 0 and <= MaxPublishedAt ? publishedAt : 0);
        }

        /// <summary>The game as its public info should read, from a project.</summary>
        public static PublicGameInfo FromProject(GameProject project, DateTimeOffset publishedAt)
        {
            ArgumentNullException.ThrowIfNull(project);
            // The designer field is filled from the project's creator name, and a uid the project
            // holds that does not pass IsMintedUid makes Create throw.
            return Create(project.Uid, project.Name ?? "", project.Description, project.CreatedByUsername,
                          project.MinimumPlayers, project.MaximumPlayers, publishedAt.ToUnixTimeSeconds());
        }

        /// <summary>The JSON this info is written to disk as, the same bytes <see cref="Parse"/> reads back.</summary>
        public byte[] ToJsonBytes()
        {
            // The writer is disposed first, in its own block, so its buffered output is flushed
            // into the stream before ToArray reads it.
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schema", Schema);
                writer.WriteString("uid", Uid);
                writer.WriteString("name", Name);
                writer.WriteString("description", Description);
                writer.WriteString("designer", Designer);
                writer.WriteNumber("min_players", MinPlayers);
                writer.WriteNumber("max_players", MaxPlayers);
                writer.WriteNumber("published_at", PublishedAt);
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Reads one of these files, returns null if it is not something that belongs.
        /// </summary>
        /// <param name="fileBytes">The whole file.</param>
        /// <param name="expectedUid">
        /// The uid of the place this is being read from, a file that does not carry the exact same uid is not read.
        /// Null or empty never matches.
        /// </param>
        public static PublicGameInfo? Parse(ReadOnlySpan<byte> fileBytes, string expectedUid)
        {
            // The size is checked before anything is parsed, and an empty expected uid returns
            // null up front so no file can match it.
            if (fileBytes.Length > MaxFileBytes || string.IsNullOrEmpty(expectedUid))
            {
                return null;
            }

            // A UTF-8 byte order mark is skipped. What follows it still has to be valid UTF-8.
            if (fileBytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            {
                fileBytes = fileBytes[3..];
            }
            // Invalid UTF-8 is turned away here rather than left to the JSON parser.
            if (!Utf8.IsValid(fileBytes))
            {
                return null;
            }

            try
            {
                // The depth limit makes an overly nested file throw a JsonException, which is
                // caught below and read as null.
                using var doc = JsonDocument.Parse(
                    fileBytes.ToArray(),
                    new JsonDocumentOptions { MaxDepth = MaxDepth });
                return Read(doc.RootElement, expectedUid);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                // A value that does not read as the type it was asked for, and the file is not read.
                return null;
            }
            catch (ArgumentException)
            {
                // Any of the caught failures means the file is not read, nothing throws out of
                // Parse.
                return null;
            }
        }

        /// <summary>
        /// The catalog's uid check: 1 to 35 characters, each an ASCII letter or digit, '-' or '_'.
        /// </summary>
        internal static bool IsMintedUid(string? uid)
        {
            // The length comes first, so a null or empty uid is refused without looking at its
            // characters.
            return uid is { Length: >= 1 and <= 35 }
                && uid.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
        }

        private static PublicGameInfo? Read(JsonElement root, string expectedUid)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Only the known keys are kept, anything else is ignored. A repeated key keeps its last value.
            var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                var known = KnownKey(property);
                if (known is not null)
                {
                    // Later duplicates overwrite earlier ones, so with two "name" keys the second
                    // is used.
                    fields[known] = property.Value;
                }
            }

            // The schema must be exactly 1 and the uid must be a JSON string, a numeric uid is
            // refused.
            if (Integer(fields, "schema") != CurrentSchema || String(fields, "uid") is not { } uid)
            {
                return null;
            }

            // Compared byte for byte, case matters, so "Abc" does not match "abc".
            if (!string.Equals(uid, expectedUid, StringComparison.Ordinal))
            {
                return null;
            }
            if (String(fields, "name") is not { } rawName)
            {
                return null;
            }
            // The name is cleaned again on read, so a hand edited file cannot bring in text the
            // writer would have removed.
            var name = CleanLine(rawName, MaxNameLength);
            if (name.Length == 0)
            {
                return null;
            }
            var description = CleanText(String(fields, "description") ?? "", MaxDescriptionLength);
            // A missing or badly typed designer is a blank subtitle, not a bad file.
            var designer = CleanLine(String(fields, "designer") ?? "", MaxDesignerLength);

            // A missing or non whole count reads as 1 and is then clamped, so 0 becomes 1 and 500
            // becomes 99.
            var minPlayers = (int)Math.Clamp(Integer(fields, "min_players") ?? 1, MinPlayersBound, MaxPlayersBound);
            int maxPlayers = (int)Math.Clamp(Integer(fields, "max_players") ?? 1, MinPlayersBound, MaxPlayersBound);
            // Keeps the same rule as Create, a maximum under the minimum is raised to it.
            maxPlayers = Math.Max(minPlayers, maxPlayers);
            // A missing time, or one outside 0 to MaxPublishedAt, reads as zero.
            var publishedAt = Integer(fields, "published_at") is { } at
                              && at >= 0
                              && at <= MaxPublishedAt
                ? (long)at
                : 0;

            return new PublicGameInfo(uid, name, description, designer, minPlayers, maxPlayers, publishedAt);
        }

        private static string? KnownKey(JsonProperty property)
        {
            try
            {
                // NameEquals compares the raw UTF-8 name, so only an exact, case sensitive key
                // matches.
                return Keys.FirstOrDefault(property.NameEquals);
            }
            catch (InvalidOperationException)
            {
                // A name that cannot be compared is treated as unknown.
                return null;
            }
        }

        private static string? String(Dictionary<string, JsonElement> fields, string key)
        {
            // A value of any other kind, such as a number or null, reads as missing.
            return fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static double? Integer(Dictionary<string, JsonElement> fields, string key)
        {
            // Only a finite whole number is accepted, anything else reads as missing. Negative zero reads as zero.
            if (!fields.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            // Read as a double so a value like 3.0 or 1e2 still counts as whole, while 2.5, or a
            // number outside the double range, reads as missing.
            if (!value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Floor(number) != number)
            {
                return null;
            }
            // -0 becomes 0 here so it passes the "at >= 0" check and is stored as plain zero.
            return number == 0 ? 0 : number;
        }

        /// <summary>
        /// True for a code point that is not shown or not wanted in a listing: control characters, invisible fillers,
        /// format and direction characters, variation selectors, byte order marks and noncharacters.
        /// </summary>
        internal static bool IsDropped(int cp)
        {
            // Checked per UTF-16 unit or per whole surrogate pair, so the ranges above 0xFFFF
            // apply only to pairs joined in Strip.
            return cp is
                < 0x20                      // control chars
                or (>= 0x7F and <= 0x9F)
                or 0x00AD or 0x034F or 0x061C or 0x115F or 0x1160 or 0x3164 or 0xFFA0
                or (>= 0x17B4 and <= 0x17B5)   // Khmer inherent vowels
                or (>= 0x180B and <= 0x180F)   // Mongolian free variation selectors and vowel separator
                or (>= 0x200B and <= 0x200F)   // zero width chars and direction marks
                or (>= 0x202A and <= 0x202E)   // embeddings and overrides
                or (>= 0x2060 and <= 0x206F)   // word joiner, invisible operators and isolates
                or 0x2800                      // braille blank
                or (>= 0xFDD0 and <= 0xFDEF)   // noncharacters
                or (>= 0xFE00 and <= 0xFE0F)   // variation selectors
                or 0xFEFF                      // byte order mark and zero width no break
                or (>= 0xFFF9 and <= 0xFFFB)   // interlinear annotation chars
                or (>= 0xFFFE and <= 0xFFFF)   // noncharacters
                or (>= 0x1D173 and <= 0x1D17A) // musical formatting chars
                or (>= 0xE0000 and <= 0xE007F) // tags
                or (>= 0xE0100 and <= 0xE01EF); // variation selectors supplement
        }

        /// <summary>True for a space of any sort, so "nothing in the name but space" is seen as nothing.</summary>
        internal static bool IsSpace(char c)
        {
            // Line breaks are not listed, so Strip and the callers turn them into spaces or keep
            // them themselves.
            return c is ' ' or '\t' or '\v' or '\f'
                || c == 0xA0 || c == 0x1680
                || (c >= 0x2000 && c <= 0x200A)
                || c is (char)0x2028 or (char)0x2029 or (char)0x202F or (char)0x205F || c == 0x3000;
        }

        /// <summary>
        /// A single line of text: every line break and space turned into a plain space, invisible characters removed,
        /// normalized, runs of spaces collapsed, ends trimmed, then shortened.
        /// </summary>
        internal static string CleanLine(string s, int cap)
        {
            // Line breaks become spaces first, so a name spread over lines comes out as one line,
            // and "\r\n" is replaced as a pair to give one space, not two.
            return Cap(
                CollapseSpaces(
                    Strip(s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ')).Normalize(NormalizationForm.FormC)),
                cap);
        }

        /// <summary>
        /// Multi-line text: invisible characters removed, each line cleaned, any run of blank lines kept as a single
        /// paragraph break, then shortened.
        /// </summary>
        internal static string CleanText(string s, int cap)
        {
            // Every line ending form becomes "\n" before splitting, so "a\r\n\r\nb" gives two
            // lines with one blank line between.
            var text = Strip(s.Replace("\r\n", "\n").Replace('\r', '\n'), keepNewLines: true)
                .Normalize(NormalizationForm.FormC);
            var sb = new StringBuilder();
            bool wantParagraph = false;
            foreach (var raw in text.Split('\n'))
            {
                var line = CollapseSpaces(raw);
                if (line.Length == 0)
                {
                    // A blank line only asks for a paragraph break once there is text, so leading
                    // blank lines are dropped, and trailing ones add nothing.
                    wantParagraph = sb.Length > 0;
                    continue;
                }
                if (sb.Length > 0)
                {
                    // Any number of blank lines in a row gives just one empty line, for example
                    // "a\n\n\n\nb" becomes "a\n\nb".
                    sb.Append(wantParagraph ? "\n\n" : "\n");
                }
                sb.Append(line);
                wantParagraph = false;
            }
            return Cap(sb.ToString(), cap);
        }

        /// <summary>Removes what is not really there, and turns any space or line break into a plain space unless line breaks are kept.</summary>
        private static string Strip(string s, bool keepNewLines = false)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // A surrogate pair is checked as one code point and kept or dropped whole.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    // A pair is dropped whole when its code point is unwanted, such as a tag
                    // character, so no lone half is left behind.
                    if (!IsDropped(char.ConvertToUtf32(c, s[i + 1])))
                    {
                        sb.Append(c).Append(s[i + 1]);
                    }
                    i++;
                    continue;
                }

                if (keepNewLines && c == '\n')
                {
                    sb.Append('\n');
                }
                else if (IsSpace(c))
                {
                    sb.Append(' ');
                }
                else if (!IsDropped(c))
                {
                    // A lone surrogate reaches this point as a single char and is kept, since
                    // IsDropped does not list the surrogate range.
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>Collapses each run of spaces into one, and drops leading and trailing spaces.</summary>
        private static string CollapseSpaces(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // A space at the very start is skipped because the builder is still empty, which
                // trims the front.
                if (c == ' ' && (sb.Length == 0 || sb[^1] == ' '))
                {
                    continue;
                }
                sb.Append(c);
            }
            // At most one trailing space can be left by the loop, TrimEnd removes it.
            return sb.ToString().TrimEnd(' ');
        }

        /// <summary>
        /// Cuts a string to at most <paramref name="cap"/> chars without leaving half a surrogate pair at the end.
        /// </summary>
        private static string Cap(string s, int cap)
        {
            // The cap counts UTF-16 chars, not letters, so a character outside the basic plane
            // uses two of them.
            if (s.Length <= cap)
            {
                return s;
            }
            int end = cap;
            // A high surrogate left alone at the cut is dropped too, and trailing spaces and line breaks are trimmed.
            if (char.IsHighSurrogate(s[cap - 1]))
            {
                // For example with a cap of 80 and a pair at positions 79 and 80 the cut is at 79,
                // giving 79 chars.
                end--;
            }

            // Trimming after the cut stops a cut text from ending in a space or a half paragraph
            // break.
            return s.Substring(0, end).TrimEnd(' ', '\n');
        }
    }
}

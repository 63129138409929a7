/*
 * Holds shared static settings and nested data types for CatalogService: JSON options for the
 * templates index, the fixed root singleton file names, the envelope types that count as game-box
 * items, a record of AI envelope asset paths, merge counters and an in-memory templates index.
 * TemplatesIndex keeps its rows in a list and upserts them by id; TemplateRow.Position records the
 * row's append order.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CatalogService — central client-side service for catalog and asset operations.
    /// Part: Data — shared data definitions and models.
    /// </summary>
    public partial class CatalogService
    {
        /// <summary>
        /// Names and enum values are written in lower snake_case; the true flag also lets enums be
        /// read from integer values.
        /// </summary>
        private static readonly JsonSerializerOptions s_templatesIndexJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, true) }
        };

        private static readonly Dictionary<string, string> _emptyMap = new Dictionary<string, string>(0);

        /// <summary>Singleton files that live at the root of a project catalog.</summary>
        public static readonly IReadOnlyList<string> ProjectRootSingletonFileNames = new[]
        {
            "_keywordManifest.json",
            "_colorManager.json",
            "_sfxDefaults.json",
            "_gameRules.md",
            "_dorrovanImplementation.md"
        };

        private static readonly EnvelopeType[] s_gameBoxTypes =
        {
            EnvelopeType.DeckComposer,
            EnvelopeType.DeckRelease,
            EnvelopeType.Dice,
            EnvelopeType.Token,
            EnvelopeType.Playmat,
            EnvelopeType.Playfield,
            EnvelopeType.Widget
        };

        public sealed record AiEnvelopePaths(
            string EnvelopePath,
            string EnvelopeId,
            string ConversationsAssetPath,
            string McpActivityAssetPath,
            string ScriptsAssetPath,
            string DorrovanImplementationAssetPath,
            string PluginsAssetPath,
            string HtmlPlayersAssetPath);

        /// <summary>
        /// Counters describing one keyword merge run; all default to zero.
        /// </summary>
        public readonly struct MergeKeywordRefs
        {
            public int SourceKeywordIdCount { get; init; }
            public int SourceValueIdCount { get; init; }
            public int NewKeywords { get; init; }
            public int NewValues { get; init; }
            public int KeywordIdRewrites { get; init; }
            public int KeywordValueIdRewrites { get; init; }
        }

        internal sealed class TemplatesIndex
        {
            public int Version { get; set; } = 1;
            public string Revision { get; set; } = string.Empty;
            public List<TemplateRow> Templates { get; set; } = new List<TemplateRow>();

            /// <summary>
            /// Id match is exact and case-sensitive.
            /// </summary>
            public bool HasEntry(string id) => Templates.Exists(t => t.Id == id);

            /// <summary>Replaces the row with the same id, or appends it at the next position.</summary>
            public IndexChange ApplyUpsert(TemplateRow row)
            {
                // Only the first row with a matching id is replaced, so rows with duplicate ids
                // already in the list stay as they are.
                int i = Templates.FindIndex(t => t.Id == row.Id);
                if (i >= 0)
                {
                    // The replacement keeps the Position the caller set on it and does not inherit
                    // the old row's Position.
                    Templates[i] = row;
                }
                else
                {
                    // Position is the index the row gets on append, e.g. with three rows the new
                    // one gets 3; it stays unique only while rows are never removed.
                    row.Position = Templates.Count;
                    Templates.Add(row);
                }
                // Write is returned on both paths, even when the replacement row matches the old
                // one.
                return IndexChange.Write;
            }
        }

        internal sealed partial class TemplateRow
        {
            public TemplateCategory Category { get; set; }
            public int Position { get; set; }
            public TemplateVisibility Visibility { get; set; }
            public string Cover { get; set; }
            public int? DiceSides { get; set; }
            public int? CardCount { get; set; }
            public long CreatedAt { get; set; }
        }
    }
}

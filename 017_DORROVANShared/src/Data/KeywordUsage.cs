using DORROVAN.Shared.Models;
using DORROVAN.Shared.Data.Expressions;

namespace DORROVAN.Shared.Data
{
    public sealed class KeywordUsage
    {
        /// <summary>How many independent mentions this usage row represents.</summary>
        public int Count { get; init; } = 1;
        public required KeywordUsageKind Kind { get; init; }
        public required AssetUsageContainer Container { get; init; }
        public required string ContainerPath { get; init; }
        public required string ContainerName { get; init; }
        public required string Detail { get; init; }

        /// <summary>
        /// Where the binding lives — project, node, or tray — plus that
        /// scope's display name.
        /// </summary>
        public KeywordUsageScope Scope { get; init; }
        /// <summary>
        /// Set together with Scope; neither is required, unlike the fields above.
        /// </summary>
        public string ScopeName { get; init; }

        /// <summary>True when the match was found by plain NAME TEXT
        /// (inside a code literal) rather than structurally — an
        /// unrelated asset may share the keyword's name purely by
        /// coincidence.
        /// </summary>
        public bool ByName { get; init; }
    }
}

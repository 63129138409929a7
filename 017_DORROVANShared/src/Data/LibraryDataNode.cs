using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// A node in the Library data tree.
    /// Represents either a catalog container or a loaded envelope.
    /// </summary>
    public class LibraryDataNode
    {
        /// <summary>Hierarchical path (e.g., "cache", "cache:user/data", "cache:user/data/file.dorrovan")</summary>
        public string Id { get; set; } = "";

        /// <summary>Current state of this node</summary>
        public NodeState State { get; set; }

        /// <summary>When this node was last loaded from API/cache</summary>
        public DateTime LastLoaded { get; set; } = DateTime.MinValue;

        /// <summary>When this node expires (DateTime.MaxValue if it never expires)</summary>
        public DateTime ExpiresAt { get; set; } = DateTime.MaxValue;

        /// <summary>Whether this node has expired</summary>
        public bool IsExpired => DateTime.Now > ExpiresAt;

        /// <summary>Child nodes keyed by their name/path component</summary>
        public Dictionary<string, LibraryDataNode> Children { get; set; } = new();

        /// <summary>The actual cached data (ContentCatalog, Envelope, etc.)</summary>
        public object? Data { get; set; }

        /// <summary>Error message if State == NodeState.Error</summary>
        public string? ErrorMessage { get; set; }

        /// <summary>How many times this node has been loaded (for performance tracking)</summary>
        public int LoadCount { get; set; } = 0;
    }
}

using Newtonsoft.Json;
using System.Collections.Concurrent;
using DORROVAN.Shared.Tutorials;

namespace DORROVAN.Shared.Services
{
    /// <summary>
    /// Entry describing a project deck: its envelope path, label and catalog.
    /// </summary>
    public struct ProjectDeckEntry
    {
        /// <summary>
        /// Path of the deck's envelope in the project.
        /// </summary>
        public string EnvelopePath;
        public string Label;
        public string CatalogUid;
        /// <summary>
        /// Distinguishes a deck definition from an ordinary deck entry.
        /// </summary>
        public bool IsDeckDefinition;
    }
}

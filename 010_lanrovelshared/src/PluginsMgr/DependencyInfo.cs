using System.Collections.Generic;

namespace lanrovel.shared.PluginsMgr
{
    /// <summary>
    /// List of the dependencies declared by a plugin.
    /// </summary>
    public class DependencyInfo
    {
        /// <summary>
        /// This is initialized empty, so a plugin declaring no dependencies yields an empty list,
        /// never null.
        /// </summary>
        public List<Dependency> Dependencies { get; set; } = new List<Dependency>();
    }
}

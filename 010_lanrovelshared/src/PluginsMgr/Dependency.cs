namespace lanrovel.shared.PluginsMgr
{
    /// <summary>
    /// Object on the form <c>{"Name": "lanrovel.shared", "Version": 1}</c>
    /// </summary>
    public class Dependency
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Version is an integer, not a version string: 1, not "1.0".
        /// </summary>
        public int Version { get; set; }
    }
}

namespace lanrovel.shared.PluginsMgr
{
    /// <summary>
    /// Identifier of one rule plugin, by its declared uid:<br/>
    /// <c>standard/tictactoe</c><br/>
    /// (digit-leading segments and <c>racing-angular</c>-style hyphenated ones
    /// are allowed).
    /// </summary>
    public sealed record PluginId
    {
        /// <param name="pluginUid">Uid in url form.</param>
        public PluginId(string pluginUid)
        {
            // The uid is stored without validating its shape. As a record, two PluginIds with the
            // same PluginUid compare equal.
            PluginUid = pluginUid;
        }

        public string PluginUid { get; init; } = "";
    }
}

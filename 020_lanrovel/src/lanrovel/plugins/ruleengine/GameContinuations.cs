using Newtonsoft.Json.Linq;
using lanrovel.plugins.models;
using System.Collections.Generic;
using System.Linq;

namespace lanrovel.plugins.ruleengine
{
    /// <summary>One declared continuation — a player-facing action for the current state,
    /// already word-substituted by the eligible plugin ("Continue: Track hands").</summary>
    public sealed class GameContinuation
    {
        /// <summary>
        /// Holds one parsed "next" entry. Run and Key are never empty when built by
        /// GameContinuations.Read.
        /// </summary>
        public GameContinuation(string plugin, string key, string run,
                                IReadOnlyDictionary<string, string> args, int holdMs, int ifBot)
        {
            Plugin = plugin; Key = key; Run = run;
            Args = args; HoldMs = holdMs; IfBot = ifBot;
        }

        public string Plugin { get; }
        public string Key { get; }
        public string Run { get; }
        public IReadOnlyDictionary<string, string> Args { get; }
        /// <summary>
        /// Parsed leniently: a missing or unreadable value becomes 0.
        /// </summary>
        public int HoldMs { get; }
        public int IfBot { get; }
    }

    /// <summary>Read side of the pluginStatus "next" declaration: which
    /// manipulation the current state offers as "Continue", and the dispatch command that
    /// expresses it.</summary>
    public static class GameContinuations
    {
        /// <summary>The ManipulationCommand Context the client tags a Continue invocation with.</summary>
        public const string Context = "CONTINUE";

        /// <summary>Every continuation declared by every eligible checker/game plugin's
        /// current "next" — a state can declare several at once.</summary>
        public static IReadOnlyList<GameContinuation> Read(
            IReadOnlyDictionary<string, string> publicStates)
        {
            var results = new List<GameContinuation>();
            foreach (var (plugin, status) in PluginStatuses.Read(publicStates))
            {
                // Plugins whose status has no "next" array are skipped. Entries that are not
                // objects are ignored.
                if (Prop(status, "next") is not JArray next) continue;
                foreach (var entry in next.OfType<JObject>())
                {
                    string run = Str(Prop(entry, "run"));
                    string key = Str(Prop(entry, "key"));
                    // An entry missing "run" or "key" cannot be dispatched or told apart, so it is
                    // dropped.
                    if (run.Length == 0 || key.Length == 0) continue;
                    // Arg names are compared by exact ordinal value, so names differing only in
                    // case stay separate.
                    var args = new Dictionary<string, string>(System.StringComparer.Ordinal);
                    if (Prop(entry, "args") is JObject argsObj)
                        foreach (var p in argsObj.Properties())
                            if (p.Value.Type != JTokenType.Null) args[p.Name] = Str(p.Value);
                    results.Add(new GameContinuation(
                        plugin, key, run, args,
                        Int(Prop(entry, "holdMs")), Int(Prop(entry, "ifBot"))));
                }
            }
            return results;
        }

        /// <summary>The dispatch command for a declared continuation: Context "CONTINUE" with
        /// the declared args. userId/commandGuid identify the action.</summary>
        public static ManipulationCommand Command(
            GameContinuation c, string userId, string commandGuid)
        {
            var args = new ActionParameters();
            // Later keys overwrite earlier ones, though keys from one dictionary cannot repeat.
            foreach (var (k, v) in c.Args) args.Args[k] = v;
            return new ManipulationCommand
            {
                FunctionUID = c.Run,
                Context = Context,
                Parameters = args,
                UserID = userId ?? "",
                CommandGuid = commandGuid ?? ""
            };
        }

        static JToken? Prop(JObject o, string name) => PluginStatuses.Prop(o, name);

        /// <summary>
        /// Strings come back unquoted, null or missing become "", and anything else becomes compact
        /// JSON.
        /// </summary>
        static string Str(JToken? t) =>
            t == null || t.Type == JTokenType.Null ? "" :
            t.Type == JTokenType.String ? (t.Value<string>() ?? "") :
            t.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Numbers are cut toward zero, so 2.9 gives 2. Numeric strings such as "250" are parsed,
        /// and anything else gives 0.
        /// </summary>
        static int Int(JToken? t)
        {
            if (t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float))
                return (int)t.Value<double>();
            return int.TryParse(Str(t), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}

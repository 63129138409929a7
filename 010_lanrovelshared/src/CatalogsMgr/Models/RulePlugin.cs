/*
 * A catalog entry for rule plugins, plus a fluent builder that checks each value in its setter and
 * again in Build. NewBuilder starts from an empty instance. NewUpdater creates a fresh instance
 * that holds only the existing Uid, then replays six fields through the setters, so the copy is
 * checked again. Any other properties keep the defaults of a new object. Build hands back the
 * instance the builder holds, so later With calls still change an object that has already been
 * built.
 */
using Newtonsoft.Json;
using System;

namespace lanrovel.shared.CatalogsMgr.Models
{
    public class RulePlugin : CatalogEntry
    {
        /// <summary>
        /// Plugin type
        /// </summary>
        [JsonProperty("rule_type", Order = 15)]
        public string RuleType { get; set; } = "";

        /// <summary>
        /// API version of the plugin interface this plugin targets
        /// </summary>
        [JsonProperty("api_version", Order = 16)]
        public int ApiVersion { get; set; }

        /// <summary>
        /// Example of how to use the plugin
        /// </summary>
        [JsonProperty("usage_example", Order = 17)]
        public string? UsageExample { get; set; }

        /// <summary>
        /// AI prompt associated with the plugin
        /// </summary>
        [JsonProperty("ai_prompt", Order = 18)]
        public string?  AiPrompt { get; set; }

        public static RulePluginBuilder NewBuilder()
        {
            return new RulePluginBuilder();
        }

        /// <summary>
        /// This throws when the source has a blank Name or RuleType, or an ApiVersion below 1,
        /// because the replay goes through the checking setters.
        /// </summary>
        public static RulePlugin.RulePluginBuilder NewUpdater(RulePlugin rulePlugin)
        {
            var builder = new RulePlugin.RulePluginBuilder(rulePlugin);
            builder.WithName(rulePlugin.Name);
            builder.WithDescription(rulePlugin.Description);
            builder.WithRuleType(rulePlugin.RuleType);
            builder.WithApiVersion(rulePlugin.ApiVersion);
            builder.WithUsageExample(rulePlugin.UsageExample);
            builder.WithAiPrompt(rulePlugin.AiPrompt);
            return builder;
        }

        public class RulePluginBuilder : ICatalogEntryBuilder<RulePlugin>
        {
            private readonly RulePlugin _rulePlugin;

            public RulePluginBuilder()
            {
                _rulePlugin = new RulePlugin();
            }

            public RulePluginBuilder(RulePlugin existing)
            {
                // Only Uid is copied here; NewUpdater sets the remaining fields itself.
                _rulePlugin = new RulePlugin { Uid = existing.Uid };
            }

            public RulePlugin.RulePluginBuilder WithUid(string uid)
            {
                // A null uid throws, but an empty or whitespace uid is accepted.
                _rulePlugin.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }

            public RulePlugin.RulePluginBuilder WithRuleType(string ruleType)
            {
                if (string.IsNullOrWhiteSpace(ruleType))
                    throw new ArgumentException("RuleType cannot be null or whitespace", nameof(ruleType));
                _rulePlugin.RuleType = ruleType;
                return this;
            }

            public RulePlugin.RulePluginBuilder WithApiVersion(int apiVersion)
            {
                // For example, 0 and -3 are rejected, while 1 is the lowest version that passes.
                if (apiVersion < 1)
                    throw new ArgumentException("ApiVersion cannot be less than 1", nameof(apiVersion));
                _rulePlugin.ApiVersion = apiVersion;
                return this;
            }

            public RulePlugin.RulePluginBuilder WithUsageExample(string usageExample)
            {
                _rulePlugin.UsageExample = usageExample;
                return this;
            }

            public RulePlugin.RulePluginBuilder WithAiPrompt(string aiPrompt)
            {
                _rulePlugin.AiPrompt = aiPrompt;
                return this;
            }

            public RulePlugin.RulePluginBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _rulePlugin.Name = name;
                return this;
            }

            public RulePlugin.RulePluginBuilder WithDescription(string description)
            {
                _rulePlugin.Description = description;
                return this;
            }

            /// <summary>
            /// These checks are needed because a builder built straight from NewBuilder still holds
            /// the defaults: an empty Name, an empty RuleType and ApiVersion 0.
            /// </summary>
            public RulePlugin Build()
            {
                if (string.IsNullOrWhiteSpace(_rulePlugin.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                if (string.IsNullOrWhiteSpace(_rulePlugin.RuleType))
                    throw new InvalidOperationException("RuleType is required. Use WithRuleType() to set it.");
                if (_rulePlugin.ApiVersion < 1)
                    throw new InvalidOperationException("ApiVersion is required. Use WithApiVersion() to set it.");

                // This returns the live builder instance, not a copy.
                return _rulePlugin;
            }
        }
    }
}

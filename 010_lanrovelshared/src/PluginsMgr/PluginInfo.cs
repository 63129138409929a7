using System.Text.Json.Serialization;

namespace lanrovel.shared.PluginsMgr
{
    /// <summary>
    /// Information about the plugin computed on the UpdatePluginUidTask and
    /// appended to a local projection (name, uid, rule type, audit fields)
    /// computed locally by the build.
    /// </summary>
    public sealed class PluginInfo
    {
        /// <summary>
        /// Every field except Description, UsageExample and AiPrompt must be passed here; those
        /// three stay null until set. For System.Text.Json to deserialize through this constructor,
        /// parameter names must keep matching property names, ignoring case.
        /// </summary>
        public PluginInfo(string name, string pluginUid, string ruleType, int apiVersion, string allUsersAccess, long createdAtUnix, string createdAtDate, string createdByUid, string createdByUsername, long modifiedAtUnix, string modifiedAtDate, string modifiedByUid, string modifiedByUsername, int nbrModifications)
        {
            Name = name;
            PluginUid = pluginUid;
            RuleType = ruleType;
            ApiVersion = apiVersion;
            AllUsersAccess = allUsersAccess;
            // The Unix and date forms are passed separately and neither is derived from the other,
            // so callers must supply values taken from the same instant.
            CreatedAtUnix = createdAtUnix;
            CreatedAtDate = createdAtDate;
            CreatedByUid = createdByUid;
            CreatedByUsername = createdByUsername;
            // Modification fields follow the same paired Unix/date convention as the creation
            // fields.
            ModifiedAtUnix = modifiedAtUnix;
            ModifiedAtDate = modifiedAtDate;
            ModifiedByUid = modifiedByUid;
            ModifiedByUsername = modifiedByUsername;
            NbrModifications = nbrModifications;
        }

        /// <summary>
        /// The display name of the rule, as written in the source file
        /// (between <c>/** RULE</c> and <c>***</c>).
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Canonical uid of the rule (<c>category/name</c>).
        /// </summary>
        public string PluginUid { get; set; } = "";

        /// <summary>
        /// The leading upper word of the class declaration, without the <c>Rule</c> suffix
        /// (<c>Standard</c>, <c>Expert</c>, ...).
        /// </summary>
        public string RuleType { get; set; } = "";

        /// <summary>
        /// <c>API_VERSION</c> number.
        /// </summary>
        public int ApiVersion { get; set; }

        /// <summary>
        /// Current <c>ALL_USERS_ACCESS</c> spelling, or an empty string.
        /// </summary>
        public string AllUsersAccess { get; set; } = "";

        /// <summary>
        /// Registration time, in Unix milliseconds — the numerical form for ordering.
        /// </summary>
        public long CreatedAtUnix { get; set; }

        /// <summary>
        /// Registration time, human-readable UTC with fractional seconds.
        /// </summary>
        public string CreatedAtDate { get; set; } = "";

        public string CreatedByUid { get; set; } = "";

        public string CreatedByUsername { get; set; } = "";

        /// <summary>
        /// Last update time, in Unix milliseconds — the numerical form for ordering.
        /// </summary>
        public long ModifiedAtUnix { get; set; }

        /// <summary>
        /// Last update time, human-readable UTC with fractional seconds.
        /// </summary>
        public string ModifiedAtDate { get; set; } = "";

        public string ModifiedByUid { get; set; } = "";

        public string ModifiedByUsername { get; set; } = "";

        /// <summary>
        /// <c>0</c> at first registration, incremented at every definition change.
        /// </summary>
        public int NbrModifications { get; set; }

        /// <summary>
        /// Content of the plugin's <c>DESCRIPTION</c> tag — what the rule does.
        /// Empty when the tag is missing; Playscape then skips the plugin on the
        /// home page and on the user-facing plugins page.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Content of the plugin's <c>USAGE_EXAMPLE</c> tag — set-up details.
        /// Stored verbatim; not interpreted, not validated.
        /// </summary>
        public string? UsageExample { get; set; }

        /// <summary>
        /// Content of the plugin's <c>AI_PROMPT</c> tag — the prompt presented to a
        /// user asking to build a plugin like this one. Stored verbatim; not
        /// interpreted, not validated. Playscape then hides the AI-help button.
        /// </summary>
        public string? AiPrompt { get; set; }
    }
}

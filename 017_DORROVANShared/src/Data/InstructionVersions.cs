using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Pure text parsing over Instructions deck scripts and the sample
    /// project's starter text — no disk IO, no editor types. Shared so
    /// every consumer agrees on version and import attribution.
    /// </summary>
    public static class InstructionVersions
    {
        /// <summary>
        /// Multiline anchors need VERSION alone on its line, with optional quotes; for example
        /// VERSION = "1.2" captures 1.2.
        /// </summary>
        private static readonly Regex VersionRx = new Regex(
            @"(?m)^\s*VERSION\s*=\s*""?([\w.-]+)""?\s*$",
            RegexOptions.Compiled);

        private static readonly Regex CreateProjectRx = new Regex(
            @"CreateProject\(\s*""([^""]+)""\s*\)",
            RegexOptions.Compiled);

        /// <summary>
        /// The lookahead skips lines whose first non-space text is "//", but a call after a
        /// trailing comment or inside a block comment still matches.
        /// </summary>
        private static readonly Regex ResetProjectContentsRx = new Regex(
            @"(?m)^(?!\s*//).*\bResetProjectContents\(",
            RegexOptions.Compiled);

        /// <summary>
        /// Singleline lets the lazy body span newlines; it captures up to the first closing triple
        /// quote, after an optional line break following the opener.
        /// </summary>
        private static readonly Regex KeepPlayfieldsRx = new Regex(
            @"(?m)^\s*KEEP_PLAYFIELDS\s*=\s*""""""\r?\n?(.*?)""""""",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Only imports whose alias lies under scripts/ are captured; url must come before as.
        /// </summary>
        private static readonly Regex ImportRx = new Regex(
            @"@importResource\(\s*url:\s*""([^""]+)""\s*,\s*as:\s*""(scripts/[^""]+)""",
            RegexOptions.Compiled);

        /// <summary>
        /// The version a script declares (<c>VERSION = "X.Y"</c>), or
        /// null when absent — unknown, not "no upgrade available".
        /// </summary>
        public static string Parse(string scriptSource)
        {
            if (string.IsNullOrEmpty(scriptSource)) return null;
            var match = VersionRx.Match(scriptSource);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The <c>CreateProject("Name")</c> literal in the starter
        /// template — the project name used for name matching.
        /// </summary>
        public static string ParseStarterProjectName(string starterSource)
        {
            if (string.IsNullOrEmpty(starterSource)) return null;
            var match = CreateProjectRx.Match(starterSource);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Whether the current starter rebuilds project-scoped objects
        /// in place (a live, uncommented <c>ResetProjectContents(</c>
        /// call), so its object names are stable.
        /// </summary>
        public static bool StarterUpdatesInPlace(string starterSource)
        {
            return !string.IsNullOrEmpty(starterSource)
                && ResetProjectContentsRx.IsMatch(starterSource);
        }

        /// <summary>
        /// The starter's <c>KEEP_PLAYFIELDS</c> triple-quoted block as
        /// raw multi-line text, or null when absent.
        /// </summary>
        public static string ParseStarterKeepPlayfields(string starterSource)
        {
            if (string.IsNullOrEmpty(starterSource)) return null;
            var match = KeepPlayfieldsRx.Match(starterSource);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The starter's own import block — (url, script path in the
        /// deck) pairs taken from its <c>@importResource</c> lines.
        /// </summary>
        public static List<(string Url, string Path)> ParseStarterImports(string starterSource)
        {
            var list = new List<(string Url, string Path)>();
            if (string.IsNullOrEmpty(starterSource)) return list;
            // Pairs are returned in source order, and duplicates are kept.
            foreach (Match match in ImportRx.Matches(starterSource))
                list.Add((match.Groups[1].Value, match.Groups[2].Value));
            return list;
        }

        /// <summary>
        /// A project matches the sample when its trimmed name equals the
        /// starter's project name, or starts with the sample title
        /// followed by the end of the name or a non-alphanumeric
        /// character (e.g. "Sample (2)").
        /// </summary>
        public static bool ProjectNameMatchesSample(string projectName, string sampleTitle, string starterProjectName)
        {
            if (string.IsNullOrWhiteSpace(projectName)) return false;
            string name = projectName.Trim();
            // The starter-name test here ignores case and whitespace, unlike the exact ordinal
            // check in AttributeProject.
            if (!string.IsNullOrWhiteSpace(starterProjectName)
                && string.Equals(name, starterProjectName.Trim(), System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrWhiteSpace(sampleTitle)) return false;
            string title = sampleTitle.Trim();
            return name.StartsWith(title, System.StringComparison.OrdinalIgnoreCase)
                && (name.Length == title.Length || !char.IsLetterOrDigit(name[title.Length]));
        }

        /// <summary>
        /// Whether the current starter rebuilds in place and the project
        /// name matches the sample — the predicate making name-based
        /// attribution safe.
        /// </summary>
        public static bool CanAttributeByNameAndPlayfields(string projectName, string sampleTitle, string starterSource)
        {
            if (!StarterUpdatesInPlace(starterSource)) return false;
            return ProjectNameMatchesSample(projectName, sampleTitle, ParseStarterProjectName(starterSource));
        }

        /// <summary>
        /// The single decision: is this project the catalogued sample?
        /// First an exact match on the starter's project name, then an
        /// imported <c>/create</c> stamp, and last the name fallback
        /// when the reset plan recognises the project.
        /// </summary>
        public static SampleProjectAttribution AttributeProject(
            string projectName, string sampleTitle, string starterSource,
            System.Collections.Generic.IReadOnlyDictionary<string, string> stamps,
            ProjectResetPlan resetPlan)
        {
            // The checks run from most to least specific, and the first hit decides the result.
            string starterProjectName = ParseStarterProjectName(starterSource);
            // Exact (case-sensitive) match on the starter's CreateProject literal.
            if (!string.IsNullOrEmpty(projectName)
                && !string.IsNullOrEmpty(starterProjectName)
                && string.Equals(projectName, starterProjectName, System.StringComparison.Ordinal))
                return SampleProjectAttribution.StarterName;

            // Any starter import whose deck path ends in `/create` and is
            // present among the project's stamps marks the starter's copy.
            foreach (var import in ParseStarterImports(starterSource))
            {
                string path = import.Path;
                if (!path.EndsWith("/create", System.StringComparison.Ordinal)) continue;
                // stamps must be non-null when the starter has a /create import, since ContainsKey
                // is called on it directly.
                if (stamps.ContainsKey(path)) return SampleProjectAttribution.Stamp;
            }

            if (resetPlan != null && resetPlan.RecognisesProject
                && CanAttributeByNameAndPlayfields(projectName, sampleTitle, starterSource))
            {
                return SampleProjectAttribution.NameAndPlayfields;
            }
            return SampleProjectAttribution.None;
        }
    }
}

using System;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// Represents a game project entry in the catalogue
    /// </summary>
    public class GameProject : CatalogEntry
    {
        /// <summary>
        /// Gets or sets whether this is a new game item
        /// </summary>
        [JsonIgnore]
        public bool IsCreateNew { get; set; }

        /// <summary>
        /// Gets or sets the minimum number of players supported (default: 1)
        /// </summary>
        [JsonProperty("minimum_players", Order = 15)]
        public int MinimumPlayers { get; set; } = 1;

        /// <summary>
        /// Gets or sets the maximum number of players supported (default: 1)
        /// </summary>
        [JsonProperty("maximum_players", Order = 16)]
        public int MaximumPlayers { get; set; } = 1;

        /// <summary>
        /// Gets or sets the DORROVAN (Board Game Language) file name (default: empty string)
        /// </summary>
        [JsonProperty("dorrovan_file_name", Order = 17)]
        public string DorrovanFileName { get; set; } = "";

        /// <summary>
        /// Gets or sets the rule engine UID (default: empty string)
        /// </summary>
        [JsonProperty("rule_engine_uid", Order = 18)]
        public string RuleEngineUid { get; set; } = "";

        /// <summary>
        /// Gets or sets the rule engine name (default: empty string)
        /// </summary>
        [JsonProperty("rule_engine_name", Order = 19)]
        public string RuleEngineName { get; set; } = "";

        /// <summary>
        /// Gets or sets the rule engine version (default: empty string)
        /// </summary>
        [JsonProperty("rule_engine_version", Order = 20)]
        public string RuleEngineVersion { get; set; } = "";

        /// <summary>
        /// Gets or sets the current version (default: empty string)
        /// </summary>
        [JsonProperty("version", Order = 21)]
        public string Version { get; set; } = "";

        /// <summary>
        /// Gets or sets the editor version (default: empty string)
        /// </summary>
        [JsonProperty("editor_version", Order = 22)]
        public string EditorVersion { get; set; } = "";

        /// <summary>
        /// Gets or sets the parent version ID (default: empty string)
        /// </summary>
        [JsonProperty("parent_version_id", Order = 23)]
        public string ParentVersionId { get; set; } = "";

        /// <summary>
        /// Gets or sets the root version ID (default: empty string)
        /// </summary>
        [JsonProperty("root_version_id", Order = 24)]
        public string RootVersionId { get; set; } = "";

        /// <summary>
        /// Gets or sets the version number (default: empty string)
        /// </summary>
        [JsonProperty("version_number", Order = 25)]
        public string VersionNumber { get; set; } = "";

        /// <summary>
        /// Gets or sets whether this is the latest version (default: false)
        /// </summary>
        [JsonProperty("latest_version", Order = 26)]
        public bool LatestVersion { get; set; } = false;

        /// <summary>
        /// Builder class for fluent construction of GameProject
        /// </summary>
        public class GameProjectBuilder : ICatalogEntryBuilder<GameProject>
        {
            private readonly GameProject _gameProject;

            /// <summary>
            /// Initializes a new instance of the GameProjectBuilder class
            /// </summary>
            public GameProjectBuilder()
            {
                _gameProject = new GameProject();
            }

            /// <summary>
            /// Initializes a new instance of the GameProjectBuilder class with existing data
            /// </summary>
            /// <param name="existing">The existing game project to copy from</param>
            public GameProjectBuilder(GameProject existing)
            {
                // Only the uid and IsCreateNew are copied, every version field starts at its
                // default until NewUpdater sets it again.
                _gameProject = new GameProject
                {
                    Uid = existing.Uid,
                    IsCreateNew = existing.IsCreateNew,
                };
            }

            /// <summary>
            /// Sets the unique identifier for the game project
            /// </summary>
            /// <param name="uid">The unique identifier</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithUid(string uid)
            {
                _gameProject.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }

            /// <summary>
            /// Sets the name of the game project
            /// </summary>
            /// <param name="name">The name</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithName(string name)
            {
                // Unlike the other builders this accepts an empty or whitespace name, it is
                // rejected only later in Build.
                _gameProject.Name = name ?? throw new ArgumentNullException(nameof(name));
                return this;
            }

            /// <summary>
            /// Sets the description of the game project
            /// </summary>
            /// <param name="description">The description</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithDescription(string description)
            {
                // Null throws here, which is why NewUpdater skips the call for an empty
                // description.
                _gameProject.Description = description ?? throw new ArgumentNullException(nameof(description));
                return this;
            }

            /// <summary>
            /// Sets the thumbnail URL of the game project
            /// </summary>
            /// <param name="thumbnailUrl">The thumbnail URL</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithThumbnailUrl(string thumbnailUrl)
            {
                _gameProject.ThumbnailUrl = thumbnailUrl ?? throw new ArgumentNullException(nameof(thumbnailUrl));
                return this;
            }

            /// <summary>
            /// Sets the minimum number of players supported
            /// </summary>
            /// <param name="minimumPlayers">Minimum players (must be >= 1)</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithMinimumPlayers(int minimumPlayers)
            {
                // The lower bound is checked alone, a minimum above the maximum is only caught in
                // Build.
                if (minimumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(minimumPlayers), "Minimum players must be at least 1");
                _gameProject.MinimumPlayers = minimumPlayers;
                return this;
            }

            /// <summary>
            /// Sets the maximum number of players supported
            /// </summary>
            /// <param name="maximumPlayers">Maximum players (must be >= 1)</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithMaximumPlayers(int maximumPlayers)
            {
                if (maximumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(maximumPlayers), "Maximum players must be at least 1");
                _gameProject.MaximumPlayers = maximumPlayers;
                return this;
            }

            /// <summary>
            /// Sets the player range supported by this game
            /// </summary>
            /// <param name="minimumPlayers">Minimum players (must be >= 1)</param>
            /// <param name="maximumPlayers">Maximum players (must be >= minimum)</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithPlayerRange(int minimumPlayers, int maximumPlayers)
            {
                if (minimumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(minimumPlayers), "Minimum players must be at least 1");
                if (maximumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(maximumPlayers), "Maximum players must be at least 1");
                // The range is checked as a whole before either value is written, so a failing
                // call leaves both counts as they were.
                if (minimumPlayers > maximumPlayers)
                    throw new ArgumentOutOfRangeException(nameof(minimumPlayers), "Minimum players cannot be greater than maximum players");
                
                _gameProject.MinimumPlayers = minimumPlayers;
                _gameProject.MaximumPlayers = maximumPlayers;
                return this;
            }

            /// <summary>
            /// Sets the DORROVAN (Board Game Language) file name
            /// </summary>
            /// <param name="dorrovanFileName">The DORROVAN file name</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithDorrovanFileName(string dorrovanFileName)
            {
                _gameProject.DorrovanFileName = dorrovanFileName ?? throw new ArgumentNullException(nameof(dorrovanFileName));
                return this;
            }

            /// <summary>
            /// Sets the rule engine UID
            /// </summary>
            /// <param name="ruleEngineUid">The rule engine UID</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithRuleEngineUid(string ruleEngineUid)
            {
                _gameProject.RuleEngineUid = ruleEngineUid ?? throw new ArgumentNullException(nameof(ruleEngineUid));
                return this;
            }

            /// <summary>
            /// Sets the rule engine name
            /// </summary>
            /// <param name="ruleEngineName">The rule engine name</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithRuleEngineName(string ruleEngineName)
            {
                _gameProject.RuleEngineName = ruleEngineName ?? throw new ArgumentNullException(nameof(ruleEngineName));
                return this;
            }

            /// <summary>
            /// Sets the rule engine version
            /// </summary>
            /// <param name="ruleEngineVersion">The rule engine version</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithRuleEngineVersion(string ruleEngineVersion)
            {
                _gameProject.RuleEngineVersion = ruleEngineVersion ?? throw new ArgumentNullException(nameof(ruleEngineVersion));
                return this;
            }

            /// <summary>
            /// Sets the version
            /// </summary>
            /// <param name="version">The version</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithVersion(string version)
            {
                _gameProject.Version = version ?? throw new ArgumentNullException(nameof(version));
                return this;
            }

            /// <summary>
            /// Sets the editor version
            /// </summary>
            /// <param name="editorVersion">The editor version</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithEditorVersion(string editorVersion)
            {
                _gameProject.EditorVersion = editorVersion ?? throw new ArgumentNullException(nameof(editorVersion));
                return this;
            }

            /// <summary>
            /// Sets the parent version ID
            /// </summary>
            /// <param name="parentVersionId">The parent version ID</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithParentVersionId(string parentVersionId)
            {
                _gameProject.ParentVersionId = parentVersionId ?? throw new ArgumentNullException(nameof(parentVersionId));
                return this;
            }

            /// <summary>
            /// Sets the root version ID
            /// </summary>
            /// <param name="rootVersionId">The root version ID</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithRootVersionId(string rootVersionId)
            {
                _gameProject.RootVersionId = rootVersionId ?? throw new ArgumentNullException(nameof(rootVersionId));
                return this;
            }

            /// <summary>
            /// Sets the version number
            /// </summary>
            /// <param name="versionNumber">The version number</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithVersionNumber(string versionNumber)
            {
                _gameProject.VersionNumber = versionNumber ?? throw new ArgumentNullException(nameof(versionNumber));
                return this;
            }

            /// <summary>
            /// Sets whether this is the latest version
            /// </summary>
            /// <param name="latestVersion">Whether this is the latest version</param>
            /// <returns>The builder instance</returns>
            public GameProjectBuilder WithLatestVersion(bool latestVersion)
            {
                _gameProject.LatestVersion = latestVersion;
                return this;
            }

            /// <summary>
            /// Builds and returns the GameProject instance
            /// </summary>
            /// <returns>The constructed GameProject</returns>
            /// <exception cref="InvalidOperationException">Thrown when required fields are missing</exception>
            public GameProject Build()
            {
                // The name check lives here because WithName lets through empty and whitespace
                // names.
                if (string.IsNullOrWhiteSpace(_gameProject.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                
                // Catches a minimum and maximum set through the separate setters in the wrong
                // combination, for example 5 and 3.
                if (_gameProject.MinimumPlayers > _gameProject.MaximumPlayers)
                    throw new InvalidOperationException("Minimum players cannot be greater than maximum players");
                
                // The same instance is returned on every call, so later builder calls still change
                // it.
                return _gameProject;
            }
        }

        /// <summary>
        /// Creates a new builder for constructing a GameProject
        /// </summary>
        /// <returns>A new GameProjectBuilder instance</returns>
        public static GameProjectBuilder NewBuilder()
        {
            return new GameProjectBuilder();
        }

        /// <summary>
        /// Creates a builder pre-populated with this game project's data
        /// </summary>
        /// <param name="gameProject">The existing game project to copy from</param>
        /// <returns>A new GameProjectBuilder instance with existing GameProject data</returns>
        public static GameProjectBuilder NewUpdater(GameProject gameProject)
        {
            var builder = new GameProjectBuilder(gameProject);
            // A null name throws here, an empty name is allowed through and fails only in Build.
            builder.WithName(gameProject.Name);
            // Each optional string is copied only when it is not null or empty, because its setter
            // throws on null and an empty value is already the default.
            if (!string.IsNullOrEmpty(gameProject.Description))
                builder.WithDescription(gameProject.Description);
            if (!string.IsNullOrEmpty(gameProject.ThumbnailUrl))
                builder.WithThumbnailUrl(gameProject.ThumbnailUrl);
            // Throws when the stored range is below 1 or reversed, so such a project cannot be
            // turned into an updater.
            builder.WithPlayerRange(gameProject.MinimumPlayers, gameProject.MaximumPlayers);
            if (!string.IsNullOrEmpty(gameProject.DorrovanFileName))
                builder.WithDorrovanFileName(gameProject.DorrovanFileName);
            if (!string.IsNullOrEmpty(gameProject.RuleEngineUid))
                builder.WithRuleEngineUid(gameProject.RuleEngineUid);
            if (!string.IsNullOrEmpty(gameProject.RuleEngineName))
                builder.WithRuleEngineName(gameProject.RuleEngineName);
            if (!string.IsNullOrEmpty(gameProject.RuleEngineVersion))
                builder.WithRuleEngineVersion(gameProject.RuleEngineVersion);
            if (!string.IsNullOrEmpty(gameProject.Version))
                builder.WithVersion(gameProject.Version);
            if (!string.IsNullOrEmpty(gameProject.EditorVersion))
                builder.WithEditorVersion(gameProject.EditorVersion);
            if (!string.IsNullOrEmpty(gameProject.ParentVersionId))
                builder.WithParentVersionId(gameProject.ParentVersionId);
            if (!string.IsNullOrEmpty(gameProject.RootVersionId))
                builder.WithRootVersionId(gameProject.RootVersionId);
            if (!string.IsNullOrEmpty(gameProject.VersionNumber))
                builder.WithVersionNumber(gameProject.VersionNumber);
            // Copied every time because it is a bool with no null case, and the new instance
            // otherwise starts at false.
            builder.WithLatestVersion(gameProject.LatestVersion);
            return builder;
        }
    }
}

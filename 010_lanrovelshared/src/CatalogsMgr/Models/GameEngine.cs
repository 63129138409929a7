using System;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// Represents a game engine entry in the catalogue
    /// </summary>
    public class GameEngine : CatalogEntry
    {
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
        /// Builder class for fluent construction of GameEngine
        /// </summary>
        public class GameEngineBuilder : ICatalogEntryBuilder<GameEngine>
        {
            private readonly GameEngine _gameEngine;

            /// <summary>
            /// Initializes a new instance of the GameEngineBuilder class
            /// </summary>
            public GameEngineBuilder()
            {
                _gameEngine = new GameEngine();
            }

            /// <summary>
            /// Initializes a new instance of the GameEngineBuilder class with existing data
            /// </summary>
            /// <param name="existing">The existing game engine to copy from</param>
            public GameEngineBuilder(GameEngine existing)
            {
                // Only the uid is carried over, the player range keeps the defaults of 1 and 1
                // until NewUpdater sets it again.
                _gameEngine = new GameEngine
                {
                    Uid = existing.Uid,
                };
            }

            /// <summary>
            /// Sets the unique identifier for the game engine
            /// </summary>
            /// <param name="uid">The unique identifier</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithUid(string uid)
            {
                _gameEngine.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }

            /// <summary>
            /// Sets the name of the game engine
            /// </summary>
            /// <param name="name">The name</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _gameEngine.Name = name;
                return this;
            }

            /// <summary>
            /// Sets the description of the game engine
            /// </summary>
            /// <param name="description">The description</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithDescription(string description)
            {
                _gameEngine.Description = description;
                return this;
            }

            /// <summary>
            /// Sets the thumbnail URL of the game engine
            /// </summary>
            /// <param name="thumbnailUrl">The thumbnail URL</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithThumbnailUrl(string thumbnailUrl)
            {
                _gameEngine.ThumbnailUrl = thumbnailUrl;
                return this;
            }

            /// <summary>
            /// Sets the player range supported by this engine
            /// </summary>
            /// <param name="minimumPlayers">Minimum players (must be >= 1)</param>
            /// <param name="maximumPlayers">Maximum players (must be >= minimum)</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithPlayerRange(int minimumPlayers, int maximumPlayers)
            {
                if (minimumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(minimumPlayers), "Minimum players must be at least 1");
                
                // Equal values are accepted, so a fixed count such as 2 to 2 is a valid range.
                if (maximumPlayers < minimumPlayers)
                    throw new ArgumentOutOfRangeException(nameof(maximumPlayers), "Maximum players cannot be less than minimum players");
                
                _gameEngine.MinimumPlayers = minimumPlayers;
                _gameEngine.MaximumPlayers = maximumPlayers;
                return this;
            }

            /// <summary>
            /// Sets the minimum number of players supported
            /// </summary>
            /// <param name="minimumPlayers">Minimum players (must be >= 1)</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithMinimumPlayers(int minimumPlayers)
            {
                // This checks only the lower bound, a minimum above the current maximum passes
                // here and is caught in Build.
                if (minimumPlayers < 1)
                    throw new ArgumentOutOfRangeException(nameof(minimumPlayers), "Minimum players must be at least 1");
                
                _gameEngine.MinimumPlayers = minimumPlayers;
                return this;
            }

            /// <summary>
            /// Sets the maximum number of players supported
            /// </summary>
            /// <param name="maximumPlayers">Maximum players</param>
            /// <returns>The builder instance</returns>
            public GameEngineBuilder WithMaximumPlayers(int maximumPlayers)
            {
                // No bound is checked here, a zero or negative maximum is caught only by the
                // comparison in Build.
                _gameEngine.MaximumPlayers = maximumPlayers;
                return this;
            }

            /// <summary>
            /// Builds and returns the GameEngine instance
            /// </summary>
            /// <returns>The constructed GameEngine</returns>
            /// <exception cref="InvalidOperationException">Thrown when required fields are missing</exception>
            public GameEngine Build()
            {
                if (string.IsNullOrWhiteSpace(_gameEngine.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                
                // This is the one place the two separate setters are checked against each other,
                // for example a minimum of 4 with a maximum of 2 fails here.
                if (_gameEngine.MinimumPlayers > _gameEngine.MaximumPlayers)
                    throw new InvalidOperationException("Minimum players cannot be greater than maximum players");
                
                // The same instance is returned on every call, so changes made through the builder
                // afterwards still reach it.
                return _gameEngine;
            }
        }

        /// <summary>
        /// Creates a new builder for constructing a GameEngine
        /// </summary>
        /// <returns>A new GameEngineBuilder instance</returns>
        public static GameEngineBuilder NewBuilder()
        {
            return new GameEngineBuilder();
        }

        /// <summary>
        /// Creates a builder pre-populated with this game engine's data
        /// </summary>
        /// <param name="gameEngine">The existing game engine to copy from</param>
        /// <returns>A new GameEngineBuilder instance with existing GameEngine data</returns>
        public static GameEngineBuilder NewUpdater(GameEngine gameEngine)
        {
            var builder = new GameEngineBuilder(gameEngine);
            builder.WithName(gameEngine.Name);
            builder.WithDescription(gameEngine.Description);
            builder.WithThumbnailUrl(gameEngine.ThumbnailUrl);
            // A stored range below 1 or with the minimum above the maximum makes WithPlayerRange
            // throw, so such an entry cannot be opened for update.
            builder.WithPlayerRange(gameEngine.MinimumPlayers, gameEngine.MaximumPlayers);
            return builder;
        }
    }
}

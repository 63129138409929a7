using System;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// Represents a game cards entry in the catalogue
    /// </summary>
    public class GameCards : CatalogEntry
    {
        /// <summary>
        /// Builder class for fluent construction of GameCards
        /// </summary>
        public class GameCardsBuilder : ICatalogEntryBuilder<GameCards>
        {
            private readonly GameCards _gameCards;

            /// <summary>
            /// Initializes a new instance of the GameCardsBuilder class
            /// </summary>
            public GameCardsBuilder()
            {
                _gameCards = new GameCards();
            }

            /// <summary>
            /// Initializes a new instance of the GameCardsBuilder class with existing data
            /// </summary>
            /// <param name="existing">The existing game cards to copy from</param>
            public GameCardsBuilder(GameCards existing)
            {
                // Only the uid is copied here, every other field starts at its default and has to
                // be set again through the With methods, as NewUpdater does.
                _gameCards = new GameCards
                {
                    Uid = existing.Uid,
                };
            }

            /// <summary>
            /// Sets the unique identifier for the game cards
            /// </summary>
            /// <param name="uid">The unique identifier</param>
            /// <returns>The builder instance</returns>
            public GameCardsBuilder WithUid(string uid)
            {
                _gameCards.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }

            /// <summary>
            /// Sets the name of the game cards
            /// </summary>
            /// <param name="name">The name</param>
            /// <returns>The builder instance</returns>
            public GameCardsBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _gameCards.Name = name;
                return this;
            }

            /// <summary>
            /// Sets the description of the game cards
            /// </summary>
            /// <param name="description">The description</param>
            /// <returns>The builder instance</returns>
            public GameCardsBuilder WithDescription(string description)
            {
                _gameCards.Description = description;
                return this;
            }

            /// <summary>
            /// Sets the thumbnail URL of the game cards
            /// </summary>
            /// <param name="thumbnailUrl">The thumbnail URL</param>
            /// <returns>The builder instance</returns>
            public GameCardsBuilder WithThumbnailUrl(string thumbnailUrl)
            {
                _gameCards.ThumbnailUrl = thumbnailUrl;
                return this;
            }

            /// <summary>
            /// Builds and returns the GameCards instance
            /// </summary>
            /// <returns>The constructed GameCards</returns>
            /// <exception cref="InvalidOperationException">Thrown when required fields are missing</exception>
            public GameCards Build()
            {
                // Name is the one required field, a builder that never called WithName fails here
                // rather than handing out a nameless entry.
                if (string.IsNullOrWhiteSpace(_gameCards.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                // The same instance is returned on every call, so changes made through the builder
                // after Build still reach the built object.
                return _gameCards;
            }
        }

        /// <summary>
        /// Creates a new builder for constructing a GameCards
        /// </summary>
        /// <returns>A new GameCardsBuilder instance</returns>
        public static GameCardsBuilder NewBuilder()
        {
            return new GameCardsBuilder();
        }

        /// <summary>
        /// Creates a builder pre-populated with this game cards's data
        /// </summary>
        /// <param name="gameCards">The existing game cards to copy from</param>
        /// <returns>A new GameCardsBuilder instance with existing GameCards data</returns>
        public static GameCardsBuilder NewUpdater(GameCards gameCards)
        {
            // The existing name goes through WithName, so an entry whose name is null or
            // whitespace makes the updater throw straight away.
            var builder = new GameCardsBuilder(gameCards);
            builder.WithName(gameCards.Name);
            builder.WithDescription(gameCards.Description);
            builder.WithThumbnailUrl(gameCards.ThumbnailUrl);
            return builder;
        }
    }
}

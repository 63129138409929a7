using Newtonsoft.Json;
using System;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// Represents an image collection entry in the catalogue
    /// </summary>
    public class ImageCollection : CatalogEntry
    {

        /// <summary>
        /// Defaults to empty rather than null, so a collection built without WithProjectUid still
        /// serializes a string.
        /// </summary>
        [JsonProperty("project_uid", Order = 15)]
        public string ProjectUid { get; set; } = string.Empty;

        /// <summary>
        /// Builder class for fluent construction of ImageCollection
        /// </summary>
        public class ImageCollectionBuilder : ICatalogEntryBuilder<ImageCollection>
        {
            private readonly ImageCollection _ImageCollection;

            /// <summary>
            /// Initializes a new instance of the ImageCollectionBuilder class
            /// </summary>
            public ImageCollectionBuilder()
            {
                _ImageCollection = new ImageCollection();
            }

            /// <summary>
            /// Initializes a new instance of the ImageCollectionBuilder class with existing data
            /// </summary>
            /// <param name="existing">The existing ImageCollection to copy from</param>
            public ImageCollectionBuilder(ImageCollection existing)
            {
                // Only the uid is copied, ProjectUid and the text fields are empty until
                // NewUpdater sets them again.
                _ImageCollection = new ImageCollection
                {
                    Uid = existing.Uid,
                };
            }

            /// <summary>
            /// Sets the unique identifier for the ImageCollection
            /// </summary>
            /// <param name="uid">The unique identifier</param>
            /// <returns>The builder instance</returns>
            public ImageCollectionBuilder WithUid(string uid)
            {
                _ImageCollection.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }

            /// <summary>
            /// Sets the name of the image collection
            /// </summary>
            /// <param name="name">The name</param>
            /// <returns>The builder instance</returns>
            public ImageCollectionBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _ImageCollection.Name = name;
                return this;
            }

            /// <summary>
            /// Sets the description of the image collection
            /// </summary>
            /// <param name="description">The description</param>
            /// <returns>The builder instance</returns>
            public ImageCollectionBuilder WithDescription(string description)
            {
                _ImageCollection.Description = description;
                return this;
            }

            /// <summary>
            /// Sets the thumbnail URL of the image collection
            /// </summary>
            /// <param name="thumbnailUrl">The thumbnail URL</param>
            /// <returns>The builder instance</returns>
            public ImageCollectionBuilder WithThumbnailUrl(string thumbnailUrl)
            {
                _ImageCollection.ThumbnailUrl = thumbnailUrl;
                return this;
            }

            public ImageCollectionBuilder WithProjectUid(string projectUid)
            {
                // No null check is made, so a null passed here replaces the empty default.
                _ImageCollection.ProjectUid = projectUid;
                return this;
            }

            /// <summary>
            /// Builds and returns the ImageCollection instance
            /// </summary>
            /// <returns>The constructed ImageCollection</returns>
            /// <exception cref="InvalidOperationException">Thrown when required fields are missing</exception>
            public ImageCollection Build()
            {
                // Name is the only field Build requires, project uid, description and thumbnail
                // may stay unset.
                if (string.IsNullOrWhiteSpace(_ImageCollection.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                // The same instance is returned on every call, so later builder calls still change
                // it.
                return _ImageCollection;
            }
        }

        /// <summary>
        /// Creates a new builder for constructing a ImageCollection
        /// </summary>
        /// <returns>A new ImageCollectionBuilder instance</returns>
        public static ImageCollectionBuilder NewBuilder()
        {
            return new ImageCollectionBuilder();
        }

        /// <summary>
        /// Creates a builder pre-populated with this image collection's data
        /// </summary>
        /// <param name="ImageCollection">The existing image collection to copy from</param>
        /// <returns>A new ImageCollectionBuilder instance with existing ImageCollection data</returns>
        public static ImageCollectionBuilder NewUpdater(ImageCollection ImageCollection)
        {
            var builder = new ImageCollectionBuilder(ImageCollection);
            // A stored null or whitespace name makes this throw, so such a collection cannot be
            // opened for update.
            builder.WithName(ImageCollection.Name);
            builder.WithDescription(ImageCollection.Description);
            builder.WithThumbnailUrl(ImageCollection.ThumbnailUrl);
            // The project uid is copied as it is, including null.
            builder.WithProjectUid(ImageCollection.ProjectUid);
            return builder;
        }
    }
}

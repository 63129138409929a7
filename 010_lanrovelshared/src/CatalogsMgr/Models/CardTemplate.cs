using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Represents a card template stored in the catalog service.
  /// A card template defines the layout and structure for cards in a specific project.
  /// </summary>
  public class CardTemplate : CatalogEntry
  {
    /// <summary>
    /// Unique identifier of the project this card template belongs to.
    /// </summary>
    [JsonProperty("project_uid", Order = 15)]
    public string ProjectUid { get; set; } = string.Empty;

    /// <summary>
    /// Creates a new CardTemplate builder for constructing card template instances.
    /// </summary>
    /// <returns>A new CardTemplateBuilder instance.</returns>
    public static CardTemplateBuilder NewBuilder() => new CardTemplateBuilder();

    /// <summary>
    /// Creates a new CardTemplate builder initialized with values from an existing card template.
    /// Useful for updating existing card templates.
    /// </summary>
    /// <param name="CardTemplate">The existing card template to copy values from.</param>
    /// <returns>A new CardTemplateBuilder initialized with the existing card template's values.</returns>
    public static CardTemplateBuilder NewUpdater(CardTemplate CardTemplate)
    {
      // Copies only the UID, then replays fields through the setters, so WithName throws if the
      // existing template has a blank name. Access control, timestamps and manifest are reset to
      // defaults.
      var builder = new CardTemplateBuilder(CardTemplate);
      builder.WithName(CardTemplate.Name);
      builder.WithDescription(CardTemplate.Description);
      builder.WithThumbnailUrl(CardTemplate.ThumbnailUrl);
      builder.WithProjectUid(CardTemplate.ProjectUid);
      return builder;
    }

    /// <summary>
    /// Builder class for constructing CardTemplate instances using the fluent builder pattern.
    /// </summary>
    public class CardTemplateBuilder : ICatalogEntryBuilder<CardTemplate>
    {
      private readonly CardTemplate _CardTemplate;

      /// <summary>
      /// Initializes a new builder for creating a card template.
      /// </summary>
      public CardTemplateBuilder()
      {
        _CardTemplate = new CardTemplate();
      }

      /// <summary>
      /// Initializes a new builder from an existing card template.
      /// Only copies the UID, effectively creating a builder for updates while preserving history.
      /// </summary>
      /// <param name="existing">The existing card template to copy the UID from.</param>
      public CardTemplateBuilder(CardTemplate existing)
      {
        // Every other field starts from the CatalogEntry defaults, including a fresh access
        // control and current timestamps.
        _CardTemplate = new CardTemplate { Uid = existing.Uid };
      }

      /// <summary>
      /// Sets the unique identifier for this card template.
      /// </summary>
      /// <param name="uid">The unique identifier.</param>
      /// <returns>The builder instance for method chaining.</returns>
      /// <exception cref="ArgumentNullException">Thrown when uid is null.</exception>
      public CardTemplateBuilder WithUid(string uid)
      {
        // Null is rejected, but empty or whitespace is accepted.
        _CardTemplate.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
        return this;
      }

      /// <summary>
      /// Sets the name for this card template.
      /// </summary>
      /// <param name="name">The card template name.</param>
      /// <returns>The builder instance for method chaining.</returns>
      /// <exception cref="ArgumentException">Thrown when name is null or whitespace.</exception>
      public CardTemplateBuilder WithName(string name)
      {
        if (string.IsNullOrWhiteSpace(name))
          throw new ArgumentException("Name cannot be null or whitespace", nameof(name));

        _CardTemplate.Name = name;
        return this;
      }

      /// <summary>
      /// Sets the description for this card template.
      /// </summary>
      /// <param name="description">The card template description.</param>
      /// <returns>The builder instance for method chaining.</returns>
      public CardTemplateBuilder WithDescription(string description)
      {
        // No validation; null is stored as given.
        _CardTemplate.Description = description;
        return this;
      }

      /// <summary>
      /// Sets the thumbnail URL for this card template.
      /// </summary>
      /// <param name="thumbnailUrl">The thumbnail URL.</param>
      /// <returns>The builder instance for method chaining.</returns>
      public CardTemplateBuilder WithThumbnailUrl(string thumbnailUrl)
      {
        // No validation; null is stored as given.
        _CardTemplate.ThumbnailUrl = thumbnailUrl;
        return this;
      }

      /// <summary>
      /// Sets the project UID for this card template.
      /// </summary>
      /// <param name="projectUid">The project unique identifier.</param>
      /// <returns>The builder instance for method chaining.</returns>
      public CardTemplateBuilder WithProjectUid(string projectUid)
      {
        // Not validated; an empty or null project UID is accepted.
        _CardTemplate.ProjectUid = projectUid;
        return this;
      }

      /// <summary>
      /// Builds and returns the CardTemplate instance.
      /// </summary>
      /// <returns>A new CardTemplate instance with the configured values.</returns>
      /// <exception cref="InvalidOperationException">Thrown when required properties are not set.</exception>
      public CardTemplate Build()
      {
        // Checked again here because a builder made with the parameterless constructor never calls
        // WithName.
        if (string.IsNullOrWhiteSpace(_CardTemplate.Name))
          throw new InvalidOperationException("Name is required. Use WithName() to set it.");

        // Returns the builder's own instance, not a copy; later With calls still change the built
        // template.
        return _CardTemplate;
      }
    }
  }
}

using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Represents app data stored in the catalog service.
  /// App data is typically used for app configuration or state.
  /// </summary>
  public class AppData : CatalogEntry
  {
    /// <summary>
    /// Type of app data. Recommended format: "p:appid:type"
    /// where appid is a 16-char hex string (e.g., "abc123def456ghij")
    /// and type can be brdinfo (board info), votedata (vote data), etc.
    /// 
    /// Examples:
    /// - "p:abc123def456ghij:brdinfo"     → app="abc123def456ghij", type="brdinfo"
    /// - "p:abc123def456ghij:votedata"    → app="abc123def456ghij", type="votedata"
    /// 
    /// If not following the "p:appid:type" format, the entire data type
    /// will be treated as the app identifier.
    /// </summary>
    [JsonProperty("data_type", Order = 15)]
    public string DataType { get; set; } = "";

    /// <summary>
    /// Creates a new AppData builder.
    /// </summary>
    /// <returns>A builder instance for fluent construction.</returns>
    public static AppDataBuilder NewBuilder() => new AppDataBuilder();

    /// <summary>
    /// Creates a builder for updating an existing AppData.
    /// </summary>
    /// <param name="AppData">The existing app data to update.</param>
    /// <returns>A builder pre-populated with the existing AppData's values.</returns>
    public static AppDataBuilder NewUpdater(AppData AppData)
    {
      // Copies only the UID, then replays fields through the setters, so WithName throws here if
      // the existing entry has a blank name. Access control, timestamps and manifest are not
      // carried over.
      var builder = new AppDataBuilder(AppData);
      builder.WithName(AppData.Name);
      builder.WithDescription(AppData.Description);
      builder.WithThumbnailUrl(AppData.ThumbnailUrl);
      builder.WithDataType(AppData.DataType);
      return builder;
    }

    /// <summary>
    /// Builder class for fluently constructing AppData instances.
    /// </summary>
    public class AppDataBuilder : ICatalogEntryBuilder<AppData>
    {
      private readonly AppData _AppData;

      /// <summary>
      /// Initializes a new AppData builder.
      /// </summary>
      public AppDataBuilder()
      {
        _AppData = new AppData();
      }

      /// <summary>
      /// Initializes a new AppData builder from an existing AppData.
      /// </summary>
      /// <param name="existing">The existing AppData to copy values from.</param>
      public AppDataBuilder(AppData existing)
      {
        // Only the UID is copied; every other field starts from the CatalogEntry defaults,
        // including a fresh access control and current timestamps.
        _AppData = new AppData { Uid = existing.Uid };
      }

      /// <summary>
      /// Sets the unique identifier for the AppData.
      /// </summary>
      /// <param name="uid">The unique identifier.</param>
      /// <returns>The builder instance for method chaining.</returns>
      /// <exception cref="ArgumentNullException">Thrown when uid is null.</exception>
      public AppDataBuilder WithUid(string uid)
      {
        // Null is rejected, but empty or whitespace is accepted.
        _AppData.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
        return this;
      }

      /// <summary>
      /// Sets the name of the AppData.
      /// </summary>
      /// <param name="name">The name of the AppData.</param>
      /// <returns>The builder instance for method chaining.</returns>
      /// <exception cref="ArgumentException">Thrown when name is null or whitespace.</exception>
      public AppDataBuilder WithName(string name)
      {
        if (string.IsNullOrWhiteSpace(name))
          throw new ArgumentException("Name cannot be null or whitespace", nameof(name));

        _AppData.Name = name;
        return this;
      }

      /// <summary>
      /// Sets the description of the AppData.
      /// </summary>
      /// <param name="description">The description.</param>
      /// <returns>The builder instance for method chaining.</returns>
      public AppDataBuilder WithDescription(string description)
      {
        // No validation; null is stored as given.
        _AppData.Description = description;
        return this;
      }

      /// <summary>
      /// Sets the thumbnail URL of the AppData.
      /// </summary>
      /// <param name="thumbnailUrl">The thumbnail URL.</param>
      /// <returns>The builder instance for method chaining.</returns>
      public AppDataBuilder WithThumbnailUrl(string thumbnailUrl)
      {
        // No validation; null is stored as given.
        _AppData.ThumbnailUrl = thumbnailUrl;
        return this;
      }

      /// <summary>
      /// Sets the data type of the AppData.
      /// </summary>
      /// <param name="dataType">The data type. Recommended format: "p:appid:type"</param>
      /// <returns>The builder instance for method chaining.</returns>
      public AppDataBuilder WithDataType(string dataType)
      {
        // Not checked against the p:appid:type format; any string, including null, is stored.
        _AppData.DataType = dataType;
        return this;
      }

      /// <summary>
      /// Creates the configured AppData instance.
      /// </summary>
      /// <returns>A new AppData instance with the configured values.</returns>
      /// <exception cref="InvalidOperationException">Thrown when required properties are not set.</exception>
      public AppData Build()
      {
        // Checked again here because a builder made with the parameterless constructor never calls
        // WithName.
        if (string.IsNullOrWhiteSpace(_AppData.Name))
          throw new InvalidOperationException("Name is required. Use WithName() to set it.");

        // Returns the builder's own instance, not a copy; further With calls after Build change
        // the returned object.
        return _AppData;
      }
    }
  }
}

using DORROVAN.Shared.Data.SFX;
using DORROVAN.Shared.Serialization.Converters;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Serialization;

/// <summary>
/// Newtonsoft.Json settings shared by every domain document the .NET stack reads
/// and writes (card efforts, ledger, settings, pool indices, atlas indices).
/// Every preset carries the primitive converters; polymorphic element, effect and
/// shape converters are added per preset.
/// </summary>
public static class JsonNetSettings
{
    private static JsonSerializerSettings Make(bool indented,
        params JsonConverter[] polymorphicConverters)
    {
        // Ignore loops and omit nulls on write; Replace makes read collections and objects new
        // instead of merging into defaults.
        var settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Include,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = indented ? Formatting.Indented : Formatting.None,
            Converters =
            {
                // Custom domain structs travel as plain component objects, not assembly-qualified
                // Newtonsoft metadata strings.
                new BlockColorConverter(),
                new LengthValueConverter(),
                new DORROVANVector2Converter(),
                new Vec3Converter()
            }
        };

        // Polymorphic converters are added after the primitive ones, so each preset lists only
        // what it needs.
        foreach (var converter in polymorphicConverters)
        {
            settings.Converters.Add(converter);
        }

        return settings;
    }

    /// <summary>Top-level document load/save (efforts, ledger, settings, shape factories).</summary>
    public static readonly JsonSerializerSettings Default = Make(
        indented: true,
        new CardElementDataConverter(),
        new LayerEffectDataConverter(),
        new ShapeDataConverter());

    /// <summary>Top-level save only (print spec — never polymorphic elements).</summary>
    public static readonly JsonSerializerSettings WriteOnly = Make(
        indented: true,
        new ShapeDataConverter());

    /// <summary>Nested/internal representation — effects and shapes embedded in parents.</summary>
    public static readonly JsonSerializerSettings SubElement = Make(
        indented: false,
        new LayerEffectDataConverter(),
        new ShapeDataConverter());

    /// <summary>
    /// Shape-subclass payload settings: no polymorphic converters (a CardElementData
    /// converter nested inside a shape would recurse). The custom primitive converters
    /// and the shared reference-loop, null and metadata handling are kept.
    /// </summary>
    public static readonly JsonSerializerSettings SubShape = Make(indented: false);
}

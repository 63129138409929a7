/*
 * Turns objects into JSON text and back with Newtonsoft.Json, choosing a shared JsonNetSettings
 * profile per call; the static Instance can be reused instead of constructing new serializers.
 */
using DORROVAN.Shared.Serialization;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Default IJsonSerializer backed by Newtonsoft.Json.
/// </summary>
public class NewtonsoftJsonSerializer : IJsonSerializer
{
    public static readonly NewtonsoftJsonSerializer Instance = new();

    public string Serialize<T>(T obj, bool prettyPrint = false)
    {
        // Pretty output uses the Default profile, the same one Deserialize reads with; compact
        // output uses WriteOnly.
        var settings = prettyPrint ? JsonNetSettings.Default : JsonNetSettings.WriteOnly;
        return JsonConvert.SerializeObject(obj, settings);
    }

    /// <summary>
    /// A JSON literal null comes back as null despite the non-nullable return type, since the !
    /// only suppresses the nullability warning.
    /// </summary>
    public T Deserialize<T>(string json)
        => JsonConvert.DeserializeObject<T>(json, JsonNetSettings.Default)!;
}

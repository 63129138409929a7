using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace lanrovel.shared.ClientServer;

/// <summary>
/// Property names in snake_case (names given in JsonProperty stay as written); dictionary keys
/// stay as they are.
/// </summary>
public class SnakeCaseContractResolver : DefaultContractResolver
{
    public SnakeCaseContractResolver()
    {
        NamingStrategy = new SnakeCaseNamingStrategy();
    }
}

/// <summary>
/// JSON on the wire: Newtonsoft with snake_case property names.
/// </summary>
public static class SnakeSerializer
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new SnakeCaseContractResolver()
    };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

    public static T? Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

    public static object? Deserialize(string json, Type type) => JsonConvert.DeserializeObject(json, type, Settings);
}

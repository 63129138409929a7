namespace DORROVAN.Shared.Services;

/// <summary>
/// JSON serializer the host may hand in; NewtonsoftJsonSerializer is the default.
/// </summary>
public interface IJsonSerializer
{
    string Serialize<T>(T obj, bool prettyPrint = false);
    T Deserialize<T>(string json);
}

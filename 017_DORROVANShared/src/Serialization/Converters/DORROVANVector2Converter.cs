/*
 * Writes a two-component vector as a JSON object with "x" and "y" fields, and reads one back by
 * scanning tokens until the object closes, filling only the components it finds.
 */
using DORROVAN.Shared.Data;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// DORROVANVector2 as a {"x","y"} object for shape 2D position/size/pivot wherever they
/// appear. Writes both components; on read, unknown properties are skipped and missing
/// components stay zero.
/// </summary>
public class DORROVANVector2Converter : JsonConverter<DORROVANVector2>
{
    public override void WriteJson(JsonWriter writer, DORROVANVector2 value, JsonSerializer serializer)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("x");
        writer.WriteValue(value.x);
        writer.WritePropertyName("y");
        writer.WriteValue(value.y);
        writer.WriteEndObject();
    }

    public override DORROVANVector2 ReadJson(
        JsonReader reader,
        Type objectType,
        DORROVANVector2 existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        // Starting from Zero leaves any absent component at 0, so {"y":2} reads as (0, 2).
        var data = DORROVANVector2.Zero;

        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.EndObject)
            {
                break;
            }

            if (reader.TokenType == JsonToken.PropertyName)
            {
                var propertyName = reader.Value?.ToString();
                // Moves onto the value token so the switch converts the number, not the property
                // name; names other than "x" and "y" fall through unused.
                reader.Read();

                switch (propertyName)
                {
                    // Convert.ToSingle accepts integer or floating tokens, so 3 reads as 3f.
                    case "x": data.x = Convert.ToSingle(reader.Value); break;
                    case "y": data.y = Convert.ToSingle(reader.Value); break;
                }
            }
        }

        return data;
    }
}

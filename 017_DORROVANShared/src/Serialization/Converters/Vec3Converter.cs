using Newtonsoft.Json;
using DORROVAN.Shared.Scene;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// JsonConverter for Vec3 that serializes as an object with individual x, y, z properties.
/// </summary>
public class Vec3Converter : JsonConverter<Vec3> {
	/// <summary>
	/// Write a Vec3 to JSON as an object: {"x": float, "y": float, "z": float}
	/// </summary>
	public override void WriteJson(JsonWriter writer, Vec3 value, JsonSerializer serializer) {
		writer.WriteStartObject();
		writer.WritePropertyName("x");
		writer.WriteValue(value.x);
		writer.WritePropertyName("y");
		writer.WriteValue(value.y);
		writer.WritePropertyName("z");
		writer.WriteValue(value.z);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Read a Vec3 from JSON object: {"x": float, "y": float, "z": float}
	/// </summary>
	public override Vec3 ReadJson(JsonReader reader, Type objectType, Vec3 existingValue, bool hasExistingValue, JsonSerializer serializer) {
		// Assumes the reader is on StartObject; missing components stay at the values they have in
		// Vec3.Zero.
		Vec3 result = Vec3.Zero;

		while (reader.Read()) {
			if (reader.TokenType == JsonToken.EndObject) break;
			if (reader.TokenType != JsonToken.PropertyName) continue;

			string prop = reader.Value?.ToString();
			reader.Read();

			switch (prop) {
				case "x":
					// Convert.ToSingle on a null token value gives 0.
					result.x = Convert.ToSingle(reader.Value);
					break;
				case "y":
					result.y = Convert.ToSingle(reader.Value);
					break;
				case "z":
					result.z = Convert.ToSingle(reader.Value);
					break;
			}
		}

		return result;
	}
}

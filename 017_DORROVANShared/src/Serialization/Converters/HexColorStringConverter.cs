using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// JsonConverter that serializes System.String properties as hex color strings ("#RRGGBBAA"),
/// and accepts "#RRGGBBAA" or a JSON object {r,g,b,a} as input.
/// </summary>
public class HexColorStringConverter : JsonConverter<string> {
	/// <summary>
	/// Write HexColorString to JSON. String properties are already hex color strings,
	/// so we write them directly as JSON strings.
	/// </summary>
	public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer) {
		// Simply write the string value as it's already in hex format
		writer.WriteValue(value);
	}

	/// <summary>
	/// Read HexColorString from JSON. Handles both:
	/// - Hex string format: "#RRGGBBAA"
	/// - DORROVANColor object format: { r: 1.0, g: 0.0, b: 0.0, a: 1.0 }
	/// </summary>
	public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.Null) {
			// Null keeps the existing value, or else uses opaque black.
			return existingValue ?? "#000000FF";
		}

		// If the value is already a hex string, return it as-is
		if (reader.TokenType == JsonToken.String) {
			// Strings are returned as they are, without any check that they are valid hex.
			return (string)reader.Value;
		}

		// If the value is a DORROVANColor object, convert it to a hex string
		if (reader.TokenType == JsonToken.StartObject) {
			var jObject = JObject.Load(reader);
			float r = jObject.Value<float>("r");
			float g = jObject.Value<float>("g");
			float b = jObject.Value<float>("b");
			float a = jObject.Value<float>("a");
			
			// Channels are rounded to the nearest step and clamped: 0.5 gives 128 (0x80), and 1.2
			// is clamped to 255.
			int rInt = Math.Clamp((int)(r * 255f + 0.5f), 0, 255);
			int gInt = Math.Clamp((int)(g * 255f + 0.5f), 0, 255);
			int bInt = Math.Clamp((int)(b * 255f + 0.5f), 0, 255);
			int aInt = Math.Clamp((int)(a * 255f + 0.5f), 0, 255);
			
			return $"#{rInt:X2}{gInt:X2}{bInt:X2}{aInt:X2}";
		}

		// Default to existing value or black
		return existingValue ?? "#000000FF";
	}
}

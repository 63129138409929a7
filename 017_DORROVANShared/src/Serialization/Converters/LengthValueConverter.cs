using DORROVAN.Shared.Data;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// JsonConverter for LengthValue struct to support backward compatibility.
/// Handles both legacy flat float serialization and new LengthValue object serialization.
/// </summary>
public class LengthValueConverter : JsonConverter<LengthValue> {
	/// <summary>
	/// Whether this converter can read JSON.
	/// </summary>
	public override bool CanRead => true;

	/// <summary>
	/// Whether this converter can write JSON.
	/// </summary>
	public override bool CanWrite => true;

	/// <summary>
	/// Writes a LengthValue to JSON. Always writes as a complete object: {"Value": float, "Unit": int}
	/// </summary>
	public override void WriteJson(JsonWriter writer, LengthValue value, JsonSerializer serializer) {
		// Write as an object: {"Value": float, "Unit": int}
		writer.WriteStartObject();
		writer.WritePropertyName("Value");
		writer.WriteValue(value.Value);
		writer.WritePropertyName("Unit");
		writer.WriteValue((int)value.Unit);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Reads a LengthValue from JSON. Supports both legacy flat float and new object format.
	/// </summary>
	public override LengthValue ReadJson(JsonReader reader, Type objectType, LengthValue existingValue, bool hasExistingValue, JsonSerializer serializer) {
		// Handle null values
		if (reader.TokenType == JsonToken.Null) {
			// Null, and any string that cannot be parsed, reads as 0 mm.
			return new LengthValue(0f, LengthUnit.Millimeters);
		}

		// Legacy format: plain numeric value (Integer or Float) - treat as millimeters
		if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float) {
			float rawLegacy = reader.Value == null ? 0f : Convert.ToSingle(reader.Value);
			return new LengthValue(rawLegacy, LengthUnit.Millimeters);
		}

		// Legacy JSON string format support: some older saves store LengthValue as strings.
		if (reader.TokenType == JsonToken.String) {
			string raw = reader.Value != null ? reader.Value.ToString() : string.Empty;
			if (!string.IsNullOrEmpty(raw)) {
				raw = raw.Trim();
				// Preferred explicit unit suffixes: "mm" or "%" (case-insensitive)
				if (raw.EndsWith("mm", StringComparison.OrdinalIgnoreCase)) {
					var numPart = raw.Substring(0, raw.Length - 2).Trim();
					// The invariant culture is tried first, then the current culture, so "12,5mm"
					// can still parse where a comma is the decimal mark.
					if (float.TryParse(numPart, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float mm)) return new LengthValue(mm, LengthUnit.Millimeters);
					if (float.TryParse(numPart, out mm)) return new LengthValue(mm, LengthUnit.Millimeters);
				}
				if (raw.EndsWith("%", StringComparison.OrdinalIgnoreCase)) {
					var numPart = raw.Substring(0, raw.Length - 1).Trim();
					// Percentages are stored as a fraction: "50%" becomes 0.5 Percentage.
					if (float.TryParse(numPart, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float pct)) return new LengthValue(pct * 0.01f, LengthUnit.Percentage);
					if (float.TryParse(numPart, out pct)) return new LengthValue(pct * 0.01f, LengthUnit.Percentage);
				}
				// If it's a plain numeric string, treat as millimeters
				if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float plain)) return new LengthValue(plain, LengthUnit.Millimeters);
			}
			// Default fallback
			return new LengthValue(0f, LengthUnit.Millimeters);
		}

		// New format: Complex object with Value and Unit properties (tolerant of property order/casing)
		float value = 0f;
		LengthUnit unit = LengthUnit.Millimeters;

		// Reads token by token until the object ends; keys may be in any order and missing keys
		// keep their 0 mm defaults.
		while (reader.Read()) {
			if (reader.TokenType == JsonToken.EndObject) break;
			if (reader.TokenType != JsonToken.PropertyName) continue;

			var prop = reader.Value?.ToString();
			// Move to the property value token before reading it
			reader.Read();

			// Both "Value"/"value" and "Unit"/"unit" casings are accepted.
			switch (prop) {
				case "Value":
					value = reader.Value == null ? 0f : Convert.ToSingle(reader.Value);
					break;
				case "Unit":
				case "unit":
					unit = ReadUnitToken(reader.Value);
					break;
				case "value":
					value = reader.Value == null ? 0f : Convert.ToSingle(reader.Value);
					break;
				// Only primitive values are skipped correctly here: a nested object or array value
				// is walked token by token, and its first EndObject ends the loop.
				default:
					// Unknown property — skip its value
					break;
			}
		}

		return new LengthValue(value, unit);
	}

	/// <summary>
	/// Converts a raw JSON token value into a <see cref="LengthUnit"/>, handling numeric, string, and unknown forms.
	/// </summary>
	/// <param name="tokenValue">The raw token value from the JSON reader.</param>
	/// <returns>The corresponding <see cref="LengthUnit"/>.</returns>
	private static LengthUnit ReadUnitToken(object tokenValue) {
		if (tokenValue == null) return LengthUnit.Millimeters;
		// A JSON integer arrives as a long; the number is cast without any check that it is a
		// defined unit.
		if (tokenValue is long lval) return (LengthUnit)lval;
		if (tokenValue is int ival) return (LengthUnit)ival;
		var s = tokenValue.ToString();
		if (string.IsNullOrEmpty(s)) return LengthUnit.Millimeters;
		s = s.Trim();
		// Numeric strings such as "1" are cast directly, before any name matching.
		if (int.TryParse(s, out int asInt)) return (LengthUnit)asInt;
		if (s.Equals("mm", StringComparison.OrdinalIgnoreCase) || s.Equals("millimeter", StringComparison.OrdinalIgnoreCase) || s.Equals("millimeters", StringComparison.OrdinalIgnoreCase)) return LengthUnit.Millimeters;
		if (s.Equals("%", StringComparison.OrdinalIgnoreCase) || s.Equals("percent", StringComparison.OrdinalIgnoreCase) || s.Equals("percentage", StringComparison.OrdinalIgnoreCase)) return LengthUnit.Percentage;
		if (Enum.TryParse<LengthUnit>(s, true, out var parsed)) return parsed;
		return LengthUnit.Millimeters;
	}
}

using DORROVAN.Shared.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shape = DORROVAN.Shared.Data.ShapeData;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// JsonConverter for ShapeData polymorphism. Handles deserialization and serialization
/// of ShapeData subclasses (RectangleData, PolygonData, CircleData) with a "Shape" discriminator.
/// </summary>
public class ShapeDataConverter : JsonConverter<Shape> {
	/// <summary>
	/// Shared JsonSerializer with the subshape settings for nested deserialization.
	/// </summary>
	private static readonly JsonSerializer s_subSerializer = JsonSerializer.Create(JsonNetSettings.SubShape);

	/// <summary>
	/// Write ShapeData to JSON, adding a "Shape" discriminator property.
	/// </summary>
	public override void WriteJson(JsonWriter writer, Shape value, JsonSerializer serializer) {
		if (value == null) {
			writer.WriteNull();
			return;
		}

		// Serialize using a subshape-configured serializer.
		var obj = JObject.FromObject(value, s_subSerializer);
		// The discriminator is placed first so that it leads the written object.
		obj.AddFirst(new JProperty("Shape", ShapeNameFor(value)));
		obj.WriteTo(writer);
	}

	/// <summary>
	/// Read ShapeData from JSON, determining the concrete type from the "Shape" discriminator.
	/// Defaults to RectangleData if discriminator is missing or unknown.
	/// </summary>
	public override Shape ReadJson(JsonReader reader, Type objectType, Shape existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.Null) {
			return null;
		}

		var jsonObject = JObject.Load(reader);

		// Determine shape by "Shape" discriminator; fallback to rect if absent

		var discriminator = jsonObject["Shape"]?.ToString();
		// With no discriminator, the type is inferred: Vertices wins over Radius, and anything
		// else is read as a rectangle.
		if (string.IsNullOrEmpty(discriminator)) {
			// If no discriminator provided, prefer polygon if Vertices present, circle if Radius present, else rect
			if (jsonObject["Vertices"] != null) {
				discriminator = "polygon";
			} else if (jsonObject["Radius"] != null) {
				discriminator = "circle";
			} else {
				discriminator = "rect";
			}
		}

		// Unknown discriminator values are read as RectangleData.
		return discriminator switch {
			"polygon" => jsonObject.ToObject<PolygonData>(s_subSerializer),
			"circle" => jsonObject.ToObject<CircleData>(s_subSerializer),
			_ => jsonObject.ToObject<RectangleData>(s_subSerializer)
		};
	}

	/// <summary>
	/// Returns the shape discriminator string for the given ShapeData instance.
	/// </summary>
	private static string ShapeNameFor(Shape value) => value switch {
		PolygonData => "polygon",
		CircleData => "circle",
		_ => "rect"
	};
}

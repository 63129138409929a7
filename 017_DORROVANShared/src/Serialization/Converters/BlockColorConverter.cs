/*
 * Converts BlockColor to and from JSON with Newtonsoft. WriteJson always emits the object form: a
 * nested Color with r, g, b, a, then the keyword, value, texture and reference-block ids,
 * ReferenceSlot as an integer, and ColorEntryRef only when it is valid. ReadJson accepts that
 * object form and older shapes: a JSON null, a hex string, or a flat r/g/b/a object. For the
 * object form it also moves legacy ColorSetRef and ColorEntryRef data into the keyword fields. No
 * state is kept between calls.
 */
using DORROVAN.Shared.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// JsonConverter for BlockColor that supports both the legacy format (hex string or color object)
/// and the new reference-based format (KeywordId / KeywordValueId / TextureGuid properties).
/// </summary>
public class BlockColorConverter : JsonConverter<BlockColor> {
	/// <summary>
	/// Write BlockColor to JSON. Now writes the full object format with reference fields.
	/// </summary>
	public override void WriteJson(JsonWriter writer, BlockColor value, JsonSerializer serializer) {
		writer.WriteStartObject();

		writer.WritePropertyName("Color");
		writer.WriteStartObject();
		writer.WritePropertyName("r"); writer.WriteValue(value.Color.r);
		writer.WritePropertyName("g"); writer.WriteValue(value.Color.g);
		writer.WritePropertyName("b"); writer.WriteValue(value.Color.b);
		writer.WritePropertyName("a"); writer.WriteValue(value.Color.a);
		writer.WriteEndObject();

		// KeywordId is written under the name "Attribute"; ReadJson looks for "Attribute" first
		// and then "KeywordId". Empty ids are written as JSON null, so after a round trip they
		// come back as null rather than "".
		writer.WritePropertyName("Attribute");
		if (string.IsNullOrEmpty(value.KeywordId))
			writer.WriteNull();
		else
			writer.WriteValue(value.KeywordId);

		writer.WritePropertyName("KeywordValueId");
		if (string.IsNullOrEmpty(value.KeywordValueId))
			writer.WriteNull();
		else
			writer.WriteValue(value.KeywordValueId);

		writer.WritePropertyName("TextureGuid");
		if (string.IsNullOrEmpty(value.TextureGuid))
			writer.WriteNull();
		else
			writer.WriteValue(value.TextureGuid);

		writer.WritePropertyName("ReferenceBlockId");
		if (string.IsNullOrEmpty(value.ReferenceBlockId))
			writer.WriteNull();
		else
			writer.WriteValue(value.ReferenceBlockId);

		writer.WritePropertyName("ReferenceSlot");
		// The slot is written as its integer value, while ReadJson also accepts an enum name.
		writer.WriteValue((int)value.ReferenceSlot);

		// When the reference is not valid the property is left out, and ReadJson then keeps
		// ColorEntryReference.Empty. Null ids are written as "", and ReadJson builds no structured
		// reference when ColorEntryId is empty.
		if (value.ColorEntryRef.IsValid) {
			writer.WritePropertyName("ColorEntryRef");
			writer.WriteStartObject();
			writer.WritePropertyName("ContainerType"); writer.WriteValue(value.ColorEntryRef.ContainerType.ToString());
			writer.WritePropertyName("ContainerId"); writer.WriteValue(value.ColorEntryRef.ContainerId ?? string.Empty);
			writer.WritePropertyName("ColorEntryId"); writer.WriteValue(value.ColorEntryRef.ColorEntryId ?? string.Empty);
			writer.WriteEndObject();
		}

		writer.WriteEndObject();
	}

	/// <summary>
	/// Read BlockColor from JSON. Supports multiple legacy and current formats.
	/// </summary>
	public override BlockColor ReadJson(JsonReader reader, Type objectType, BlockColor existingValue, bool hasExistingValue, JsonSerializer serializer) {
		// Handle null
		if (reader.TokenType == JsonToken.Null) {
			// A JSON null becomes plain white with no keyword or texture reference.
			return new BlockColor {
				Color = DORROVANColor.White,
				KeywordId = null,
				TextureGuid = null
			};
		}

		// Case 1: Old format - StringHex ("#RRGGBBAA")
		if (reader.TokenType == JsonToken.String) {
			// Worked example: "#FF8000" loses its "#" and has length 6, giving r = 255/255 = 1, g
			// = 128/255 ≈ 0.502, b = 0 and a = 1. Convert.ToInt32 throws on characters that are
			// not hex digits, and the empty catch then falls through to white. Any length other
			// than 6 or 8 also gives white.
			string hex = ((reader.Value as string) ?? string.Empty).Trim();
			if (hex.StartsWith("#")) hex = hex.Substring(1);
			if (hex.Length == 6 || hex.Length == 8) {
				try {
					float r = Convert.ToInt32(hex.Substring(0, 2), 16) / 255f;
					float g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255f;
					float b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
					float a = hex.Length == 8 ? Convert.ToInt32(hex.Substring(6, 2), 16) / 255f : 1f;
					return new BlockColor { Color = new DORROVANColor(r, g, b, a), KeywordId = null, TextureGuid = null };
				} catch { }
			}
			// fallback
			return new BlockColor { Color = DORROVANColor.White, KeywordId = null, TextureGuid = null };
		}

		var jObject = JObject.Load(reader);

		// Case 2: Old flat format where BlockColor was serialized as DORROVANColor { r,g,b,a }
		bool isFlatColorObject = jObject.ContainsKey("r") && jObject.ContainsKey("g") && jObject.ContainsKey("b") && jObject.ContainsKey("a");
		// These defaults are kept for any property that is missing or has the wrong token type.
		// ReferenceSlot falls back to Fill.
		string keywordId = null;
		string keywordValueId = null;
		string textureGuid = null;
		string referenceBlockId = null;
		ColorSlot referenceSlot = ColorSlot.Fill;
		ColorEntryReference colorEntryRef = ColorEntryReference.Empty;
		DORROVANColor color;
		// In the flat legacy shape only the colour is read, and every reference field stays at its
		// default.
		if (isFlatColorObject) {
			float r = jObject.Value<float>("r");
			float g = jObject.Value<float>("g");
			float b = jObject.Value<float>("b");
			float a = jObject.Value<float>("a");
			color = new DORROVANColor(r, g, b, a);
		} else {
			// Current format: { Color: {r,g,b,a}, Attribute, KeywordId, TextureGuid, ColorSetRef? }
			var colorToken = jObject["Color"];
			// If Color is missing or is not an object, the colour falls back to white, but the
			// reference fields are still read.
			if (colorToken != null && colorToken.Type == JTokenType.Object) {
				var cobj = (JObject)colorToken;
				float r = cobj.Value<float>("r");
				float g = cobj.Value<float>("g");
				float b = cobj.Value<float>("b");
				float a = cobj.Value<float>("a");
				color = new DORROVANColor(r, g, b, a);
			} else {
				color = DORROVANColor.White;
			}

			// Accept both "Attribute" (new name) and "KeywordId" (legacy) for the keyword reference.
			var attributeToken = jObject["Attribute"] ?? jObject["KeywordId"];
			if (attributeToken != null && attributeToken.Type == JTokenType.String)
				keywordId = attributeToken.Value<string>();

			var valueIdToken = jObject["KeywordValueId"];
			if (valueIdToken != null && valueIdToken.Type == JTokenType.String)
				keywordValueId = valueIdToken.Value<string>();

			var texToken = jObject["TextureGuid"];
			if (texToken != null && texToken.Type == JTokenType.String)
				textureGuid = texToken.Value<string>();

			var refBlockToken = jObject["ReferenceBlockId"];
			if (refBlockToken != null && refBlockToken.Type == JTokenType.String)
				referenceBlockId = refBlockToken.Value<string>();

			var refSlotToken = jObject["ReferenceSlot"];
			if (refSlotToken != null) {
				if (refSlotToken.Type == JTokenType.Integer) {
					referenceSlot = (ColorSlot)refSlotToken.Value<int>();
				} else if (refSlotToken.Type == JTokenType.String) {
					// Name matching ignores case. An unknown name leaves the slot at Fill.
					if (Enum.TryParse<ColorSlot>(refSlotToken.Value<string>(), true, out ColorSlot parsed))
						referenceSlot = parsed;
				}
			}

			// If a legacy ColorSetRef is present, map to Attribute keyword (Color).
			var colorSetRefToken = jObject["ColorSetRef"];
			var colorEntryRefToken = jObject["ColorEntryRef"];
			string colorSetId = null;
			if (colorSetRefToken != null && colorSetRefToken.Type == JTokenType.Object) {
				var csobj = (JObject)colorSetRefToken;
				// ColorSetId is used only as a fallback keyword id below.
				colorSetId = csobj.Value<string>("ColorSetId");
			}

			ColorContainerType containerType = ColorContainerType.None;
			string containerEntryContainerId = null;
			string containerEntryColorEntryId = null;
			if (colorEntryRefToken != null && colorEntryRefToken.Type == JTokenType.Object) {
				var cerObj = (JObject)colorEntryRefToken;
				string containerTypeStr = cerObj.Value<string>("ContainerType");
				containerEntryContainerId = cerObj.Value<string>("ContainerId");
				containerEntryColorEntryId = cerObj.Value<string>("ColorEntryId");
				// The container type is parsed only when there is an entry id to go with it, and
				// this parse is case-sensitive.
				if (!string.IsNullOrEmpty(containerEntryColorEntryId) && containerTypeStr != null) {
					Enum.TryParse<ColorContainerType>(containerTypeStr, out containerType);
				}
			}

			// A legacy ColorSetId fills the keyword only when neither "Attribute" nor "KeywordId"
			// supplied one.
			if (!string.IsNullOrEmpty(colorSetId) && string.IsNullOrEmpty(keywordId)) {
				keywordId = colorSetId;
			}

			if (!string.IsNullOrEmpty(containerEntryColorEntryId)) {
				// Example: ColorEntryRef { ContainerType: "ColorSet", ColorEntryId: "e1" } with no
				// KeywordValueId sets KeywordValueId to "e1" and leaves ColorEntryRef empty. If
				// KeywordValueId is already set, "e1" is dropped. ColorFolder and Unsorted keep
				// the full three-part reference instead. Any other container type keeps nothing.
				if (containerType == ColorContainerType.ColorSet && string.IsNullOrEmpty(keywordValueId)) {
					// Backward compatibility: migrate legacy ColorSet references into KeywordValueId.
					keywordValueId = containerEntryColorEntryId;
				} else if (containerType == ColorContainerType.ColorFolder || containerType == ColorContainerType.Unsorted) {
					// ColorFolder and Unsorted containers use the structured ref
					colorEntryRef = new ColorEntryReference {
						ContainerType = containerType,
						ContainerId = containerEntryContainerId,
						ColorEntryId = containerEntryColorEntryId
					};
				}
			}
		}

		// The hex and null cases return earlier, so this object is built only for the flat shape
		// and the object shape.
		return new BlockColor {
			Color = color,
			KeywordId = keywordId,
			KeywordValueId = keywordValueId,
			TextureGuid = textureGuid,
			ColorEntryRef = colorEntryRef,
			ReferenceBlockId = referenceBlockId,
			ReferenceSlot = referenceSlot
		};
	}
}

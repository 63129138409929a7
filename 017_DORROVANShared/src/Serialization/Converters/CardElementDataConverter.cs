using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Serialization.Converters;

/// <summary>
/// Polymorphic JSON converter for CardElementData that reads <c>BlockType</c> and
/// constructs the appropriate subclass (TextElementData, ImageElementData, etc).
/// </summary>
public class CardElementDataConverter : JsonConverter<CardElementData> {
	public override void WriteJson(JsonWriter writer, CardElementData value, JsonSerializer serializer) {
		// Explicit serialization: write the actual runtime type data via JsonConvert.SerializeObject with a fresh serializer
		if (value == null) {
			writer.WriteNull();
			return;
		}
		
		// For concrete types, serialize them explicitly using the WriteOnly settings.
		string json = JsonConvert.SerializeObject(value, value.GetType(), JsonNetSettings.WriteOnly);
		writer.WriteRawValue(json);
	}

	public override CardElementData ReadJson(JsonReader reader, Type objectType, CardElementData existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.Null) {
			return null;
		}

		// The whole element is loaded first, because the type has to be found, and legacy fields
		// rewritten, before the target subclass is chosen.
		var jsonObject = JObject.Load(reader);

		// Read BlockType
		JToken blockTypeToken = jsonObject["BlockType"];
		BlockType blockType;
		if (blockTypeToken == null) {
			// If BlockType is missing entirely, infer it from other properties
			blockType = InferBlockTypeFromProperties(jsonObject);
			// Add the inferred BlockType to the JSON object so subsequent calls (e.g., ToObject) work properly
			jsonObject["BlockType"] = (int)blockType;
		} else if (!Enum.TryParse<BlockType>(blockTypeToken.ToString(), out blockType)) {
			// If BlockType cannot be mapped to an enum, treat as undefined per policy
			blockType = BlockType.Undefined;
		}

		// Legacy plain numbers are turned into length objects before deserialization, so the
		// subclasses only ever see the object form.
		NormalizeLengthValueField(jsonObject, "PositionX");
		NormalizeLengthValueField(jsonObject, "PositionY");
		NormalizeLengthValueField(jsonObject, "Width");
		NormalizeLengthValueField(jsonObject, "Height");

		var quadrantSettingsArray = jsonObject["QuadrantSettings"] as JArray;
		if (quadrantSettingsArray != null) {
			foreach (var item in quadrantSettingsArray) {
				var qObj = item as JObject;
				if (qObj != null) {
					NormalizeLengthValueField(qObj, "PositionOffsetX");
					NormalizeLengthValueField(qObj, "PositionOffsetY");
				}
			}
		}

		// Create the appropriate concrete type and populate its data using blockType
		var result = CreateElementData(blockType, jsonObject);
		return result;
	}

	/// <summary>
	/// Factory method to create the appropriate element type.
	/// Override this method to customize or extend the deserialization behavior.
	/// </summary>
	/// <param name="blockType">The BlockType for the element</param>
	/// <param name="jsonObject">The JObject containing the element data; safe to inspect to identify element details</param>
	/// <returns>An instance of the appropriate CardElementData subclass</returns>
	protected virtual CardElementData CreateElementData(BlockType blockType, JObject jsonObject) {
		// Prepare a serializer that understands the polymorphic CardElementData type.
		var subSerializer = JsonSerializer.Create(JsonNetSettings.SubElement);

		// Determine concrete type from BlockType and deserialize accordingly.
		var element = blockType switch {
			BlockType.Text => (CardElementData)jsonObject.ToObject<TextElementData>(subSerializer),
			BlockType.Image => (CardElementData)jsonObject.ToObject<ImageElementData>(subSerializer),
			BlockType.Symbol => (CardElementData)jsonObject.ToObject<SymbolElementData>(subSerializer),
			BlockType.Number => (CardElementData)jsonObject.ToObject<NumberElementData>(subSerializer),
			BlockType.Group => (CardElementData)jsonObject.ToObject<GroupElementData>(subSerializer),
			BlockType.Layout => (CardElementData)jsonObject.ToObject<LayoutElementData>(subSerializer),
			BlockType.LandingPad => (CardElementData)jsonObject.ToObject<LandingPadElementData>(subSerializer),
			BlockType.Deck => (CardElementData)jsonObject.ToObject<DeckElementData>(subSerializer),
			BlockType.Dice => (CardElementData)jsonObject.ToObject<DiceElementData>(subSerializer),
			BlockType.Label => (CardElementData)jsonObject.ToObject<LabelElementData>(subSerializer),
			BlockType.Button => (CardElementData)jsonObject.ToObject<LabelElementData>(subSerializer),
			BlockType.PlayfieldImage => (CardElementData)jsonObject.ToObject<PlayfieldImageElementData>(subSerializer),
			BlockType.Grid => (CardElementData)jsonObject.ToObject<GridElementData>(subSerializer),
			BlockType.HexGrid => (CardElementData)jsonObject.ToObject<GridElementData>(subSerializer),
			BlockType.Track => (CardElementData)jsonObject.ToObject<TrackElementData>(subSerializer),
			BlockType.Cutout => (CardElementData)jsonObject.ToObject<CutoutElementData>(subSerializer),
			_ => (CardElementData)jsonObject.ToObject<UndefinedElementData>(subSerializer)
		};
		
		// Let the element finish its setup after deserialization.
		if (element != null) {
			element.OnAfterDeserialization();
		}
		return element;
	}
	/// <summary>
	/// Normalize fields where a LengthValue may be serialized as a number (legacy) or
	/// as an object {"Value":float, "Unit":int}. This helper ensures deserialization
	/// can handle both forms by converting numeric primitives into the object form.
	/// </summary>
	private static void NormalizeLengthValueField(JObject obj, string name) {
		if (obj == null) return;
		var token = obj[name];
		if (token == null) return;
		// Lowercase keys are renamed only when no capitalised key exists; when both exist, the
		// capitalised one is kept and the lowercase one is left in place.
		if (token is JObject tokenObj) {
			// normalize keys to uppercase V/U if items used lowercase
			if (tokenObj["Value"] == null && tokenObj["value"] != null) {
				tokenObj["Value"] = tokenObj["value"];
				tokenObj.Remove("value");
			}
			if (tokenObj["Unit"] == null && tokenObj["unit"] != null) {
				tokenObj["Unit"] = tokenObj["unit"];
				tokenObj.Remove("unit");
			}
			return;
		}
		// A bare number is taken as millimetres: 12.5 becomes {"Value":12.5,"Unit":Millimeters}.
		// Other token kinds are left unchanged.
		if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) {
			float fv = token.Type == JTokenType.Integer ? (int)token : (float)token;
			obj[name] = new JObject { ["Value"] = fv, ["Unit"] = (int)LengthUnit.Millimeters };
		}
	}
	
	/// <summary>
	/// Infers the BlockType from the presence of specific properties in an element.
	/// This is used for backward compatibility with older project files that didn't store BlockType.
	/// </summary>
	/// <param name="jsonObject">The JSON object representing the element</param>
	/// <returns>The inferred BlockType</returns>
	private static BlockType InferBlockTypeFromProperties(JObject jsonObject) {
		// Check for text-specific properties
		if (jsonObject["TextContent"] != null || jsonObject["FontSize"] != null || jsonObject["FontColor"] != null) {
			return BlockType.Text;
		}
		
		// Check for number-specific properties
		if (jsonObject["NumberContent"] != null || jsonObject["NumberColor"] != null) {
			return BlockType.Number;
		}

		// Image check BEFORE Symbol — ImageElementData has both TextureGuid and TintColor,
		// but SymbolElementData has TextureGuid + SvgFillColor (+ UseCustomSvgFillColor).
		// Checking TintColor first avoids misclassifying images as symbols.
		if (jsonObject["TextureGuid"] != null && jsonObject["TintColor"] != null) {
			return BlockType.Image;
		}

		// Check for symbol-specific properties (TextureGuid but no TintColor — symbols use SVG recolor)
		if (jsonObject["TextureGuid"] != null && (jsonObject["SvgFillColor"] != null || jsonObject["UseCustomSvgFillColor"] != null)) {
			return BlockType.Symbol;
		}
		
		// Default to undefined if we can't determine the type
		return BlockType.Undefined;
	}
}

/*
 * Serializes layer effects to JSON objects that carry a "__type" discriminator and, optionally,
 * millimeter distances tagged with "units":"mm". Reading works through a loaded JObject. It
 * resolves the type name from "__type", then from a "$type" class name, then from an "EffectType"
 * value. It converts tagged mm fields back to px, creates the matching subclass, and flattens any
 * gradient. The passed serializer then populates the object, and gradient-bearing results are
 * sanitized. The same distance-field helper and field table serve both directions, keyed by the
 * resolved type name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>
    /// JSON converter for LayerEffectData polymorphism.
    /// Writes a "__type" discriminator property and deserializes the correct subclass.
    /// </summary>
    public class LayerEffectDataConverter : JsonConverter<LayerEffectData>
    {
        /// <summary>
        /// Map of distance-bearing field names to mm, keyed by discriminator type name.
        /// All other fields (opacity, angle, position*, alphaValue, etc.) stay unchanged.
        /// </summary>
        private static readonly Dictionary<string, string[]> MmFieldsByType = new Dictionary<string, string[]>
        {
            ["DropShadow"] = new[] { "distance", "size" },
            ["InnerShadow"] = new[] { "distance", "size" },
            ["OuterGlow"] = new[] { "size" },
            ["InnerGlow"] = new[] { "size" },
            ["BevelEmboss"] = new[] { "size", "smoothing" },
            ["Contour"] = new[] { "size" }
        };

        /// <summary>
        /// Reading matches this marker's value case-insensitively, so "MM" is also treated as
        /// millimeters.
        /// </summary>
        private const string UnitsProperty = "units";
        private const string MmUnits = "mm";

        /// <summary>
        /// Only affects writing; reading honors a "units":"mm" marker whatever this flag is.
        /// </summary>
        private readonly bool _writeMmUnits;

        /// <summary>Default: writes native px with no unit marker.</summary>
        public LayerEffectDataConverter() : this(false) { }

        /// <param name="writeMmUnits">When true, converts distance fields from px-at-5ppmm to millimeters and adds "units":"mm".</param>
        public LayerEffectDataConverter(bool writeMmUnits)
        {
            _writeMmUnits = writeMmUnits;
        }

        public override void WriteJson(JsonWriter writer, LayerEffectData value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // A fresh default serializer is used instead of the passed one, so this converter is
            // not applied again to the same object and null properties are left out.
            var jo = JObject.FromObject(value, JsonSerializer.CreateDefault(new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            }));
            string typeName = GetTypeName(value.EffectType);
            // AddFirst places the discriminator before all other properties in the output.
            jo.AddFirst(new JProperty("__type", typeName));

            if (_writeMmUnits)
            {
                // Runs after the type name is known because the field list is keyed by it; for a
                // DropShadow with distance 10 and size 5 this writes 2 and 1.
                ConvertDistanceFields(jo, typeName, SfxUnits.PxToMm);
                jo[UnitsProperty] = MmUnits;
            }

            jo.WriteTo(writer);
        }

        /// <summary>
        /// Leaves the object untouched when the type is null or unlisted (ColorOverlay, for
        /// example). Absent fields and non-numeric tokens are skipped.
        /// </summary>
        private static void ConvertDistanceFields(JObject jo, string? typeName, Func<float, float> convert)
        {
            if (typeName == null || !MmFieldsByType.TryGetValue(typeName, out var fields))
                return;

            foreach (var field in fields)
            {
                var token = jo[field];
                if (token == null)
                    continue;

                // Integer tokens are converted too, so an integer 10 becomes the float 2 when
                // going to mm.
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    jo[field] = convert(token.Value<float>());
            }
        }

        public override LayerEffectData? ReadJson(JsonReader reader, Type objectType, LayerEffectData? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Loading the whole object lets the discriminator appear anywhere among the
            // properties.
            var jo = JObject.Load(reader);

            string? typeName = jo["__type"]?.Value<string>();

            // "$type" is tried before "EffectType"; if neither resolves, typeName stays null and
            // the switch below throws.
            if (typeName == null)
                typeName = ResolveFromDollarType(jo) ?? ResolveFromEffectTypeInt(jo);

            // Convert stored mm back to px before deserializing (distance fields are
            // in the same px-at-5-ppmm space the editor always works in).
            string? units = jo[UnitsProperty]?.Value<string>();
            // Undoes the write-side conversion, for example a stored size of 2 mm becomes 10 px.
            // The marker is then removed so it does not reach Populate.
            if (string.Equals(units, MmUnits, StringComparison.OrdinalIgnoreCase))
            {
                ConvertDistanceFields(jo, typeName, SfxUnits.MmToPx);
                jo.Remove(UnitsProperty);
            }

            LayerEffectData? result;
            // A null or unrecognized name reaches the default branch, and the exception message
            // shows the name in quotes.
            switch (typeName)
            {
                case "DropShadow":
                    result = new DropShadowData();
                    break;
                case "InnerShadow":
                    result = new InnerShadowData();
                    break;
                case "OuterGlow":
                    result = new OuterGlowData();
                    break;
                case "InnerGlow":
                    result = new InnerGlowData();
                    break;
                case "BevelEmboss":
                    result = new BevelEmbossData();
                    break;
                case "Contour":
                    result = new ContourData();
                    break;
                case "ColorOverlay":
                    result = new ColorOverlayData();
                    break;
                case "GradientOverlay":
                    result = new GradientOverlayData();
                    break;
                case "PatternOverlay":
                    result = new PatternOverlayData();
                    break;
                default:
                    throw new JsonException($"Unknown LayerEffectData type: '{typeName}'");
            }

            // Runs before Populate so the serializer sees the flat array shape rather than the
            // keyed form. It applies to any effect that has a "gradient" property.
            NormalizeGradientField(jo);
            serializer.Populate(jo.CreateReader(), result);

            // Normalize gradient keys to a valid form (ordering, bounds, tangents, fallback).
            if (result is GradientOverlayData gOverlay)
                gOverlay.SanitizeGradient();
            else if (result is ContourData contour)
                contour.SanitizeGradient();

            return result;
        }

        /// <summary>
        /// Converts a gradient stored as separate colorKeys/alphaKeys arrays into a flat
        /// {color, position, alpha} array. Alpha comes from the alpha key at the same position,
        /// falling back to the color key's own alpha. A non-object gradient, or one without a
        /// colorKeys array, is removed.
        /// </summary>
        private static void NormalizeGradientField(JObject jo)
        {
            // A missing or explicit null gradient is left as is. Any other non-object value is
            // dropped rather than passed to the serializer.
            var gradToken = jo["gradient"];
            if (gradToken == null || gradToken.Type == JTokenType.Null)
                return;
            if (gradToken.Type != JTokenType.Object)
            {
                jo.Remove("gradient");
                return;
            }

            var gradObj = (JObject)gradToken;
            if (gradObj["colorKeys"] is not JArray colorKeys)
            {
                jo.Remove("gradient");
                return;
            }
            var alphaKeys = gradObj["alphaKeys"] as JArray;

            // Alphas are matched by exact float position, so a key at 0.5 does not match one at
            // 0.5001. When positions repeat, the later alpha key wins.
            var alphaByPos = new Dictionary<float, float>();
            if (alphaKeys != null)
            {
                foreach (var ak in alphaKeys)
                {
                    float t = ak.Value<float>("t");
                    float a = ak.Value<float>("a");
                    alphaByPos[t] = a;
                }
            }

            var flat = new JArray();
            foreach (var ck in colorKeys)
            {
                float r = ck.Value<float>("r");
                float g = ck.Value<float>("g");
                float b = ck.Value<float>("b");
                float colorAlpha = ck.Value<float>("a");
                float t = ck.Value<float>("t");
                // With a color key at t=0.5 with a=1 and an alpha key at t=0.5 with a=0.3, alpha
                // is 0.3. Without that alpha key it falls back to 1. The nested color keeps its
                // own a either way.
                float alpha = alphaByPos.TryGetValue(t, out float matched) ? matched : colorAlpha;
                flat.Add(new JObject
                {
                    ["color"] = new JObject { ["r"] = r, ["g"] = g, ["b"] = b, ["a"] = colorAlpha },
                    ["position"] = t,
                    ["alpha"] = alpha
                });
            }
            // Replaces the object with the array; an empty colorKeys array yields an empty
            // gradient.
            jo["gradient"] = flat;
        }

        /// <summary>
        /// Takes the text before the first comma and then the last dotted segment, so
        /// "Ns.DropShadowData, Asm" gives "DropShadowData" and maps to "DropShadow". Unlisted class
        /// names give null.
        /// </summary>
        private static string? ResolveFromDollarType(JObject jo)
        {
            string? dollarType = jo["$type"]?.Value<string>();
            if (dollarType == null) return null;

            // "$type" looks like "DORROVAN.Shared.Data.SFX.DropShadowData, WelroTo" — strip namespace & assembly
            string className = dollarType.Split(',')[0].Trim();
            if (className.Contains('.'))
                className = className.Substring(className.LastIndexOf('.') + 1);

            return className switch
            {
                "DropShadowData" => "DropShadow",
                "InnerShadowData" => "InnerShadow",
                "OuterGlowData" => "OuterGlow",
                "InnerGlowData" => "InnerGlow",
                "BevelEmbossData" => "BevelEmboss",
                "ContourData" => "Contour",
                "ColorOverlayData" => "ColorOverlay",
                "GradientOverlayData" => "GradientOverlay",
                "PatternOverlayData" => "PatternOverlay",
                _ => null
            };
        }

        /// <summary>
        /// Accepts an integer only if it is a defined EffectType value, and a string that
        /// Enum.TryParse accepts. Any other token type yields null.
        /// </summary>
        private static string? ResolveFromEffectTypeInt(JObject jo)
        {
            var effectTypeToken = jo["EffectType"];
            if (effectTypeToken == null) return null;

            if (effectTypeToken.Type == JTokenType.Integer)
            {
                int val = effectTypeToken.Value<int>();
                if (Enum.IsDefined(typeof(EffectType), val))
                {
                    return GetTypeName((EffectType)val);
                }
            }
            else if (effectTypeToken.Type == JTokenType.String)
            {
                string? strVal = effectTypeToken.Value<string>();
                if (Enum.TryParse<EffectType>(strVal, out var parsed))
                {
                    return GetTypeName(parsed);
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by writing and by the EffectType fallback when reading, so discriminator strings
        /// stay the same in both directions. Unmapped values throw.
        /// </summary>
        private static string GetTypeName(EffectType type)
        {
            return type switch
            {
                EffectType.DropShadow => "DropShadow",
                EffectType.InnerShadow => "InnerShadow",
                EffectType.OuterGlow => "OuterGlow",
                EffectType.InnerGlow => "InnerGlow",
                EffectType.BevelEmboss => "BevelEmboss",
                EffectType.Contour => "Contour",
                EffectType.ColorOverlay => "ColorOverlay",
                EffectType.GradientOverlay => "GradientOverlay",
                EffectType.PatternOverlay => "PatternOverlay",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
    }
}

/*
 * Defines per-layer effect settings as serializable classes under one abstract base, plus a
 * gradient stop struct and a JSON serializer for effect lists. Each concrete class sets its
 * defaults in field initializers and constructors, reports a fixed EffectType, and clones itself
 * with a fresh id. Pixel values are stored in plain fields, while the JsonIgnore'd Mm properties
 * convert through SfxUnits on every get and set and hold no state of their own. Lists are written
 * and read through EffectDataSerializer, whose settings carry a LayerEffectDataConverter. Contour
 * and gradient overlay gradients can be repaired afterwards with SanitizeGradient.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data.SFX
{
    [Serializable]
    public abstract class LayerEffectData
    {
        /// <summary>
        /// A new GUID string is made for each constructed instance, and every Clone override
        /// replaces it, so a copy never shares its source's id.
        /// </summary>
        public string id = Guid.NewGuid().ToString();
        public bool enabled = true;
        /// <summary>
        /// Derived constructor bodies run after the base field initializers, so their values win
        /// here: drop shadow sets 0.5 and inner shadow 0.7, and the rest keep 1.
        /// </summary>
        public float opacity = 1f;

        /// <summary>
        /// Click "+" inserts defaults immediately; non-pattern effects need no asset picker.
        /// </summary>
        [JsonIgnore]
        public virtual bool CanApplyFromDefaults => true;

        /// <summary>
        /// This keeps the enum's default value unless a derived constructor assigns it: drop and
        /// inner shadow use Multiply, and inner glow uses Overlay.
        /// </summary>
        public BlendMode blendMode;

        public abstract EffectType EffectType { get; }
        /// <summary>
        /// Each override calls MemberwiseClone, which copies fields shallowly, and then assigns a
        /// new id. Classes holding a gradient list also copy that list so the two effects do not
        /// share it.
        /// </summary>
        public abstract LayerEffectData Clone();

        /// <summary>Human-readable name for logs or generic UI.</summary>
        public virtual string DisplayName => EffectType.ToString();

        /// <summary>When true, more than one instance of this type can be added per layer.</summary>
        public virtual bool SupportsMultipleInstances => false;
    }

    [Serializable]
    public class DropShadowData : LayerEffectData
    {
        public float noise = 0f;
        public float choke;
        public DORROVANColor color = new DORROVANColor(0f, 0f, 0f, 1f);
        public float distance = 2.5f;
        public float angle = 145f;
        public float size = 2.5f;
        public bool useGlobalLight = true;
        /// <summary>
        /// These assignments replace the base defaults, opacity 1 and the default blend mode, with
        /// the shadow's own.
        /// </summary>
        public DropShadowData()
        {
            blendMode = BlendMode.Multiply;
            opacity = 0.50f;
        }
        /// <summary>
        /// This is a millimetre view of distance: reading converts the stored pixels with
        /// SfxUnits.PxToMm, and writing converts back with MmToPx and overwrites distance. It is
        /// ignored by JSON, so only the pixel field is persisted.
        /// </summary>
        [JsonIgnore]
        public float DistanceMm
        {
            get => SfxUnits.PxToMm(distance);
            set => distance = SfxUnits.MmToPx(value);
        }

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        public override EffectType EffectType => EffectType.DropShadow;
        /// <summary>
        /// Overriding the base false lets a layer hold several drop shadows.
        /// </summary>
        public override bool SupportsMultipleInstances => true;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_drop_shadow");

        public override LayerEffectData Clone()
        {
            var d = (DropShadowData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }

        /// <summary>
        /// The angle in degrees is turned into radians, both cosine and sine are negated so the
        /// vector points opposite the angle, and the result is scaled by distance. With the
        /// defaults of 145° and 2.5, cos is about -0.819 and sin about 0.574, which gives roughly
        /// (2.048, -1.434).
        /// </summary>
        public DORROVANVector2 GetOffset()
        {
            float angleRad = angle * MathF.PI / 180f;
            float x = -MathF.Cos(angleRad);
            float y = -MathF.Sin(angleRad);
            return new DORROVANVector2(x, y) * distance;
        }
    }

    [Serializable]
    public class InnerShadowData : LayerEffectData
    {
        public float noise = 0f;
        public float distance = 0f;
        public DORROVANColor color = new DORROVANColor(0f, 0f, 0f, 1f);
        public float angle = 145f;
        public float size = 10f;
        public float choke = 0.05f;
        public bool useGlobalLight = true;
        /// <summary>
        /// Inner shadow pairs Multiply with a higher opacity than drop shadow: 0.7 against 0.5.
        /// </summary>
        public InnerShadowData()
        {
            blendMode = BlendMode.Multiply;
            opacity = 0.7f;
        }
        [JsonIgnore]
        public float DistanceMm
        {
            get => SfxUnits.PxToMm(distance);
            set => distance = SfxUnits.MmToPx(value);
        }

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        public override EffectType EffectType => EffectType.InnerShadow;
        public override bool SupportsMultipleInstances => true;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_inner_shadow");

        public override LayerEffectData Clone()
        {
            var d = (InnerShadowData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }

        /// <summary>
        /// This is the same computation as the drop shadow's. Because the default distance is 0,
        /// the offset stays (0, 0) whatever the angle until distance is changed.
        /// </summary>
        public DORROVANVector2 GetOffset()
        {
            float angleRad = angle * MathF.PI / 180f;
            float x = -MathF.Cos(angleRad);
            float y = -MathF.Sin(angleRad);
            return new DORROVANVector2(x, y) * distance;
        }
    }

    /// <summary>
    /// Outer glow sets no constructor defaults, so it keeps the base opacity of 1 and the default
    /// blend mode.
    /// </summary>
    [Serializable]
    public class OuterGlowData : LayerEffectData
    {
        public float noise = 0f;
        public DORROVANColor color = DORROVANColor.White;
        public float size = 7.5f;
        public float choke = 0.05f;

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        /// <summary>
        /// SupportsMultipleInstances is not overridden, so the base value of false allows only one
        /// outer glow per layer.
        /// </summary>
        public override EffectType EffectType => EffectType.OuterGlow;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_outer_glow");

        public override LayerEffectData Clone()
        {
            var d = (OuterGlowData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }
    }

    [Serializable]
    public class InnerGlowData : LayerEffectData
    {
        public float noise = 0f;
        public enum GlowSource { Center, Edge }
        public GlowSource source = GlowSource.Edge;
        public float choke = 0f;
        public DORROVANColor color = DORROVANColor.White;
        public float size = 5f;

        /// <summary>
        /// Only the blend mode is changed here, and opacity stays at the base value of 1.
        /// </summary>
        public InnerGlowData()
        {
            blendMode = BlendMode.Overlay;
        }

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        public override EffectType EffectType => EffectType.InnerGlow;
        public override bool SupportsMultipleInstances => true;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_inner_glow");

        public override LayerEffectData Clone()
        {
            var d = (InnerGlowData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }
    }

    /// <summary>
    /// Bevel keeps separate highlight and shadow blend modes, colors and opacities next to the base
    /// blendMode and opacity, and lightAngle and lightAltitude sit beside useGlobalLight.
    /// </summary>
    [Serializable]
    public class BevelEmbossData : LayerEffectData
    {
        public enum BevelStyle { InnerBevel, OuterBevel, Emboss, PillowEmboss, StrokeEmboss }
        public BevelStyle style = BevelStyle.InnerBevel;

        public enum BevelAspect { Smooth, ChiselHard, ChiselSoft }
        public BevelAspect aspect = BevelAspect.Smooth;

        public float depth = 100f;
        public float size = 5f;

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        public bool useGlobalLight = true;
        public float lightAngle = 120f;
        public float lightAltitude = 30f;

        public BlendMode highlightMode = BlendMode.Overlay;
        public DORROVANColor highlightColor = DORROVANColor.White;
        public float highlightOpacity = 0.5f;

        public BlendMode shadowMode = BlendMode.Multiply;
        public DORROVANColor shadowColor = new DORROVANColor(0.360784f, 0.227451f, 0.117647f, 1f);
        public float shadowOpacity = 0.75f;

        public float glossPower = 2f;
        public float specIntensity = 0.55f;

        public int specMode = 1;

        public float smoothing = 3f;

        /// <summary>
        /// This converts the same way as the SizeMm properties, here over the smoothing field.
        /// </summary>
        [JsonIgnore]
        public float SmoothingMm
        {
            get => SfxUnits.PxToMm(smoothing);
            set => smoothing = SfxUnits.MmToPx(value);
        }

        public override EffectType EffectType => EffectType.BevelEmboss;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_bevel_emboss");

        public override LayerEffectData Clone()
        {
            var d = (BevelEmbossData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }
    }

    /// <summary>
    /// fillType chooses which of color, gradient or pattern fields apply. GetPatternPath reports
    /// patternPath only when fillType is Pattern.
    /// </summary>
    [Serializable]
    public class ContourData : LayerEffectData
    {
        public float size = 3f;

        [JsonIgnore]
        public float SizeMm
        {
            get => SfxUnits.PxToMm(size);
            set => size = SfxUnits.MmToPx(value);
        }

        public enum StrokePosition { Outside, Inside, Center }
        public StrokePosition position = StrokePosition.Outside;

        public enum FillType { Color, Gradient, Pattern }
        public FillType fillType = FillType.Color;

        public DORROVANColor color = DORROVANColor.Black;
        /// <summary>
        /// Each instance gets its own new list from DefaultBlackToWhite, so instances never share a
        /// default gradient.
        /// </summary>
        public List<DORROVANGradientStop> gradient = DORROVANGradientStop.DefaultBlackToWhite();
        public string patternPath = "";
        public string patternDisplayName = "";
        public float widthCorrection = 1f;

        /// <summary>
        /// Repairs the gradient list in place. A null list or one with two or fewer stops is left
        /// untouched.
        /// </summary>
        public void SanitizeGradient()
        {
            DORROVANGradientStop.RepairConcatenatedDefaults(gradient);
        }

        public override EffectType EffectType => EffectType.Contour;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_contour");

        public override LayerEffectData Clone()
        {
            var d = (ContourData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            // Without this copy, MemberwiseClone would leave both effects pointing at one list.
            // With it, adding, removing or replacing stops in one copy leaves the other unchanged.
            d.gradient = new List<DORROVANGradientStop>(gradient);
            return d;
        }
    }

    [Serializable]
    public class ColorOverlayData : LayerEffectData
    {
        public DORROVANColor color = DORROVANColor.Red;

        public override EffectType EffectType => EffectType.ColorOverlay;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_color_overlay");

        public override LayerEffectData Clone()
        {
            var d = (ColorOverlayData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }
    }

    [Serializable]
    public class GradientOverlayData : LayerEffectData
    {
        public enum GradientStyle { Linear, Radial, Angle, Reflected, Diamond }

        public GradientStyle style = GradientStyle.Linear;
        public bool reverse = false;
        /// <summary>
        /// The default is a seven-stop rainbow with positions at sixths from 0 to 1, made as a new
        /// list per instance.
        /// </summary>
        public List<DORROVANGradientStop> gradient = DORROVANGradientStop.DefaultRainbow();
        public bool alignToLayer = true;
        public float scale = 100f;
        public float angle = 90f;

        public override EffectType EffectType => EffectType.GradientOverlay;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_gradient_overlay");

        public override LayerEffectData Clone()
        {
            var d = (GradientOverlayData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            d.gradient = new List<DORROVANGradientStop>(gradient);
            return d;
        }

        /// <summary>
        /// Applies the same in-place repair used by ContourData.
        /// </summary>
        public void SanitizeGradient()
        {
            DORROVANGradientStop.RepairConcatenatedDefaults(gradient);
        }
    }

    [Serializable]
    public class PatternOverlayData : LayerEffectData
    {
        public string patternPath = "";
        public string patternDisplayName = "";
        public float scale = 100f;
        public bool linkWithLayer = true;
        public float angle = 0f;

        public override EffectType EffectType => EffectType.PatternOverlay;
        public override bool SupportsMultipleInstances => true;
        public override string DisplayName => DORROVAN.Shared.Localization.Localizer.Get("sfx_effect_pattern_overlay");

        /// <summary>
        /// The default patternPath is empty, so a pattern overlay cannot be inserted from defaults
        /// until a path is set.
        /// </summary>
        [JsonIgnore]
        public override bool CanApplyFromDefaults => !string.IsNullOrEmpty(patternPath);

        public override LayerEffectData Clone()
        {
            var d = (PatternOverlayData)MemberwiseClone();
            d.id = Guid.NewGuid().ToString();
            return d;
        }
    }

    /// <summary>
    /// GetPatternPath returns a path only for a pattern overlay with a non-empty path, or a contour
    /// whose fillType is Pattern and whose path has length above 0. Any other input, including a
    /// null effect (the discard arm matches null), yields null.
    /// </summary>
    public static class LayerEffectPatternRefs
    {
        /// <summary>Path to a PNG used as an overlay/contour pattern, or null.</summary>
        public static string GetPatternPath(this LayerEffectData e) => e switch
        {
            PatternOverlayData p when !string.IsNullOrEmpty(p.patternPath) => p.patternPath,
            ContourData { fillType: ContourData.FillType.Pattern, patternPath: { Length: > 0 } } c
                => c.patternPath,
            _ => null,
        };
    }

    /// <summary>
    /// Stops are expected in rising position order: RepairConcatenatedDefaults treats any drop in
    /// position as the start of a new gradient.
    /// </summary>
    [Serializable]
    public struct DORROVANGradientStop
    {
        public DORROVANColor color;
        public float position;
        public float alpha;

        public DORROVANGradientStop(DORROVANColor color, float position, float alpha = 1f)
        {
            this.color = color;
            this.position = position;
            this.alpha = alpha;
        }

        /// <summary>
        /// A new list is built on each call, so callers may change it freely.
        /// </summary>
        public static List<DORROVANGradientStop> DefaultBlackToWhite() => new()
        {
            new DORROVANGradientStop(DORROVANColor.Black, 0f, 1f),
            new DORROVANGradientStop(DORROVANColor.White, 1f, 1f),
        };

        public static List<DORROVANGradientStop> DefaultRainbow() => new()
        {
            new DORROVANGradientStop(new DORROVANColor(1f, 0f, 0f, 1f), 0f, 1f),
            new DORROVANGradientStop(new DORROVANColor(1f, 0.5f, 0f, 1f), 1f / 6f, 1f),
            new DORROVANGradientStop(new DORROVANColor(1f, 1f, 0f, 1f), 1f / 3f, 1f),
            new DORROVANGradientStop(new DORROVANColor(0f, 0.8f, 0f, 1f), 0.5f, 1f),
            new DORROVANGradientStop(new DORROVANColor(0f, 0.4f, 1f, 1f), 2f / 3f, 1f),
            new DORROVANGradientStop(new DORROVANColor(0.29f, 0f, 0.51f, 1f), 5f / 6f, 1f),
            new DORROVANGradientStop(new DORROVANColor(0.56f, 0f, 1f, 1f), 1f, 1f),
        };

        /// <summary>
        /// Repairs JSON where two default gradients were serialized back-to-back into one array
        /// (e.g. rainbow positions 0…1 followed by black 0…1). Drops everything before the last
        /// position reset, as long as at least two stops remain.
        /// </summary>
        public static void RepairConcatenatedDefaults(List<DORROVANGradientStop> gradient)
        {
            if (gradient == null || gradient.Count <= 2)
                return;

            // Each pass finds the first place where position decreases and drops every stop before
            // it. Passes repeat, so with several concatenated gradients only the last segment is
            // kept.
            while (true)
            {
                int resetIndex = -1;
                for (int i = 1; i < gradient.Count; i++)
                {
                    if (gradient[i].position < gradient[i - 1].position)
                    {
                        resetIndex = i;
                        break;
                    }
                }

                // Example: rainbow positions 0 to 1 followed by black 0 and white 1 give nine
                // stops, and the reset is at index 7. 9 - 7 = 2, so indices 0 to 6 are removed,
                // and the next pass finds no reset. With [0, 0.5, 1, 0] the tail after index 3 has
                // one stop, so the list is left as is.
                if (resetIndex < 0 || gradient.Count - resetIndex < 2)
                    return;

                gradient.RemoveRange(0, resetIndex);
            }
        }
    }

    public static class EffectDataSerializer
    {
        /// <summary>
        /// With ObjectCreationHandling.Replace, Json.NET creates new lists instead of filling the
        /// ones made by field initializers, which would append read stops after the default
        /// gradient. NullValueHandling.Ignore leaves out null members on write and skips nulls on
        /// read, so initializer defaults stay in place.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new LayerEffectDataConverter() }
        };

        /// <summary>
        /// These settings match Settings except that the converter is constructed with true. They
        /// are chosen only by the Serialize overload when mmUnits is true.
        /// </summary>
        private static readonly JsonSerializerSettings MmSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new LayerEffectDataConverter(true) }
        };

        public static string Serialize(List<LayerEffectData> effects)
        {
            return JsonConvert.SerializeObject(effects, Settings);
        }

        /// <summary>
        /// Serializes with the mm-unit converter when <paramref name="mmUnits"/> is true.
        /// </summary>
        public static string Serialize(List<LayerEffectData> effects, bool mmUnits)
        {
            return JsonConvert.SerializeObject(effects, mmUnits ? MmSettings : Settings);
        }

        /// <summary>
        /// Deserialize never returns null: blank or whitespace input and a JSON null both yield an
        /// empty list. It always reads with Settings.
        /// </summary>
        public static List<LayerEffectData> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<LayerEffectData>();
            var result = JsonConvert.DeserializeObject<List<LayerEffectData>>(json, Settings);
            return result ?? new List<LayerEffectData>();
        }
    }
}

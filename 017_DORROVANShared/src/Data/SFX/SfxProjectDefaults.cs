using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>
    /// In-memory model of one project's user defaults file: at most one default per EffectType,
    /// stored as a versioned JSON wrapper ({"version":1,"effects":[...]}). The effects array
    /// reuses the effect wire format (__type-tagged). Entries whose discriminator is not
    /// recognized by this build are preserved verbatim across load/save so a newer build's
    /// data is never destroyed.
    /// </summary>
    public class SfxProjectDefaults
    {
        public const int CurrentVersion = 1;

        public int Version { get; set; } = CurrentVersion;

        public List<LayerEffectData> Effects { get; } = new List<LayerEffectData>();

        private readonly List<JToken> _unknownEntries = new List<JToken>();

        public LayerEffectData? GetDefaultFor(EffectType type)
        {
            foreach (var effect in Effects)
            {
                if (effect != null && effect.EffectType == type)
                    return effect;
            }
            return null;
        }

        public bool HasDefaultFor(EffectType type) => GetDefaultFor(type) != null;

        public void SetDefaultFor(LayerEffectData effect)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            RemoveDefaultFor(effect.EffectType); // at most one default per effect type
            var copy = effect.Clone();
            // The stored copy is always enabled, whatever the source effect's state.
            copy.enabled = true; // defaults are templates: they only apply when added enabled
            Effects.Add(copy);
        }

        public bool RemoveDefaultFor(EffectType type)
        {
            bool removed = false;
            // Walks backwards so RemoveAt does not skip entries, which removes any duplicates too.
            for (int i = Effects.Count - 1; i >= 0; i--)
            {
                if (Effects[i] != null && Effects[i].EffectType == type)
                {
                    Effects.RemoveAt(i);
                    removed = true;
                }
            }
            return removed;
        }

        public string ToJson()
        {
            // Known effects are written in mm and unknown entries are appended afterwards
            // unchanged, so entry order is not kept across a round-trip.
            var effectsArray = JArray.Parse(EffectDataSerializer.Serialize(new List<LayerEffectData>(Effects), true));
            foreach (var unknown in _unknownEntries)
                effectsArray.Add(unknown);

            var root = new JObject
            {
                ["version"] = Version,
                ["effects"] = effectsArray
            };
            return root.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>Parses a defaults file; unrecognized entries are kept for round-trip.
        /// Malformed files yield an empty model rather than throwing (a broken defaults file
        /// must not block the effect UI).</summary>
        public static SfxProjectDefaults FromJson(string? json)
        {
            var result = new SfxProjectDefaults();
            if (string.IsNullOrWhiteSpace(json)) return result;

            try
            {
                var root = JObject.Parse(json);
                result.Version = root.Value<int?>("version") ?? CurrentVersion;

                if (root["effects"] is JArray effectsArray)
                {
                    foreach (var entry in effectsArray)
                    {
                        try
                        {
                            // Each entry is parsed alone so one bad entry cannot discard the rest.
                            var parsedEffects = EffectDataSerializer.Deserialize("[" + entry.ToString(Newtonsoft.Json.Formatting.None) + "]");
                            var parsedEffect = parsedEffects.Count > 0 ? parsedEffects[0] : null;
                            // The first entry for a type wins; later duplicates are dropped and
                            // are not kept as unknown entries.
                            if (parsedEffect == null || result.HasDefaultFor(parsedEffect.EffectType))
                            {
                                if (parsedEffect == null)
                                    result._unknownEntries.Add(entry); // unrecognized discriminator: preserve verbatim
                                continue;
                            }
                            parsedEffect.enabled = true; // defaults are templates, never applied disabled
                            result.Effects.Add(parsedEffect);
                        }
                        catch (Exception)
                        {
                            result._unknownEntries.Add(entry);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure at the root resets to an empty model, including effects already
                // added.
                result.Effects.Clear();
                result._unknownEntries.Clear();
                result.Version = CurrentVersion;
            }

            return result;
        }
    }
}

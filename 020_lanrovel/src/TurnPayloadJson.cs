using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using lanrovel.plugins.models;

/// <summary>
/// Move ⇄ wire-format boundary for decision payloads. Serializes moves
/// with a resolver that leaves out properties still holding the value of a
/// freshly constructed instance.
/// </summary>
static class TurnPayloadJson
{
    public static string Serialize(MoveBase move)
    {
        return JsonConvert.SerializeObject(move, Settings);
    }

    internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        ContractResolver = new FreshDefaultsResolver()
    };

    /// <summary>
    /// Elides value-typed and string properties still at the initial value
    /// of a fresh instance. Only applies to types from the assembly that
    /// declares <see cref="MoveBase"/>; MoveType on moves and properties
    /// carrying [DefaultValue] are left alone.
    /// </summary>
    sealed class FreshDefaultsResolver : DefaultContractResolver
    {
        /// <summary>
        /// Holds one fresh instance per type, or null when none can be built. It is shared across
        /// threads, so a type's constructor may run more than once under contention.
        /// </summary>
        static readonly ConcurrentDictionary<Type, object?> Fresh = new ConcurrentDictionary<Type, object?>();
        static readonly Assembly ContractAssembly = typeof(MoveBase).Assembly;

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = base.CreateProperties(type, memberSerialization);
            // Types from other assemblies keep Newtonsoft's normal behaviour.
            if (type.Assembly != ContractAssembly) return props;
            var fresh = Fresh.GetOrAdd(type, CreateFresh);
            if (fresh == null) return props;
            foreach (var p in props)
            {
                // Explicit handling settings, write-only members and members without a getter are
                // left as configured.
                if (p.DefaultValueHandling.HasValue || p.ValueProvider == null || !p.Readable) continue;
                // MoveType is always written for moves, because NotationToMove needs it to pick
                // the concrete type even when it equals the fresh value.
                if (p.UnderlyingName == "MoveType" && typeof(MoveBase).IsAssignableFrom(type)) continue;
                if (p.AttributeProvider?.GetAttributes(typeof(DefaultValueAttribute), true).Count > 0) continue;
                object? value;
                // A getter that throws on a fresh instance leaves that property always serialized.
                try { value = p.ValueProvider.GetValue(fresh); }
                catch { continue; }
                // Only immutable-looking values are used as defaults. Reference values such as
                // lists are always written, since comparing against a shared fresh instance would
                // use reference equality.
                if (value == null || value.GetType().IsValueType || value is string)
                {
                    // Float/double: a DefaultValue of 0.0 would elide -0.0.
                    // Bit-compare.
                    if (value is float || value is double)
                    {
                        var provider = p.ValueProvider;
                        // For example, a fresh 0.0 stores bits 0, while -0.0 has the sign bit set,
                        // so -0.0 is still written. NaN payloads are kept exact the same way.
                        var initialBits = Bits(value);
                        p.ShouldSerialize = o =>
                        {
                            // If reading the value fails at write time, the property is serialized
                            // rather than dropped.
                            try { return Bits(provider.GetValue(o)) != initialBits; }
                            catch { return true; }
                        };
                    }
                    else
                    {
                        // Ignore drops values equal to this default on write. On read, a missing
                        // property leaves the constructor's value, so the round trip holds.
                        p.DefaultValue = value;
                        p.DefaultValueHandling = DefaultValueHandling.Ignore;
                    }
                }
            }
            return props;
        }

        static long Bits(object? v) =>
            v is float f ? BitConverter.SingleToInt32Bits(f) :
            v is double d ? BitConverter.DoubleToInt64Bits(d) : long.MinValue;

        static object? CreateFresh(Type type)
        {
            // Value types and strings yield null, which turns elision off for them as containers.
            if (type.IsAbstract || type.IsInterface || type.IsValueType || type == typeof(string)) return null;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes) == null) return null;
            // A constructor that throws disables elision for that type instead of failing
            // serialization.
            try { return Activator.CreateInstance(type); } catch { return null; }
        }
    }
}

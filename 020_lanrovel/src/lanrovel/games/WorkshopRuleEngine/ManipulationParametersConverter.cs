using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using lanrovel.plugins.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


/// <summary>
/// Reads manipulation parameters in either generation:
/// <list type="bullet">
/// <item>current concrete subclass, named by the "$type" marker,</item>
/// <item>legacy catch-all <see cref="ActionParameters"/> for a removed or unknown type name, with args read
/// as strings from the top level and from "Args"</item>
/// </list>
/// Writing is not supported (CanWrite = false) so serialization always produces the current shape.
/// </summary>
internal sealed class ManipulationParametersConverter : JsonConverter
{
    private static readonly Assembly Contracts = typeof(BaseManipulationParameters).Assembly;

    /// <summary>Parameter type names that no longer exist; matched by wire type name to fall back to the action path.</summary>
    private static readonly HashSet<string> Removed = new(StringComparer.Ordinal)
    {
        "DealBeloteParameters", "TakeContractPhase1Parameters", "FreeCellDoubleClickParameters",
        "FreeCellClickPlayParameters", "TicTacToeClickPlayParameters", "AlignFourClickPlayParameters",
        "DealAlignFourParameters", "SignalClickPlayParameters", "DealPokerParameters",
        "ReversiClickPlayParameters", "DealReversiParameters", "CheckersClickPlayParameters",
        "ChessClickPlayParameters", "DealCheckersParameters", "GomokuClickPlayParameters",
        "DealGomokuParameters", "MorpionClickPlayParameters", "DealMorpionParameters",
        "DealSimple6x6Parameters", "Simple6x6ClickPlayParameters", "MahjongClickPlayParameters",
        "DealMahjongParameters", "DealSimpleHexParameters", "SimpleHexClickPlayParameters",
    };

    // Only the base type itself is claimed, never any descendant.
    public override bool CanConvert(Type objectType) => objectType == typeof(BaseManipulationParameters);

    /// <summary>
    /// Serialization falls back to the default writer, so output is the concrete subclass shape.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;

        var jo = JObject.Load(reader);
        // A "$type" marker wins; ManipulationType is used only when it names a removed type, so
        // other values fall through to untyped reading.
        var type = ShortTypeName((string?)jo["$type"])
            ?? ((string?)jo["ManipulationType"] is { } declared && Removed.Contains(declared) ? declared : null);
        return Read(jo, type, serializer);
    }

    private static BaseManipulationParameters? Read(JObject jo, string? typeName, JsonSerializer serializer)
    {
        jo.Remove("$type"); // an unresolved legacy "$type" must not poison targeted deserialization
        // ActionParameters itself, or a named type that no longer resolves, is read as a legacy action.
        var resolved = Resolve(typeName);
        // A named type that does not resolve, including every removed name, is read as an
        // ActionParameters bag.
        if (resolved == typeof(ActionParameters) || (resolved == null && !string.IsNullOrEmpty(typeName)))
            return ToAction(jo);

        if (resolved == null) // no type marker at all
            return jo.ToObject<BaseManipulationParameters>();

        // Resolve only returns concrete subclasses, so the cast and a parameterless constructor
        // are required of each parameter type.
        var typed = (BaseManipulationParameters)Activator.CreateInstance(resolved)!;
        using var targeted = jo.CreateReader();
        // Populate reuses the caller's serializer settings for the chosen subclass.
        serializer.Populate(targeted, typed);
        return typed;
    }

    private static ActionParameters ToAction(JObject jo)
    {
        var nested = jo["Args"] as JObject;
        // Args is removed first so it is not also stored as one flattened top-level value.
        jo.Remove("Args");

        var action = ActionParameters.From(jo.Properties().Select(f => new KeyValuePair<string, string>(f.Name, Text(f.Value))));
        // Props in Args take precedence over same-named duplicates on the top level.
        if (nested != null)
            foreach (var f in nested.Properties())
                action.Args[f.Name] = Text(f.Value) ?? "";
        return action;
    }

    // Strings as their value, null as null, anything else as compact JSON text.
    private static string? Text(JToken v) =>
        v.Type == JTokenType.Null ? null :
        v.Type == JTokenType.String ? v.Value<string>() :
        v.ToString(Formatting.None);

    // "Pkg.Name, Assembly, Version=..., Culture=..." → "Name", even with an install-specific version.
    private static string? ShortTypeName(string? assemblyQualified)
    {
        if (string.IsNullOrEmpty(assemblyQualified)) return null;
        // The part before the first comma is the type name; e.g. "lanrovel.plugins.models.X, Asm"
        // gives "X".
        var typeName = assemblyQualified!.Split(',')[0].Trim();
        var dot = typeName.LastIndexOf('.');
        return dot < 0 ? typeName : typeName.Substring(dot + 1);
    }

    private static Type? Resolve(string? shortName)
    {
        if (string.IsNullOrEmpty(shortName)) return null;
        // Looked up in the contracts assembly only.
        var t = Contracts.GetType("lanrovel.plugins.models." + shortName!, false);
        // A name found elsewhere than the contracts assembly, not deriving from the base type, or
        // abstract resolves to null and so reads as a legacy action.
        return t != null && typeof(BaseManipulationParameters).IsAssignableFrom(t) && !t.IsAbstract ? t : null;
    }
}

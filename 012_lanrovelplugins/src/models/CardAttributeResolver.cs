/*
 * Parses a card's attribute JSON into name/index/value entries and turns them into numeric rank,
 * suit and color codes. ParseAttributes reads either a "_details" array of objects with n/i/l/v
 * keys or, without one, a flat object whose properties become entries with index -1. Every other
 * public method starts from that list. Resolve scans it once, keeping the last rank, suit and
 * color entry it meets, then derives color from the suit name when no color entry exists. The
 * Named helpers look up one caller-chosen attribute with the same value-first, index-fallback
 * parsing, and fall back to a full Resolve when the name is blank.
 */
namespace lanrovel.plugins.models;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Resolves the French-deck indexed OtherAttributes convention into semantic Rank /
/// Suit / Color. Attributes are matched by name ("Rank", "Suit", "Color"/"Colour").
/// The value is parsed first, as a word or digit ("Ace", "Heart", "7"). The index is
/// only a fallback when the value cannot be parsed. For Rank, the index is used only
/// within 1–13.
/// Color codes: 0 Black, 1 Red. Without a named color attribute, the color is
/// derived from the suit name.
/// </summary>
public static class CardAttributeResolver
{
    /// <summary>
    /// Index is -1 when the JSON gave no integer "i" or used the flat object form; ParseAttributes
    /// never puts null in Name or Value.
    /// </summary>
    public readonly record struct CardAttribute(string Name, int Index, string Value);

    /// <summary>
    /// Rank is 1–13, or 0 when unknown; Suit and Color are parsed codes or the raw attribute index;
    /// SuitName and ColorName keep the raw text unless the color was derived.
    /// </summary>
    public readonly record struct ResolvedCard(int Rank, int Suit, string SuitName, int Color, string ColorName);

    public static ResolvedCard Resolve(IReadOnlyList<CardAttribute>? attributes)
    {
        var rank = 0;
        // Suit and color start at -1 so the later steps can tell that nothing usable was found.
        var suit = -1;
        var suitName = "";
        var suitIndex = -1;
        var color = -1;
        var colorName = "";
        var hasExplicitNamedColor = false;

        if (attributes != null)
            foreach (var a in attributes)
            {
                if (IsName(a.Name, "rank"))
                    rank = ResolveRank(a.Index, a.Value);
                else if (IsName(a.Name, "suit"))
                {
                    suitName = a.Value ?? "";
                    suitIndex = a.Index;
                    var fromValue = ParseSuit(a.Value);
                    // The value wins over the index: {"n":"Suit","i":2,"l":"Hearts"} gives 1, not
                    // 2.
                    suit = fromValue >= 0 ? fromValue : a.Index;
                }
                else if (IsName(a.Name, "color") || IsName(a.Name, "colour"))
                {
                    hasExplicitNamedColor = true;
                    colorName = a.Value ?? "";
                    var fromValue = ParseColor(a.Value);
                    // An unparsable value falls back to the index, which may be -1.
                    color = fromValue >= 0 ? fromValue : a.Index;
                }
            }

        // Any color entry, even an unparsable one, blocks this: "Diamonds" derives 1 and "Red"
        // only when no color entry was seen.
        if (!hasExplicitNamedColor)
        {
            var derived = ColorFromSuitName(suitName);
            if (derived >= 0)
            {
                color = derived;
                colorName = derived == 0 ? "Black" : "Red";
            }
        }

        // A card with no usable suit entry resolves to 0, the Spades code.
        if (suit < 0)
            suit = suitIndex >= 0 ? suitIndex : 0;

        return new ResolvedCard(rank, suit, suitName, color, colorName);
    }

    public static ResolvedCard ResolveCard(string? otherAttributesJson) =>
        Resolve(ParseAttributes(otherAttributesJson));

    /// <summary>
    /// Returns the first entry whose trimmed name matches case-insensitively; null means absent,
    /// while "" means present but empty.
    /// </summary>
    public static string? AttrLabel(string? otherAttributesJson, string name)
    {
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, name)) return a.Value;
        return null;
    }

    /// <summary>
    /// A matching entry without an "i" key still returns -1, not the default.
    /// </summary>
    public static int AttrIndex(string? otherAttributesJson, string name, int defaultValue = -1)
    {
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, name)) return a.Index;
        return defaultValue;
    }

    /// <summary>
    /// A blank name uses Resolve, where the last "rank" entry wins; otherwise the first entry with
    /// that name is used, and 0 means missing or outside 1–13.
    /// </summary>
    public static int RankOfNamed(string? otherAttributesJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return ResolveCard(otherAttributesJson).Rank;
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, propertyName))
                return ResolveRank(a.Index, a.Value);
        return 0;
    }

    /// <summary>
    /// Unlike Resolve, a missing attribute gives -1, and an unparsable value gives its raw index.
    /// </summary>
    public static int SuitOfNamed(string? otherAttributesJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return ResolveCard(otherAttributesJson).Suit;
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, propertyName))
            {
                var fromValue = ParseSuit(a.Value);
                return fromValue >= 0 ? fromValue : a.Index;
            }
        return -1;
    }

    public static int ColorOfNamed(string? otherAttributesJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return ResolveCard(otherAttributesJson).Color;
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, propertyName))
            {
                var fromValue = ParseColor(a.Value);
                return fromValue >= 0 ? fromValue : a.Index;
            }
        return -1;
    }

    /// <summary>
    /// Plain integers come first with no range limit, so "20" gives 20; "Queen" gives 12; then any
    /// index of 0 or more, else the default.
    /// </summary>
    public static int NumberOfNamed(string? otherAttributesJson, string propertyName, int defaultValue = 0)
    {
        if (string.IsNullOrWhiteSpace(propertyName)) propertyName = "Rank";
        foreach (var a in ParseAttributes(otherAttributesJson))
            if (IsName(a.Name, propertyName))
            {
                if (int.TryParse((a.Value ?? "").Trim(), out var n)) return n;
                var rank = ParseRank(a.Value);
                if (rank > 0) return rank;
                return a.Index >= 0 ? a.Index : defaultValue;
            }
        return defaultValue;
    }

    /// <summary>
    /// Empty input and "{}" return an empty list; malformed JSON or a non-string "n" or "l" is
    /// swallowed by the catch, leaving only the entries read so far.
    /// </summary>
    public static List<CardAttribute> ParseAttributes(string? otherAttributesJson)
    {
        var result = new List<CardAttribute>();
        if (string.IsNullOrEmpty(otherAttributesJson) || otherAttributesJson == "{}")
            return result;
        try
        {
            using var doc = JsonDocument.Parse(otherAttributesJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return result;

            // When "_details" is an array, the flat properties are ignored entirely.
            if (root.TryGetProperty("_details", out var details)
                && details.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in details.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var name = item.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "";
                    // Entries without a name can't be matched, so they are skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    var index = item.TryGetProperty("i", out var i) && i.TryGetInt32(out var idx) ? idx : -1;
                    var value = item.TryGetProperty("l", out var l) ? l.GetString() ?? "" : "";
                    // The "l" label is preferred; a non-string "v" such as 7 is kept as its JSON
                    // text "7".
                    if (string.IsNullOrEmpty(value) && item.TryGetProperty("v", out var v))
                        value = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
                    result.Add(new CardAttribute(name, index, value));
                }
                return result;
            }

            foreach (var p in root.EnumerateObject())
            {
                // In the flat form, a non-array "_details" property is skipped rather than turned
                // into an entry.
                if (p.NameEquals("_details")) continue;
                var value = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
                result.Add(new CardAttribute(p.Name, -1, value));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Only the attribute name is trimmed; the semantic name must already be exact apart from case.
    /// </summary>
    private static bool IsName(string? name, string semantic) =>
        !string.IsNullOrEmpty(name) && string.Equals(name.Trim(), semantic, StringComparison.OrdinalIgnoreCase);

    private static int ResolveRank(int index, string? value)
    {
        var fromValue = ParseRank(value);
        if (fromValue > 0) return fromValue;
        // Falls back to the index only within the 1–13 rank range.
        return index is >= 1 and <= 13 ? index : 0;
    }

    /// <summary>
    /// Words are matched in upper case, then numbers are tried: "7" gives 7, "king" gives 13, "14"
    /// and "0" give 0.
    /// </summary>
    public static int ParseRank(string? rs)
    {
        if (string.IsNullOrWhiteSpace(rs)) return 0;
        var t = rs.Trim().ToUpperInvariant();

        switch (t)
        {
            case "ACE" or "ONE" or "AS" or "UN" or "A": return 1;
            case "JACK" or "VALET" or "J" or "V": return 11;
            case "DAME" or "QUEEN" or "D" or "Q": return 12;
            case "ROI" or "KING" or "K" or "R": return 13;
            case "TWO" or "DEUX": return 2;
            case "THREE" or "TROIS": return 3;
            case "FOUR" or "QUATRE": return 4;
            case "FIVE" or "CINQ": return 5;
            case "SIX": return 6;
            case "SEPT" or "SEVEN": return 7;
            case "HUIT" or "EIGHT": return 8;
            case "NINE" or "NEUF": return 9;
            case "TEN" or "DIX": return 10;
        }
        return int.TryParse(t, out var asNum) && asNum is >= 1 and <= 13 ? asNum : 0;
    }

    /// <summary>
    /// Lower-cases and strips one trailing "s", so "Hearts" becomes "heart" and gives 1; unmatched
    /// text goes to a substring search.
    /// </summary>
    public static int ParseSuit(string? ss)
    {
        if (string.IsNullOrWhiteSpace(ss)) return -1;
        var t = ss.Trim().ToLowerInvariant();
        // The length check keeps a lone "s" from becoming empty.
        if (t.Length > 1 && t.EndsWith("s", StringComparison.Ordinal))
            t = t[..^1];
        switch (t)
        {
            case "spade" or "pique" or "♠": return 0;
            case "heart" or "coeur" or "cœur" or "♥": return 1;
            case "club" or "trefle" or "trèfle" or "♣": return 2;
            case "diamond" or "carreau" or "♦": return 3;
        }
        return SuitInSymbolName(t);
    }

    /// <summary>
    /// The array order matches the suit codes 0–3, so the array position is the result.
    /// </summary>
    private static readonly string[] SuitWords = ["spade", "heart", "club", "diamond"];

    /// <summary>
    /// Returns a code only when exactly one suit word occurs: "red_heart" gives 1, "spade_heart"
    /// gives -1.
    /// </summary>
    private static int SuitInSymbolName(string name)
    {
        var found = -1;
        for (var i = 0; i < SuitWords.Length; i++)
            if (name.Contains(SuitWords[i], StringComparison.Ordinal))
            {
                if (found >= 0) return -1;
                found = i;
            }
        return found;
    }

    /// <summary>
    /// Only this fixed set of words and hex strings is recognised, compared after trimming and
    /// lower-casing; anything else gives -1.
    /// </summary>
    public static int ParseColor(string? cs)
    {
        if (string.IsNullOrWhiteSpace(cs)) return -1;
        return cs.Trim().ToLowerInvariant() switch
        {
            "black" or "noir" or "#000000" or "#1a1a1a" => 0,
            "rouge" or "#c2121e" or "#c01818" or "red" => 1,
            _ => -1,
        };
    }

    /// <summary>
    /// Spades and clubs map to 0 (black), hearts and diamonds to 1 (red), and unparsable names to
    /// -1.
    /// </summary>
    public static int ColorFromSuitName(string? suitName) => ParseSuit(suitName) switch
    {
        0 or 2 => 0,
        1 or 3 => 1,
        _ => -1,
    };

    /// <summary>
    /// Codes outside 0–3 give "", which callers can test for emptiness.
    /// </summary>
    public static string SuitName(int suit) => suit switch
    {
        0 => "Spades",
        1 => "Hearts",
        2 => "Clubs",
        3 => "Diamonds",
        _ => "",
    };
}

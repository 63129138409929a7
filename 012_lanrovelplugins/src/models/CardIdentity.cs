namespace lanrovel.plugins.models;

/// <summary>
/// Convenience accessors for a Card's French-deck identity.
/// All resolution delegates to <see cref="CardAttributeResolver"/>.
/// </summary>
public static class CardIdentity
{
    /// <summary>
    /// Each accessor reparses the JSON, so read several values through one ResolveCard call when
    /// speed matters.
    /// </summary>
    public static int RankOf(this Card c) =>
        CardAttributeResolver.ResolveCard(c.OtherAttributes).Rank;

    /// <summary>Rank from the attribute with this <c>Name</c>, e.g. "Rank" / "Number".</summary>
    public static int RankOf(this Card c, string propertyName) =>
        CardAttributeResolver.RankOfNamed(c.OtherAttributes, propertyName);

    public static int SuitOf(this Card c, string propertyName) =>
        CardAttributeResolver.SuitOfNamed(c.OtherAttributes, propertyName);

    public static int ColorOf(this Card c, string propertyName) =>
        CardAttributeResolver.ColorOfNamed(c.OtherAttributes, propertyName);

    public static int NumberOf(this Card c, string propertyName, int defaultValue = 0) =>
        CardAttributeResolver.NumberOfNamed(c.OtherAttributes, propertyName, defaultValue);

    /// <summary>0 Spades, 1 Hearts, 2 Clubs, 3 Diamonds. -1 if unknown.</summary>
    public static int SuitOf(this Card c) =>
        CardAttributeResolver.ResolveCard(c.OtherAttributes).Suit;

    /// <summary>0 Black, 1 Red. -1 if unknown.</summary>
    public static int ColorOf(this Card c) =>
        CardAttributeResolver.ResolveCard(c.OtherAttributes).Color;

    /// <summary>DisplayName if set, otherwise e.g. "5 of Hearts", otherwise "?".</summary>
    public static string NameOf(this Card c)
    {
        if (!string.IsNullOrEmpty(c.DisplayName)) return c.DisplayName;
        var r = RankOf(c);
        var s = SuitOf(c);
        // Rank 0 and ranks above 13 give "", so the name becomes "?".
        var rn = r switch { 1 => "A", 11 => "J", 12 => "Q", 13 => "K",
                            >= 2 and <= 10 => r.ToString(), _ => "" };
        var sn = CardAttributeResolver.SuitName(s);
        return rn.Length == 0 || sn.Length == 0 ? "?" : $"{rn} of {sn}";
    }

    public static int AttrInt(this Card c, string name, int defaultValue = 0)
    {
        var v = CardAttributeResolver.AttrLabel(c.OtherAttributes, name);
        // Reads the label only, not the index. A missing or non-numeric label returns
        // defaultValue.
        return !string.IsNullOrEmpty(v) && int.TryParse(v.Trim(), out var n) ? n : defaultValue;
    }

    public static int AttrIndex(this Card c, string name, int defaultValue = -1) =>
        CardAttributeResolver.AttrIndex(c.OtherAttributes, name, defaultValue);

    public static string? AttrLabel(this Card c, string name) =>
        CardAttributeResolver.AttrLabel(c.OtherAttributes, name);
}

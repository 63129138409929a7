namespace lanrovel.plugins.models;

/// <summary>
/// The address of a line end, as written into a line card's "from"/"to" payload keys.
/// </summary>
public readonly record struct AnchorAddress(string Address)
{
    public override string ToString() => Address ?? "";
}

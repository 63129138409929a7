namespace DORROVAN.Shared.Data;

/// <summary>
/// Discriminator for the per-slot value union on <see cref="ColorEntryDefinition"/>.
///
/// <para>
/// <b>Mixing rules:</b> every slot on the same ColorSide must be a single kind - no
/// Solid/Gradient/Multitone mixing inside one side. Different sides of the same
/// keyword may differ in kind (a flat-fill stock side plus a patterned stock side is
/// fine); slots within a side may differ in scalar shape (e.g. an Outline with just
/// Color while the Fill uses a radial gradient).
/// </para>
/// </summary>
public enum ColorEntryKind
{
    /// <summary>BlockColor - single fixed color. The legacy ColorKeyword shape.</summary>
    Solid,

    /// <summary>A single color with a transparency gradient. No color change allowed.</summary>
    Gradient,

    /// <summary>Two-or-more-stop color ramps across cell/board coordinates.</summary>
    Multitone
}

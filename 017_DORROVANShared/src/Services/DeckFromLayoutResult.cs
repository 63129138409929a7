using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Outcome of creating a deck from a layout; pairs with <see cref="DeckFromLayoutStatus"/>.
///
/// <para>All state accessors (<see cref="TemplatePath"/>,
/// <see cref="Template"/>, <see cref="Manifest"/>) are nullable; callers must gate
/// access by checking <see cref="DeckExists"/> or <see cref="HasLayout"/> first.
/// Both carry <c>[MemberNotNullWhen]</c> so the compiler narrows after the guard.
/// Use the static factories to construct an instance.</para>
/// </summary>
public sealed class DeckFromLayoutResult
{
    public DeckFromLayoutStatus Status { get; }
    public string? DeckPath { get; }
    public IReadOnlyList<string> RenamedFields { get; }
    public string? TemplatePath { get; }
    public CardDefinition? Template { get; }
    public KeywordManifest? Manifest { get; }

    /// <summary>
    /// Card geometry of the project the helper read. Absent when nothing was written.
    /// </summary>
    public CardSizeData? CardSize { get; }

    private DeckFromLayoutResult(
        DeckFromLayoutStatus status,
        string? deckPath,
        IReadOnlyList<string>? renamedFields,
        string? templatePath,
        CardDefinition? template,
        KeywordManifest? manifest,
        CardSizeData? cardSize)
    {
        Status = status;
        DeckPath = deckPath;
        // RenamedFields is never null; absent input becomes an empty list.
        RenamedFields = renamedFields ?? Array.Empty<string>();
        TemplatePath = templatePath;
        Template = template;
        Manifest = manifest;
        CardSize = cardSize;
    }

    /// <summary>True when <see cref="DeckPath"/> and <see cref="CardSize"/> are populated.</summary>
    [MemberNotNullWhen(true, nameof(DeckPath), nameof(CardSize))]
    public bool DeckExists => DeckPath != null && CardSize != null;

    /// <summary>
    /// True when all of <see cref="DeckPath"/>, <see cref="TemplatePath"/>,
    /// <see cref="Template"/>, <see cref="Manifest"/> are populated.
    /// </summary>
    [MemberNotNullWhen(true, nameof(DeckPath), nameof(TemplatePath), nameof(Template), nameof(Manifest))]
    public bool HasLayout => DeckPath != null && TemplatePath != null && Template != null && Manifest != null;

    /// <summary>
    /// With no deck path or card size, both DeckExists and HasLayout are false.
    /// </summary>
    public static DeckFromLayoutResult NothingWritten(DeckFromLayoutStatus status = DeckFromLayoutStatus.Failed)
        => new(status, null, null, null, null, null, null);

    /// <summary>
    /// Template and manifest stay null, so HasLayout is false while DeckExists is true.
    /// </summary>
    public static DeckFromLayoutResult WithoutLayout(
        string deckPath,
        CardSizeData cardSize,
        string? templatePath = null,
        IReadOnlyList<string>? renamedFields = null)
        => new(DeckFromLayoutStatus.DeckWithoutLayout, deckPath, renamedFields, templatePath, null, null, cardSize);

    /// <summary>
    /// cardsMissing changes only the status; all layout members are still populated, so HasLayout
    /// is true either way.
    /// </summary>
    public static DeckFromLayoutResult WithLayout(
        string deckPath,
        string templatePath,
        CardDefinition template,
        KeywordManifest manifest,
        CardSizeData cardSize,
        bool cardsMissing = false,
        IReadOnlyList<string>? renamedFields = null)
        => new(cardsMissing
                ? DeckFromLayoutStatus.WithLayoutButCardsMissing
                : DeckFromLayoutStatus.WithLayout,
            deckPath, renamedFields, templatePath, template, manifest, cardSize);
}

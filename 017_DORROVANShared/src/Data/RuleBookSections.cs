using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Helpers for the Rule Book sections: the static taxonomy of section ids and their
/// wire-stable JSON ids, the two-level hierarchy (a Rules group header with five
/// children) and which sections are stored in <see cref="RuleBookDocument"/>.
///
/// File shape:
/// <code>
/// {
///   "schema_version": 1,
///   "sections": {
///     "game_box": { "html": "&lt;p&gt;...&lt;/p&gt;" },
///     "game_setup": { ... },
///     ... (sections without content can be omitted)
///   }
/// }
/// </code>
/// </summary>
public static class RuleBookSections
{
    /// <summary>
    /// All defined rule-book sections in display order. Includes the Rules group header,
    /// its five rich-text children, and Glossary.
    /// </summary>
    public static readonly RuleBookSectionId[] All =
    {
        RuleBookSectionId.GameBox,
        RuleBookSectionId.GameSetup,
        RuleBookSectionId.Rules,
        RuleBookSectionId.Goal,
        RuleBookSectionId.TurnOrder,
        RuleBookSectionId.LegalActions,
        RuleBookSectionId.Victory,
        RuleBookSectionId.Scoring,
        RuleBookSectionId.Glossary,
    };

    /// <summary>
    /// The children of the Rules group, in display order.
    /// </summary>
    public static readonly RuleBookSectionId[] RulesChildren =
    {
        RuleBookSectionId.Goal,
        RuleBookSectionId.TurnOrder,
        RuleBookSectionId.LegalActions,
        RuleBookSectionId.Victory,
        RuleBookSectionId.Scoring,
    };

    /// <summary>The top-level sections in display order.</summary>
    public static readonly RuleBookSectionId[] TopLevel =
    {
        RuleBookSectionId.GameBox,
        RuleBookSectionId.GameSetup,
        RuleBookSectionId.Rules,
        RuleBookSectionId.Glossary,
    };

    /// <summary>Children of the Rules group, or empty for any other section.</summary>
    public static IReadOnlyList<RuleBookSectionId> ChildrenOf(RuleBookSectionId section)
        => section == RuleBookSectionId.Rules ? RulesChildren : Array.Empty<RuleBookSectionId>();

    /// <summary>True for group headers with no content of their own.
    /// Currently only <see cref="RuleBookSectionId.Rules"/>.</summary>
    public static bool IsGroupHeader(RuleBookSectionId section)
        => section == RuleBookSectionId.Rules;

    /// <summary>Maps any section — top-level or child — to its top-level owner.</summary>
    public static RuleBookSectionId TopLevelOwnerOf(RuleBookSectionId section)
    {
        // Only the five Rules children map upward; every other section, including Rules itself, is
        // its own owner.
        var idx = Array.IndexOf(RulesChildren, section);
        return idx >= 0 ? RuleBookSectionId.Rules : section;
    }

    /// <summary>All sections except group headers, in display order.</summary>
    public static IEnumerable<RuleBookSectionId> ContentBearing()
    {
        // Walks All so the result keeps display order; only the Rules header is skipped.
        foreach (var s in All)
        {
            if (IsGroupHeader(s)) continue;
            yield return s;
        }
    }

    /// <summary>Maps a section enum to its canonical JSON id. Wire-stable: do not change
    /// without bumping the rule_book document schema_version.</summary>
    public static string ToId(RuleBookSectionId section) => section switch
    {
        RuleBookSectionId.GameBox => "game_box",
        RuleBookSectionId.GameSetup => "game_setup",
        RuleBookSectionId.Rules => "rules",
        RuleBookSectionId.Goal => "goal",
        RuleBookSectionId.TurnOrder => "turn_order",
        RuleBookSectionId.LegalActions => "legal_actions",
        RuleBookSectionId.Victory => "victory",
        RuleBookSectionId.Scoring => "scoring",
        RuleBookSectionId.Glossary => "glossary",
        _ => throw new ArgumentOutOfRangeException(nameof(section), section, "Unknown rule book section"),
    };

    /// <summary>
    /// Inverse of <see cref="ToId"/>. Returns false for unknown ids; matches are
    /// case-sensitive.
    /// </summary>
    public static bool TryParse(string id, out RuleBookSectionId section)
    {
        // Linear scan over the nine sections; an id absent from All, or differing in case, is
        // rejected.
        foreach (var s in All)
        {
            if (string.Equals(ToId(s), id, StringComparison.Ordinal))
            {
                section = s;
                return true;
            }
        }

        // On failure section is the enum default, so callers must check the return value rather
        // than the out value.
        section = default;
        return false;
    }

    /// <summary>True for sections that store their html in the rule_book document.
    /// False for:
    ///   - the Rules group header (no own html);
    ///   - Goal — backed by the gameRules asset rather than by the document;
    ///   - Glossary — lives in the keyword manifest, not the document.</summary>
    public static bool IsStoredInDocument(RuleBookSectionId section)
        => !IsGroupHeader(section) && !IsBackedByGameRulesAsset(section) && section != RuleBookSectionId.Glossary;

    /// <summary>True for Goal — the one rules sub-section whose html lives in the gameRules
    /// asset rather than the rule_book document.</summary>
    public static bool IsBackedByGameRulesAsset(RuleBookSectionId section)
        => section == RuleBookSectionId.Goal;

    /// <summary>True for sections whose body is rich text: every section except the
    /// glossary and group headers.</summary>
    public static bool IsRichText(RuleBookSectionId section)
        => section != RuleBookSectionId.Glossary && !IsGroupHeader(section);
}

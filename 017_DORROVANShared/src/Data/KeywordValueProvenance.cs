using System.Globalization;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Provenance for <em>resulting keyword value sets</em>: where numeric card values came from.
///
/// <para>
/// <b>Why this exists.</b> Values authored from recollection rather than from the project's
/// rulebook were saved without a word (issue #2576).
/// </para>
/// </summary>
public static class KeywordValueProvenance
{
    /// <summary>Fewest distinct integers for a numeric deck, and how many integers each
    /// non-integer value must be outnumbered by.</summary>
    private const int MinIntegersPerStray = 4;

    /// <summary>Where a write DECLARES its numbers came from. Wire names in <see cref="Parse"/>.</summary>
    public enum DeclaredSource
    {
        Undeclared,
        RuleBook,
        User,
        None,
    }

    public static DeclaredSource Parse(string? provenance)
    {
        if (string.IsNullOrWhiteSpace(provenance)) return DeclaredSource.Undeclared;
        // Spaces and hyphens become underscores, so "rule book", "Rule-Book" and "rule_book" all
        // map to RuleBook; anything unknown is Undeclared.
        return provenance.Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_") switch
        {
            "rule_book" or "rulebook" or "document" or "rules" => DeclaredSource.RuleBook,
            "the_user" or "user" or "prompt" => DeclaredSource.User,
            "none" or "memory" or "recall" => DeclaredSource.None,
            _ => DeclaredSource.Undeclared,
        };
    }

    /// <summary>
    /// Undeclared and any other value render as a label rather than a wire name, so Parse of it
    /// gives Undeclared again.
    /// </summary>
    public static string ToWire(DeclaredSource source) => source switch
    {
        DeclaredSource.RuleBook => "rule_book",
        DeclaredSource.User => "user",
        DeclaredSource.None => "none",
        _ => "(not declared)",
    };

    /// <summary>
    /// <paramref name="ruleBookFinding"/> is the rulebook check's disagreement, <c>null</c> when
    /// the values agree; <paramref name="ruleBookStatesARange"/> tells whether a rulebook
    /// states a value range at all.
    /// </summary>
    public static Notice? Evaluate(string? projectUid, string? keywordName, IReadOnlyList<string>? values,
        DeclaredSource declared, KeywordValueRuleBookCheck.Finding? ruleBookFinding, bool ruleBookStatesARange)
    {
        if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(keywordName)) return null;
        // Value sets that do not read as a numeric deck get no notice whatever their declared
        // source.
        if (!TryReadNumericDeck(values, out var count, out var min, out var max)) return null;

        // DISAGREEMENT OUTRANKS AGREEMENT. A claim that contradicts the rulebook must be
        // reported even when the declared source is `user` or `rule_book`.
        if (ruleBookStatesARange)
        {
            // When a rulebook states a range only its agreement matters: a declared source never
            // turns a disagreement into silence.
            if (ruleBookFinding == null) return null; // agrees — nothing to say
            return new Notice
            {
                ProjectUid = projectUid,
                KeywordName = keywordName,
                ValueCount = count,
                AuthoredMin = min,
                AuthoredMax = max,
                Declared = declared,
                StatedMin = ruleBookFinding.StatedMin,
                StatedMax = ruleBookFinding.StatedMax,
                Kind = NoticeKind.DisagreesWithStatedRange,
            };
        }

        // Reached only when no rulebook states a range; a user declaration is then taken at its
        // word and gives no notice.
        var kind = declared switch
        {
            DeclaredSource.User => (NoticeKind?)null,
            DeclaredSource.RuleBook => NoticeKind.ContradictsRuleBook,
            DeclaredSource.None => NoticeKind.Recalled,
            _ => NoticeKind.Undeclared,
        };
        if (kind == null) return null;

        return new Notice
        {
            ProjectUid = projectUid,
            KeywordName = keywordName,
            ValueCount = count,
            AuthoredMin = min,
            AuthoredMax = max,
            Declared = declared,
            Kind = kind.Value,
        };
    }

    /// <summary>
    /// The won't-save verdict for a numeric deck, or <c>null</c> to save.
    /// </summary>
    public static string? Refuse(string? keywordName, IReadOnlyList<string>? values,
        DeclaredSource declared, bool ruleBookStatesARange, Gate? gate)
    {
        // No gate means no conversational state to judge by, so the write is always allowed.
        if (gate == null) return null;
        if (!TryReadNumericDeck(values, out var count, out var min, out var max)) return null;

        // A user declaration frees the write only when a question really was answered in this
        // conversation.
        if (declared == DeclaredSource.User && gate.UserAnsweredAQuestion) return null;

        // CONTRADICTION. The only stated range is one this conversation wrote into the rulebook
        // itself, and no question was answered — citing it back is the recollection again.
        bool contradiction = ruleBookStatesARange && gate.AssistantWroteARange && !gate.UserAnsweredAQuestion;
        if (ruleBookStatesARange && !contradiction) return null; // states, and the caller read the same thing

        if (contradiction)
            return "Error: nothing was written. The only place this project states a value range is " +
                   "text YOU wrote into its rulebook on this same conversation, so citing it back is the " +
                   "recollection again with one extra step — and it has left the user's project asserting " +
                   "something they never told you. Take it out if they did not. " + AskInstruction;

        // Reached when no rulebook states a range and the user route did not apply, so the message
        // names why the declared source fails.
        return $"Error: nothing was written. This project's rulebook does not say what values are on " +
               $"the cards, so there is nothing here to author '{keywordName}' from — and the {count} values " +
               $"this call carries ({min}…{max}) would be a deck recalled from the game's name, which is the " +
               $"defect issue #2576 was filed for. " +
               declared switch
               {
                   DeclaredSource.RuleBook => "You passed provenance='rule_book', but NEITHER rulebook store states " +
                                              "a value range, so that claim is not true. ",
                   DeclaredSource.None => "You passed provenance='none', i.e. these are your own recollection of " +
                                          "the game. ",
                   DeclaredSource.User => "You passed provenance='user', but no question has been answered on " +
                                          "this conversation — so nobody has told you this. ",
                   _ => "No provenance was declared. ",
               } + AskInstruction;
    }

    /// <summary>
    /// The instruction carried by a refusal: ask the user a plain question about their game,
    /// rather than about tools or provenance, and do not retry the identical call.
    /// </summary>
    public const string AskInstruction =
        "Ask the user, with the ask_user tool. Make it a plain question about THEIR game with 2-4 concrete " +
        "options and a way to say something else — for example question: \"What numbers are on the cards " +
        "in your deck?\", options: [\"-2 to 12\", \"A different range\", \"I am not sure\"]. When they " +
        "answer, call add_keyword_values again with the values they gave and provenance='user'. Do NOT retry " +
        "this call unchanged, do NOT author the deck from memory, do NOT write the values into the rulebook " +
        "yourself and then cite them back (that is the same recollection with one extra step, and it leaves " +
        "the project asserting something the user never said), and do NOT ask them anything about tools, " +
        "scripts or provenance — ask about their game.";

    public static string Advice(Notice notice)
    {
        var lead = $"PROVENANCE: '{notice.KeywordName}' now holds {notice.ValueCount} integer values " +
                   $"({notice.AuthoredMin}…{notice.AuthoredMax}). ";

        // Any kind not listed, including Undeclared, falls to the last arm.
        var what = notice.Kind switch
        {
            NoticeKind.ContradictsRuleBook =>
                "You declared provenance='rule_book', but NEITHER rulebook store states a value range — so that claim cannot be true. " +
                "Re-read the Rule Book (GetRuleBook / get_rule_book) and the game-rules doc (get_outline → get_section); " +
                "if it really is silent, ask the user and re-author with provenance='user'.",
            NoticeKind.Recalled =>
                "You declared provenance='none', i.e. these came from your own knowledge of the game rather than from this project. " +
                "That is exactly the defect issue #2576 was filed for.",
            NoticeKind.DisagreesWithStatedRange =>
                $"A rulebook store states {notice.StatedMin}…{notice.StatedMax}, which these values do not match.",
            _ =>
                "No provenance was declared and NEITHER rulebook store states a value range, so nothing in this project says where " +
                "these numbers came from. Pass provenance='rule_book' only when you read them out of a document, " +
                "'user' when the user stated them, 'none' when they are your own.",
        };

        return "PROVENANCE-NOTICE: " + lead + what + " " +
               "The values WERE saved — this is a report, not a rejection. Say plainly, in your reply, where these numbers " +
               "actually came from rather than restating them as fact, and put the answer into the project's rulebook so it " +
               "stops being a guess.";
    }

    /// <summary>
    /// Whether <paramref name="values"/> is shaped like a numeric deck, and the span it
    /// carries. The count is the distinct integers plus the distinct non-integer values.
    /// </summary>
    public static bool TryReadNumericDeck(IReadOnlyList<string>? values, out int count, out int min, out int max)
    {
        count = 0;
        min = 0;
        max = 0;
        if (values == null || values.Count == 0) return false;

        var distinct = new HashSet<int>();
        var stray = new HashSet<string>(StringComparer.Ordinal);
        int lo = int.MaxValue;
        int hi = int.MinValue;

        foreach (var raw in values)
        {
            // Empty entries are ignored outright; other non-integers are kept, trimmed, as
            // distinct stray values.
            if (string.IsNullOrEmpty(raw)) continue;
            var value = raw.Trim();
            if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            {
                stray.Add(value);
                continue;
            }
            // Repeats neither raise the count nor move the bounds.
            if (!distinct.Add(n)) continue;
            if (n < lo) lo = n;
            if (n > hi) hi = n;
        }

        // At least four distinct integers are needed before a set reads as a deck.
        if (distinct.Count < MinIntegersPerStray) return false;
        // Each stray needs four integers behind it: 8 integers allow 2 strays, and a third makes
        // it not a deck.
        if (stray.Count * MinIntegersPerStray > distinct.Count) return false;

        // For example "1","2","2","3","4","x" gives 4 distinct integers plus 1 stray, count 5,
        // range 1…4.
        count = distinct.Count + stray.Count;
        min = lo;
        max = hi;
        return true;
    }

    /// <summary>Whether the values themselves carry the claim — no keyword name needed.</summary>
    public static bool LooksLikeANumericDeck(IReadOnlyList<string>? values) =>
        TryReadNumericDeck(values, out _, out _, out _);

    public sealed class Notice
    {
        public required string ProjectUid { get; init; }
        public required string KeywordName { get; init; }
        public required int ValueCount { get; init; }
        public required int AuthoredMin { get; init; }
        public required int AuthoredMax { get; init; }
        public required DeclaredSource Declared { get; init; }
        public required NoticeKind Kind { get; init; }
        /// <summary>
        /// Set only for DisagreesWithStatedRange, from the rulebook finding; null for every other
        /// kind.
        /// </summary>
        public int? StatedMin { get; init; }
        public int? StatedMax { get; init; }
    }

    /// <summary>What the authoring act needs to know to refuse one without re-deriving it.</summary>
    /// <remarks>
    /// <b>Conversational state, never persisted.</b> <see cref="UserAnsweredAQuestion"/> tells
    /// whether an <c>ask_user</c> was answered on this conversation;
    /// <see cref="AssistantWroteARange"/> tells whether this conversation wrote a value range
    /// into the rulebook.
    /// </remarks>
    public sealed class Gate
    {
        /// <summary>
        /// Answering any question counts; the gate does not record what was asked.
        /// </summary>
        public required bool UserAnsweredAQuestion { get; init; }
        public required bool AssistantWroteARange { get; init; }
    }

    public enum NoticeKind
    {
        /// <summary>No provenance declared and no rulebook claim.</summary>
        Undeclared,
        /// <summary>Declared <c>none</c>: the caller admits this is its own recollection of the game.</summary>
        Recalled,
        /// <summary>Declared <c>rule_book</c>, but neither rulebook store makes the claim.</summary>
        ContradictsRuleBook,
        /// <summary>The values do not match a range a rulebook states.</summary>
        DisagreesWithStatedRange,
    }
}

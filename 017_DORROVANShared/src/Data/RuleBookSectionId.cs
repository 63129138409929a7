namespace DORROVAN.Shared.Data;

/// <summary>
/// The rule-book sections, in display order (see <see cref="RuleBookSections"/> for their
/// wire-stable JSON ids and hierarchy).
/// </summary>
public enum RuleBookSectionId
{
    GameBox,
    GameSetup,
    Rules,
    Goal,
    TurnOrder,
    LegalActions,
    Victory,
    Scoring,
    Glossary
}

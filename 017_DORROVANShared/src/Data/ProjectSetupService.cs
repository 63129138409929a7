/*
 * Records for chosen setup decks and for decks rejected at a step.
 */
namespace DORROVAN.Shared.Data;

public sealed record SetupDeckChoice(string DeckId, string DeckName, string GroupName);

public sealed record InvalidSetupDeck(int StepNumber, string DeckId, string Reason);

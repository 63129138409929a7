using System.Collections.Generic;

/// <summary>
/// One parsed between-turn timer declaration.
/// </summary>
internal sealed record TurnTimerDeclaration(
    string Plugin,
    string Key,
    string Run,
    IReadOnlyDictionary<string, string> Args,
    int Seconds,
    int Seat);

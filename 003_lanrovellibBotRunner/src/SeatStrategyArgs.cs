using System.Globalization;

namespace lanrovel.lib.BotRunner;

/// <summary>
/// The <c>--seat N=strategy</c> parser. Malformed input fails the whole launch rather
/// than coming out as a silently default-named seat or strategy.
/// </summary>
public static class SeatStrategyArgs
{
  /// <summary>Parse ["1=random", "2=rotate-0-6", …] into a seat → strategy map; the
  /// error text (instead of the map) when a token is malformed or repeats a seat.</summary>
  public static (Dictionary<int, string> Seats, string? Error) Parse(IEnumerable<string> seats)
  {
    var map = new Dictionary<int, string>();
    foreach (var token in seats)
    {
      // Split at the first '=' only, so a strategy may itself contain '='.
      var parts = token.Split('=', 2);
      // NumberStyles.None rejects signs, spaces and separators, so "+1" or " 1" fail; seat 0 is
      // rejected too, as seats start at 1.
      if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var seat)
          || seat < 1 || string.IsNullOrWhiteSpace(parts[1]))
      {
        return ([], $"--seat '{token}': expected seat=strategy, e.g. 1=random.");
      }
      // The strategy is trimmed, but the whitespace check above already rejects a blank strategy.
      if (!map.TryAdd(seat, parts[1].Trim()))
      {
        return ([], $"--seat {seat} is given twice.");
      }
    }
    return (map, null);
  }
}

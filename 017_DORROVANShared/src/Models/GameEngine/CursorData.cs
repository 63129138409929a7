using System;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Cursor synchronization data for multiplayer.
/// Tracks player cursor position and broadcasts to other players.
/// </summary>
public class CursorData
{
    /// <summary>CLI command type string for WebSocket message routing.</summary>
    public const string CliType = "cursor";
    /// <summary>X position normalized (0.0-1.0) relative to viewport width</summary>
    [JsonProperty("x")]
    public float X { get; set; }

    /// <summary>Y position normalized (0.0-1.0) relative to viewport height</summary>
    [JsonProperty("y")]
    public float Y { get; set; }

    /// <summary>Fixed seat index (0 = unassigned, 1-N = assigned seat position).</summary>
    [JsonProperty("seatIndex")]
    public int SeatIndex { get; set; }

    /// <summary>Total player count from the deck's ViewOrientation, used for angle computation.</summary>
    [JsonProperty("nbPlayers")]
    public int NbPlayers { get; set; }

    /// <summary>Display name of the player whose cursor this is</summary>
    [JsonProperty("playerName")]
    public string PlayerName { get; set; } = "";

    /// <summary>
    /// Palette of 8 distinct seat colors, indexed by seat number minus one.
    /// Colors ordered so adjacent seats are maximally distinct.
    /// </summary>
    public static readonly string[] SeatColors = new[]
    {
        "#e74c3c", // Seat 1
        "#3498db", // Seat 2
        "#27ae60", // Seat 3
        "#f39c12", // Seat 4
        "#9b59b6", // Seat 5
        "#16a085", // Seat 6
        "#d35400", // Seat 7
        "#1abc9c", // Seat 8
    };

    /// <summary>
    /// Get the color for a given seat index. Cycles through the palette.
    /// </summary>
    public static string ColorForSeat(int seatIndex)
    {
        int len = SeatColors.Length;
        // Seat 1 gives colour 0 and seat 9 wraps back to colour 0. Adding len before the second
        // modulo keeps results from seat 0 or a negative seat inside the range, so seat 0 gives
        // colour 7.
        int index = ((seatIndex - 1) % len + len) % len; // -1-based to 0-based, handle negative
        return SeatColors[index];
    }

    /// <summary>
    /// Get the cursor color for a player — seat color when seatIndex > 0, name hash otherwise.
    /// </summary>
    public static string ColorForAuthor(string playerName, int seatIndex)
    {
        // Seat 0, meaning unassigned, or a negative seat falls back to a colour picked from the
        // player's name.
        if (seatIndex > 0) return ColorForSeat(seatIndex);
        return ColorForPlayer(playerName);
    }

    /// <summary>
    /// Get color for a player based on their name hash (fallback when no seat assigned).
    /// </summary>
    public static string ColorForPlayer(string playerName)
    {
        string[] colors = {
            "#FF6B6B", // Red
            "#69FF69", // Green
            "#6BB5FF", // Blue
            "#FFE66B", // Yellow
            "#FF6BFF", // Magenta
            "#6BFFFF", // Cyan
        };

        // Use a deterministic hash so a name always maps to the same color
        int hash = DeterministicHash(playerName ?? "");
        // Math.Abs throws OverflowException on int.MinValue, the one hash value this expression
        // cannot handle.
        return colors[Math.Abs(hash) % colors.Length];
    }

    private static int DeterministicHash(string s)
    {
        unchecked
        {
            // FNV-1a over UTF-16 chars; unchecked lets the multiply wrap around modulo 2^32.
            uint h = 2166136261;
            foreach (char ch in s)
            {
                h ^= ch;
                h *= 16777619;
            }
            return (int)h;
        }
    }

    /// <summary>Hex color for cursor display</summary>
    [JsonProperty("playerColor")]
    public string PlayerColor { get; set; } = "#FF0000";
}

/*
 * Player status strings; GamePlayer.PlayerStatus starts at Created, and All lists all four values.
 */
namespace lanrovel.shared.ClientServer.Models;

public static class PlayerStatuses
{
    public const string Created = "created";
    public const string Active = "active";
    public const string Disconnected = "disconnected";
    public const string Left = "left";

    public static readonly string[] All = { Created, Active, Disconnected, Left };
}

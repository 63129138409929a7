using System;

namespace lanrovel.shared.ClientServer.Models
{
  /// <summary>
  /// The contract for game-server AUTOPLAY BOT players, which live in the
  /// same lots.players row as human users.
  ///
  /// A bot is a real server-spawned auth account with a deterministic uid in
  /// the "autoplay" namespace. It is a real account so that every attributed
  /// write can target a lots.players row with an ordinary user_uid, and the
  /// row-level session validation needs no new auth path.
  ///
  /// A human joining a lot as another player is NOT a bot and stays subject
  /// to the normal rules.
  /// </summary>
  public static class BotPlayers
  {
    /// <summary>
    /// Namespace marker of bot player uids. A bot uid is this prefix
    /// followed by a short upper-case session id, for example
    /// "autoplay:FH255H".
    /// </summary>
    public const string UidPrefix = "autoplay:";

    /// <summary>
    /// True when the given lots.players.user_uid denotes an autoplay BOT
    /// rather than a real user.
    ///
    /// Use this wherever human-only rules must not apply to bot rows —
    /// quota, cold-storage residency, purchase attribution. The uid prefix
    /// is the classification; the namespace is bot-only by construction.
    /// </summary>
    public static bool IsBotUserUid(string userUid)
    {
      // The check is ordinal and case-sensitive, so "Autoplay:" is not a bot. Null counts as
      // human.
      return userUid != null && userUid.StartsWith(UidPrefix, StringComparison.Ordinal);
    }
  }
}

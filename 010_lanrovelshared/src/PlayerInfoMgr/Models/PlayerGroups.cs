using System;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Player groups — special pseudo uids delivered through player reader
    /// channels like any other sender (downloads upstream, notification updates
    /// downstream); the uid prefix distinguishes them (see
    /// <c>PlayerGroupsCatalog.IsGroupUid</c>). The group members are the
    /// user-uid column of node 20 channel record 22 — a level-one bucket into which anyone may
    /// insert members.
    /// </summary>
    public static class PlayerGroups
    {
        /// <summary>Uid prefix shared by every player group.</summary>
        public const string GroupPrefix = "grp:";

        /// <summary>The pias ("plays in a series"; group hidden on the server).</summary>
        public const string ThePIAs = "grp:thepias";

        /// <summary>
        /// True when the sender uid addresses a player group instead of a user.
        /// The gate of the group-message send paths (also runs in the browser
        /// before any request is sent). A section sequence (grp:h:s@0,3) carries
        /// the prefix of its base group like any other group uid.
        /// </summary>
        public static bool IsGroupUid(string? channelUid) =>
            channelUid != null && channelUid.StartsWith(GroupPrefix, StringComparison.Ordinal);
    }
}

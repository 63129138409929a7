namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// The <c>amis</c> tag type — the platform's friend-built social tag type
    /// (the mapping from the legacy tegaton builder's <c>tag_t_for_friend</c>
    /// field). The type is a protocol constant; never inline the string.
    /// </summary>
    public static class FriendTags
    {
        /// <summary>
        /// Of("u42") composes "amis:u42" through PlayerTag.Compose.
        /// </summary>
        public const string Type = "amis";

        /// <summary>Local part of the friend tag an account hosts for another user.</summary>
        public static string Of(string userUid) => PlayerTag.Compose(Type, userUid);
    }
}

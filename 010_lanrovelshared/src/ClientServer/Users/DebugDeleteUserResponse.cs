/*
 * Plain reply with a message text and a user uid, both empty by default.
 */
namespace lanrovel.shared.ClientServer.Users
{
    public class DebugDeleteUserResponse
    {
        public string Message { get; set; } = "";
        public string UserUid { get; set; } = "";
    }
}

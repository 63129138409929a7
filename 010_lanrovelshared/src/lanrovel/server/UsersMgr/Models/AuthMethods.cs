/*
 * String constants naming three authentication methods; All gathers the same three in one array.
 */
namespace lanrovel.server.UsersMgr.Models
{
    public static class AuthMethods
    {
        public const string Gis = "gis";
        public const string MailOTP = "mailotp";
        public const string UserPk = "userpk";

        public static readonly string[] All = new[] { Gis, MailOTP, UserPk };
    }
}

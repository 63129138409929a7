/*
 * All gathers the four attribute name strings in declaration order, from account-uid to salt.
 */
namespace lanrovel.shared.ClientServer.Models;

/**
 * UserAttribute.Name values.
 */
public static class UserAttributeNames
{
    public const string AccountUid = "account-uid";
    public const string AccountName = "name";
    public const string AccountEmail = "email";
    public const string Salt = "salt";


    public static readonly string[] All = { AccountUid, AccountName, AccountEmail, Salt };
}

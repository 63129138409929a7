namespace lanrovel.shared.ClientServer.Models;

/**
 * Attribute types that determine the meaning of the UserAttribute.Value field.
 */
public static class UserAttributeTypes
{
    /// <summary>
    /// Each type decides how UserAttribute.Value is read.
    /// </summary>
    public const string GisAccount = "gis";
    public const string MailOtp = "motp";
    public const string DorrovanSubscription = "dorrovan-sub";
    public const string UserPk = "userpk";

    public static readonly string[] All = { GisAccount, MailOtp, DorrovanSubscription, UserPk };
}

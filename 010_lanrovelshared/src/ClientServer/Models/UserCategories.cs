/*
 * User category strings; User.Category defaults to Regular, and All lists the four values.
 */
namespace lanrovel.shared.ClientServer.Models;

public static class UserCategories
{
    public const string Regular = "regular";
    public const string Managed = "managed";
    public const string Test = "test";
    public const string Service = "service";

    public static readonly string[] All = { Regular, Managed, Test, Service };
}

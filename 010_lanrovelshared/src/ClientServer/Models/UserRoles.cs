namespace lanrovel.shared.ClientServer.Models;

/**
 * User roles that can be assigned to a user.
 */
public static class UserRoles
{
    /// <summary>
    /// Values stored comma-separated in User.Roles.
    /// </summary>
    public const string Web = "web";
    public const string User = "user";
    public const string Designer = "designer";
    public const string Debugger = "dbgr";
    public const string Mcp = "mcp";
    public const string Admin = "admin";
    public const string Dev = "dev";
    public const string TestCreator = "testcreator";

    // ── Registry roles ──
    public const string UsersAdmin = "users:adm";
    public const string WidgetPublisher = "ctg-wpub"; // widget publisher
    public const string CtgTest = "ctg-test"; // cataloger, test access
    public const string CtgReadOnly = "ctg-ro"; // cataloger, read access
    public const string CtgReadWrite = "ctg-rw"; // cataloger, read/modify access
    public const string CtgAdmin = "ctg-adm"; // cataloger, administrator
    public const string CatalogAllAcl = "caa";
    public const string PlayerInfoAdmin = "pia";
    public const string Test = "test";
    public const string Inviter = "inviter";
    public const string Grant = "grant";
    public const string SeatClaim = "seat-claim";

    /// <summary>All standard roles.</summary>
    public static readonly string[] All = { Web, User, Designer, Debugger, Mcp, Admin, Dev, TestCreator, UsersAdmin, WidgetPublisher, CtgTest, CtgReadOnly, CtgReadWrite, CtgAdmin, CatalogAllAcl, PlayerInfoAdmin, Test, Inviter, Grant, SeatClaim };

    /// <summary>Roles that may be assigned to a test user.</summary>
    public static readonly string[] AllowedTestUserRoles = { User, CtgTest, Designer, Debugger, Mcp, Dev, CatalogAllAcl, PlayerInfoAdmin };
}

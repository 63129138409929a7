/*
 * A user account record whose Roles field holds comma-separated role names, which GetRoles splits
 * apart. The protected copy constructor lets derived types start from an existing user.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class User
{
    // Data fields
    [JsonProperty(Order = 1)] public string Uid { get; set; } = "";
    [JsonProperty(Order = 2)] public string Username { get; set; } = "";
    [JsonProperty(Order = 3)] public string Status { get; set; } = $"{UserStatuses.Created}";
    [JsonProperty(Order = 4)] public string Roles { get; set; } = $"{UserRoles.User}";
    [JsonProperty(Order = 5)] public bool TestAccount { get; set; }
    [JsonProperty(Order = 6)] public string Category { get; set; } = UserCategories.Regular;
    [JsonProperty(Order = 7)] public long CreatedAt { get; set; }
    [JsonProperty(Order = 8)] public string CreatedBy { get; set; } = "";
    [JsonProperty(Order = 9)] public bool UsernameChangeAllowed { get; set; } = true;

    public List<string> GetRoles()
    {
        // Splits on commas with no trimming: "user,admin" gives [user, admin], "user, admin" keeps
        // the leading space, and an empty string gives one empty entry.
        return this.Roles.Split(',').ToList();
    }

    public User()
    {
    }

    /// <summary>
    /// Copies all nine data fields one by one; a new field must be added here too, or copies will
    /// lose it.
    /// </summary>
    protected User(User source)
    {
        this.Uid = source.Uid;
        this.Username = source.Username;
        this.Status = source.Status;
        this.Roles = source.Roles;
        this.TestAccount = source.TestAccount;
        this.Category = source.Category;
        this.CreatedAt = source.CreatedAt;
        this.CreatedBy = source.CreatedBy;
        this.UsernameChangeAllowed = source.UsernameChangeAllowed;
    }
}

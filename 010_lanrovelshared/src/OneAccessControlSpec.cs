using System;

/// <summary>
/// One item of a <c>AssignRuleToUidsRequest.AccessControl</c>. Each spec may target
/// one UID specifically, an uid-type prefix (e.g. all users via <c>"u:"</c>) or the
/// magic all-users uid. Field shapes match what
/// <c>RulesSql.ValidateOneAccessControlSpec</c> accepts.
/// </summary>
public class OneAccessControlSpec
{
    /// <summary>
    /// UID-type prefix the spec targets — <c>"u:"</c> for users, <c>"tb:"</c> for tables,
    /// <c>"g:"</c> for games. Leave empty when <see cref="Uid"/> targets a specific UID.
    /// </summary>
    public string TypePrefix { get; set; } = "u:";

    /// <summary>
    /// Specific UID the spec targets. Use Players.UsersMgr.Models.AllUsersSpecialUid to target all users.
    /// Leave empty when <see cref="TypePrefix"/> already targets one type wholesale.
    /// </summary>
    public string Uid { get; set; } = String.Empty;

    /// <summary>
    /// Access level granted on match: <c>"none"</c>, <c>"view"</c>, <c>"manage"</c>
    /// or <c>"owner"</c>.
    /// </summary>
    public string AccessLevel { get; set; } = "none";
}

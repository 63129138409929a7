namespace DORROVAN.Shared.Services;

/// <summary>
/// Classifies a login-identity string for the brain_set_user IPC.
///
/// Email identities propagate to brain_set_user(email: ...) so the server
/// tags the session with the account email and can route magic-link
/// invitation redemption. Username identities (display name; AD's tail
/// fallback when a session relaunches without an email token) must NOT be
/// forwarded — forwarding a bare username as the email kwarg fails invitation
/// payload dispatch.
///
/// Telegram user IDs — the "tg:&lt;numeric&gt;" shape minted by the VPlayer
/// bbc app for TG-only pocket IDs — are stamped into the session's
/// email column so the plugins's _email predicate / origin_id stamp /
/// _magic_link_queue can find the session by TG id. Globally-unique
/// on the server. The plugins's DDL for orders.user / library_item_releases
/// / library_item_variants / users.email is varchar(255); 'tg:' + 20
/// digits = 23 chars is well under the cap.
/// </summary>
public static class LoginIdentity
{
    /// <summary>
    /// Only checks for an '@'; null and plain usernames are false, so "tg:" ids without '@' are not
    /// classed as email here.
    /// </summary>
    public static bool IsEmail(string? identity) => identity != null && identity.Contains('@');
}

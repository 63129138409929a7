/*
 * Keeps the current user's login state, an immutable set of token, name, uid and roles, in one
 * settable slot. Readers go through ILogin, and only holders of ILoginWrite can replace or clear
 * it.
 */
namespace lanrovel.client.Network;

using System;
using System.Collections.Generic;

public class AuthenticateResult(string accessToken, string username, string userUid, List<string>? roles = null)
{
    public string Access_token { get; } = accessToken;
    public string Username { get; } = username;
    public string User_uid { get; } = userUid;
    /// <summary>
    /// A null roles argument becomes an empty list, so Roles is never null.
    /// </summary>
    public List<string> Roles { get; } = roles ?? [];
}

public interface ILogin
{
    string AccessToken();
    string UserUid();
    string Username();
    List<string> Roles();
    bool HasRole(string role);
    bool IsAuthenticated();
}

public interface ILoginWrite : ILogin
{
    void SetAuthenticateResult(AuthenticateResult authentication);
    void ForgetAuthentication();
}

#pragma warning disable 8632 // disable warnings for nullable annotation context, because nullability of properties is based on IsAuthenticated

public class LoginImpl : ILoginWrite
{
    /// <summary>
    /// Null until SetAuthenticateResult and again after ForgetAuthentication; while null, reads
    /// return "", an empty list or false.
    /// </summary>
    private AuthenticateResult? _authentication;

    /// <summary>
    /// Explicit implementation, so callers need an ILoginWrite or ILogin reference, not a
    /// LoginImpl.
    /// </summary>
    void ILoginWrite.SetAuthenticateResult(AuthenticateResult authentication)
    {
        _authentication = authentication;
    }

    bool ILogin.IsAuthenticated()
    {
        return _authentication != null;
    }

    string ILogin.AccessToken()
    {
        return _authentication?.Access_token ?? "";
    }

    public string UserUid()
    {
        return _authentication?.User_uid ?? "";
    }

    public string Username()
    {
        return _authentication?.Username ?? "";
    }

    List<string> ILogin.Roles()
    {
        return _authentication?.Roles ?? [];
    }

    public bool HasRole(string role)
    {
        // With stored roles ["admin"], HasRole("admin") is true and HasRole("Admin") false,
        // because Contains compares strings exactly.
        return _authentication?.Roles.Contains(role) ?? false;
    }

    void ILoginWrite.ForgetAuthentication()
    {
        _authentication = null;
    }
}

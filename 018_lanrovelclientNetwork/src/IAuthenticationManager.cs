/*
 * Declares the client-side sign-in contracts. An authentication manager extends ILogin with
 * switching the current user, restoring a saved session, looking users up by name or email,
 * signing out and change notifications. A grant-accounts manager creates, authenticates, redeems
 * and revokes grant accounts, both per-id accounts and open codes, and a deprecated login client
 * sits alongside them. Listeners are registered under an id the caller chooses, and removal goes
 * by that id, not by the listener instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using lanrovel.shared.ClientServer.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.client.Network
{
    /// <summary>
    /// Callback contract passed to AddAuthenticationChangeListener; each change arrives as a single
    /// AuthChangeNotification.
    /// </summary>
    public interface AuthenticationChangeListener {
        void AuthenticationChanged(AuthChangeNotification notif);
    }

    public interface IAuthenticationManager : ILogin, IDisposable
    {
        void SetCurrentUser(string username);
        Task<bool> TryRestoreAuthentication();
        IAuthenticatorClient GetAuthenticator(string username);
        Func<shared.ClientServer.Users.UsernamePropagation, Task>? UsernamePropagationSink { get; set; }
        Task<string?> GetUserUidByName(string username);
        Task<shared.ClientServer.Users.UserDataAttributes?> GetMyAttributes();
        Task<string?> FindUsernameByEmail(string email);
        Task<string[]?> ListRecentUsernames();
        IGrantAccountsManager GetGrantAccountsManager();
        Task Delog(bool clearLocalData);
        /// <summary>
        /// The listenerId is the only key RemoveAuthenticationChangeListener accepts, so a caller
        /// has to keep it in order to unregister.
        /// </summary>
        void AddAuthenticationChangeListener(AuthenticationChangeListener listener, string listenerId);
        void RemoveAuthenticationChangeListener(string listenerId);
    }

    public interface IGrantAccountsManager : IDisposable
    {
        Task<GrantAccount> CreateGrantAccountAsync(string grantType, string grantRef, int maxDurationInSecs, Dictionary<string, string> attributes);
        Task<bool> RevokeGrantAccountAsync(string grantId);
        Task<List<GrantAccount>?> UpdateGrantAccountsMaxExpiry(List<string> grantIds, long maxExpiry);
        Task<GrantAuthenticatedUserInfo?> GrantAccountAuthenticateAsync(string grantId, string grantCode, string? displayName = null);
        /// <summary>
        /// Overload that adds the asRealUser choice; the shorter overload leaves that choice to the
        /// implementation.
        /// </summary>
        Task<GrantAuthenticatedUserInfo?> GrantAccountAuthenticateAsync(string grantId, string grantCode, bool asRealUser, string? displayName = null);
        Task<GrantAccount?> GetGrantAccountAsync(string grantId);
        Task<List<GrantAccount>?> ListMyGrantAccounts();
        Task<GrantAccount> CreateOpenGrantAccountAsync(string grantType, string grantRef, int maxDurationInSecs, int maxRedemptions, Dictionary<string, string> attributes);
        Task<GrantAccount> CloseGrantAccountAsync(string grantId);
        Task<GrantAccount> SetGrantMaxRedemptionsAsync(string grantId, int maxRedemptions);
        Task<GrantAccount?> GetOpenGrantAccountAsync(string code);
        /// <summary>
        /// Open grants are found and redeemed by a code alone, while the per-grant calls above take
        /// a grant id together with a grant code.
        /// </summary>
        Task<GrantAuthenticatedUserInfo?> RedeemOpenGrantCodeAsync(string code, string? displayName = null, bool asRealUser = false);
    }

    [Obsolete("Use IAuthenticationManager / AuthenticationManager instead.")]
    public interface IUsersMgrClient : ILogin
    {
        Task<bool> Authenticate((string username, string password) input);
        void ForgetAuthentication();
    }
}

/*
 * Declares the admin-side user management contract: listing, creating, generating and cleaning up
 * test users, and editing managed users' passwords, roles and usernames. It also covers linking or
 * unlinking mail OTP, GIS and user PK credentials, and listing or revoking a user's tokens.
 * Listings are cursor paged, and a delegate type lets the caller supply PBKDF2 key derivation
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using lanrovel.shared.ClientServer.Users;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.client.Network
{
    /// <summary>
    /// Takes the raw password and salt bytes and returns the derived key bytes asynchronously, so
    /// the key derivation itself can be provided from outside.
    /// </summary>
    public delegate Task<byte[]> Pbkdf2AsyncProvider(byte[] password, byte[] salt);
    public interface IUserManager : IDisposable
    {
        /// <summary>
        /// Cursor-paged listing, with pageSize defaulting to 20 and both the username prefix and
        /// the cursor optional.
        /// </summary>
        Task<CursorPagedList<AdminUserListResponse>> ListTestUsersAsync(string? usernamePrefix = null, int pageSize = 20, string? cursor = null);
        Task<TestUsersCreatedResponse> CreateTestUsersAsync(List<string> usernames);
        Task<TestUsersCreatedResponse> GenerateTestUsersAsync(string prefix, int count, List<string>? addedRoles = null);
        Task<TestCleanupResponse> CleanupGeneratedUsersAsync(string prefix);
        Task<CursorPagedList<AdminUserListResponse>> ListUsersAsync(string? usernameFilter = null, int pageSize = 20, string? cursor = null);
        Task<User> CreateOrUpdateManagedUserAsync(string username, string password, string roles, string category = "", string? uid = null);
        Task AssociateMailOtpForUserAsync(string username, string email);
        Task DissociateMailOtpForUserAsync(string username, string email);
        Task<AdminUserListResponse> FindUserByEmailAsync(string email);
        Task<User> SetPasswordForUserAsync(string username, string password);
        Task<User> SetRolesForUserAsync(string username, List<string> roles);
        Task<RenamedUser> SetUsernameForUserAsync(string username, string newUsername);
        Task<User> SetUsernameChangeAllowedForUserAsync(string username, bool allowed);
        /// <summary>
        /// Unlike the SetUsername calls above, which take a username, these variants identify the
        /// user by uid.
        /// </summary>
        Task<RenamedUser> PiaSetUsernameAsync(string userUid, string newUsername);
        Task<User> PiaSetUsernameChangeAllowedAsync(string userUid, bool allowed);
        Func<lanrovel.shared.ClientServer.Users.UsernamePropagation, Task>? UsernamePropagationSink { get; set; }
        Task DissociateGisForUserAsync(string username, string gisUid);
        Task DissociateUserPkForUserAsync(string username);
        Task<List<AdminTokenInfo>> ListUserTokensAsync(string username);
        /// <summary>
        /// tokenFingerprint defaults to null, so callers can omit it and target the user's tokens
        /// without naming a single one.
        /// </summary>
        Task RevokeUserTokensAsync(string username, string? tokenFingerprint = null);
    }
}

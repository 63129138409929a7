namespace lanrovel.client.Network;

/// <summary>
/// Which web-storage bucket a rehydrated session came from.
/// </summary>
public enum AuthStateStore
{
  /// <summary>No restorable session in either bucket — show login.</summary>
  None,

  /// <summary>The per-window session (sessionStorage), which wins.</summary>
  PerWindow,

  /// <summary>The profile-wide remember-me session (localStorage).</summary>
  ProfileWide
}

/// <summary>
/// What a web client should rehydrate from its persisted storage at startup, as decided by
/// <see cref="AuthStateHandoff.PlanRestore"/>. Pure data — building one never touches a browser,
/// so the whole restore decision is unit-testable with plain strings.
/// </summary>
public sealed class AuthStateRestorePlan
{
  /// <summary>Which bucket <see cref="SerializedState"/> came from.</summary>
  public required AuthStateStore Store { get; init; }

  /// <summary>The serialized state to rehydrate, or <c>null</c> when <see cref="Store"/> is <c>None</c>.</summary>
  public required string? SerializedState { get; init; }

  /// <summary>
  /// Whether the caller should drop the stale <c>sessionStorage["bglw_auth_state"]</c> — <c>true</c>
  /// exactly when it held a non-blank session document that could not be restored.
  /// </summary>
  public required bool DropPerWindowState { get; init; }

  /// <summary>Human-readable <c>"{store}: {won|why-not}; …"</c> breakdown, logged verbatim by each client.</summary>
  public required string Reason { get; init; }
}

/// <summary>
/// Shared, engine-free contract for restoring a persisted login session: the storage keys and the
/// rules deciding which persisted session (if any) a web client rehydrates at startup.
/// </summary>
public static class AuthStateHandoff
{
  /// <summary>
  /// The storage key holding the serialized authentication state, in both
  /// <c>sessionStorage</c> (per window) and <c>localStorage</c> (profile-wide).
  /// </summary>
  public const string StateKey = "bglw_auth_state";

  /// <summary>
  /// The remember-me crumb key. A persisted session is restored ONLY when this crumb holds
  /// <see cref="RememberMeSet"/> in the same bucket.
  /// </summary>
  public const string RememberMeKey = "bglw_remember_me";

  /// <summary>The exact value <see cref="AuthStateHandoff.RememberMeKey"/> holds once set.</summary>
  private const string RememberMeSet = "1";

  /// <summary>
  /// True when <paramref name="serializedState"/> carries at least one session that
  /// <c>AuthenticationManager.IsSessionRestorable</c> accepts at the current time.
  /// </summary>
  /// <param name="serializedState">The raw persisted JSON; null/blank/undecodable counts as no.</param>
  public static bool HasRestorableSession(string serializedState)
  {
    if (string.IsNullOrWhiteSpace(serializedState))
    {
      return false;
    }

    AuthenticationManager.PersistedState? persisted;
    try
    {
      persisted = Newtonsoft.Json.JsonConvert
        .DeserializeObject<AuthenticationManager.PersistedState>(serializedState);
    }
    catch (Newtonsoft.Json.JsonException)
    {
      return false;
    }

    // Valid JSON such as "null" or an object without sessions deserializes without throwing, so it
    // is caught here as not restorable.
    if (persisted?.Sessions == null)
    {
      return false;
    }

    // One "now" is taken for the whole scan, so every session is judged against the same instant.
    long nowEpoch = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    foreach (var entry in persisted.Sessions)
    {
      // Null entries are skipped rather than passed to the restorability check; one restorable
      // session is enough to return true.
      if (entry.Value != null && AuthenticationManager.IsSessionRestorable(entry.Value, nowEpoch))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Decides what a web client rehydrates at startup, from the two persisted buckets.
  /// <para>
  /// The per-window <c>sessionStorage</c> copy wins; otherwise the profile-wide
  /// <c>localStorage</c> copy is used. Either is restored only when it holds a restorable
  /// session AND its bucket's <see cref="RememberMeKey"/> crumb is set. Absent or bogus
  /// crumb → <c>None</c>, never a throw.
  /// </para>
  /// </summary>
  /// <param name="perWindowState">The <c>sessionStorage</c> copy, or null/blank when absent.</param>
  /// <param name="perWindowRememberMe">The <c>sessionStorage</c> remember-me crumb, or null.</param>
  /// <param name="profileState">The <c>localStorage</c> copy, or null/blank when absent.</param>
  /// <param name="profileRememberMe">The <c>localStorage</c> remember-me crumb, or null.</param>
  public static AuthStateRestorePlan PlanRestore(
    string? perWindowState, string? perWindowRememberMe,
    string? profileState, string? profileRememberMe)
  {
    // Presence here means non-empty, while the restore check treats whitespace as blank too, so a
    // whitespace-only per-window value counts as present, is not restorable, and is flagged for
    // dropping.
    bool perWindowPresent = !string.IsNullOrEmpty(perWindowState);
    bool perWindowRestorable = HasRestorableSession(perWindowState);
    bool profileRestorable = HasRestorableSession(profileState);
    // Both buckets are described even when one wins, so the logged reason always shows why each
    // store was or was not chosen.
    string perWindowWhy = Describe("sessionStorage", perWindowState, perWindowRememberMe, perWindowRestorable);
    string profileWhy = Describe("localStorage", profileState, profileRememberMe, profileRestorable);
    string rejected = perWindowWhy + "; " + profileWhy;

    // a non-blank per-window doc that won't restore is dead weight — tell the caller to retire it
    bool dropPerWindow = perWindowPresent && !perWindowRestorable;

    // The crumb must equal "1" exactly; any other value, including null, falls through to the
    // profile-wide bucket and never throws.
    if (perWindowRestorable && perWindowRememberMe == RememberMeSet)
    {
      // The winning per-window copy is never flagged for dropping, since it is the state being
      // restored.
      return new AuthStateRestorePlan
      {
        Store = AuthStateStore.PerWindow,
        SerializedState = perWindowState,
        DropPerWindowState = false,
        Reason = rejected + " → restoring the per-window session (sessionStorage)",
      };
    }

    // A restorable per-window copy without its crumb is not dropped: dropPerWindow is false for
    // it, so only non-restorable per-window documents are retired.
    if (profileRestorable && profileRememberMe == RememberMeSet)
    {
      return new AuthStateRestorePlan
      {
        Store = AuthStateStore.ProfileWide,
        SerializedState = profileState,
        DropPerWindowState = dropPerWindow,
        Reason = rejected + " → restoring the profile-wide session (localStorage)"
          + (dropPerWindow ? ", dropping the dead per-window state" : ""),
      };
    }

    return new AuthStateRestorePlan
    {
      Store = AuthStateStore.None,
      SerializedState = null,
      DropPerWindowState = dropPerWindow,
      Reason = rejected + " → no restorable session in either store"
        + (dropPerWindow ? ", dropping the dead per-window state" : "") + " — showing login",
    };
  }

  private static string Describe(string store, string? state, string? rememberMe, bool restorable)
  {
    if (string.IsNullOrEmpty(state))
    {
      return store + ": no '" + StateKey + "'";
    }

    if (!restorable)
    {
      return store + ": '" + StateKey + "' has no restorable session";
    }

    if (rememberMe != RememberMeSet)
    {
      // A present but wrong crumb is quoted in the reason, so an empty string shows as "" rather
      // than as absent.
      string crumb = rememberMe == null ? "absent" : "\"" + rememberMe + "\"";
      return store + ": restorable but '" + RememberMeKey + "' is " + crumb + " (need \""
        + RememberMeSet + "\")";
    }

    return store + ": restorable";
  }
}

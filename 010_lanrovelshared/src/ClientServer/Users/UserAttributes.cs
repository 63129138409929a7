using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// DB row for an extensible user attribute.
  /// Table: user_attributes
  /// </summary>
  public class UserAttribute
  {
    /// <summary>
    /// The value 0 in ValidFrom and ValidTo is the unset default.
    /// </summary>
    [JsonProperty("uid", Order = 1)]
    public string Uid { get; set; } = "";
    [JsonProperty("user_uid", Order = 2)]
    public string UserUid { get; set; } = "";
    [JsonProperty("attribute_type", Order = 3)]
    public string AttributeType { get; set; } = "";
    [JsonProperty("attribute_name", Order = 4)]
    public string AttributeName { get; set; } = "";
    [JsonProperty("attribute_value", Order = 5)]
    public string AttributeValue { get; set; } = "";
    [JsonProperty("valid_from", Order = 6)]
    public long ValidFrom { get; set; } = 0;
    [JsonProperty("valid_to", Order = 7)]
    public long ValidTo { get; set; } = 0;
  }

  /// <summary>
  /// Envelope for GET /user/attributes response.
  /// </summary>
  [Obsolete("Use AuthMethods instead")]
  public class UserAttributesResponse
  {
    /// <summary>
    /// Both lists default to empty, so consumers never see null unless the JSON sends null
    /// explicitly.
    /// </summary>
    [JsonProperty("login_methods", Order = 1)]
    public List<LoginMethod> LoginMethods { get; set; } = new List<LoginMethod>();
    [JsonProperty("owned_products", Order = 2)]
    public List<OwnedProduct> OwnedProducts { get; set; } = new List<OwnedProduct>();
  }

  public class LoginMethod
  {
    [JsonProperty("auth_method", Order = 1)]
    public string AuthMethod { get; set; } = ""; // google, facebook, apple, password, waiting-for-token-check
    [JsonProperty("auth_account", Order = 2)]
    public string AuthAccount { get; set; } = ""; // email, user_id, etc.
  }

  public class UserLookupRequest
  {
    /// <summary>
    /// Each requested uid is answered either in Users or in Errors.
    /// </summary>
    [JsonProperty("uids", Order = 1)]
    public List<string> Uids { get; set; } = new();
  }

  public class UserLookupResponse
  {
    /// <summary>
    /// Keyed by uid. A uid that could not be resolved shows up in Errors instead.
    /// </summary>
    [JsonProperty("users", Order = 1)]
    public Dictionary<string, UserPublicInfo> Users { get; set; } = new();
    [JsonProperty("errors", Order = 2)]
    public List<UserLookupError> Errors { get; set; } = new();
  }

  public class UserLookupError
  {
    [JsonProperty("uid", Order = 1)]
    public string Uid { get; set; } = "";
    [JsonProperty("reason", Order = 2)]
    public string Reason { get; set; } = "";
  }

  public class UsernamePropagation : ISealable
  {
    /// <summary>
    /// Included in the sealed text so that a seal made for another purpose cannot be reused here.
    /// Changing this string invalidates every existing seal.
    /// </summary>
    public const string Purpose = "username-propagation-v1";

    [JsonProperty("user_uid", Order = 1)]
    public string UserUid { get; set; } = "";
    [JsonProperty("username", Order = 2)]
    public string Username { get; set; } = "";
    [JsonProperty("timestamp", Order = 3)]
    public long Timestamp { get; set; } = 0;
    [JsonProperty("salt", Order = 4)]
    public string Salt { get; set; } = "";

    /// <summary>
    /// Orders 15 to 17 keep the seal fields after the payload fields.
    /// </summary>
    [JsonProperty("seal_valid_until", Order = 15)]
    public long SealValidUntil { get; set; } = 0;
    [JsonProperty("seal_key_id", Order = 16)]
    public string SealKeyId { get; set; }
    [JsonProperty("seal", Order = 17)]
    public string Seal { get; set; }

    /// <summary>
    /// Timestamp and Salt are part of the sealed text, so two propagations of the same name produce
    /// different seals.
    /// </summary>
    public string GetSealedInvariants() =>
      SnakeSerializer.Serialize(new { Purpose, UserUid, Username, Timestamp, Salt, SealKeyId, SealValidUntil });
  }

  /// <summary>
  /// Validation rules for player-chosen display names. Single source of
  /// truth for the client and server: the editable name field gates its
  /// commit button on IsValid, and the server enforces the same rules at
  /// registration (deriving a compliant name from the email when needed)
  /// and on change. Constants mirror the users.username DB CHECK constraint.
  /// </summary>
  public static class UsernameRules
  {
    /// <summary>
    /// These limits must match the users.username DB CHECK constraint.
    /// </summary>
    public const int MinLength = 3;
    public const int MaxLength = 30;
    public const string FallbackBase = "player";

    /// <summary>
    /// Problem values are reported in the order Check tests them: length, then characters, then
    /// consecutive spaces.
    /// </summary>
    public enum Problem { None, Length, Characters, ConsecutiveSpaces }

    // Letters (any script), decimal digits, spaces, hyphens, underscores.
    // Starting cut: no other signs for the moment (no leading/trailing ones).
    static readonly System.Text.RegularExpressions.Regex AllowedChars =
      new System.Text.RegularExpressions.Regex(@"^[\p{L}\p{Nd} _-]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// This is the complement of AllowedChars and is used to strip or replace disallowed characters
    /// one at a time.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex DisallowedChar =
      new System.Text.RegularExpressions.Regex(@"[^\p{L}\p{Nd} _-]", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a run of two or more mixed separators, such as "_-" or " -".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SeparatorRuns =
      new System.Text.RegularExpressions.Regex(@"[ _-]{2,}", System.Text.RegularExpressions.RegexOptions.Compiled);
    // Format controls and filler characters that render as blank but are
    // letters (category Lo) under \p{L}: they would let a name display as
    // nothing while passing the character check.
    static readonly System.Text.RegularExpressions.Regex BlankLetter =
      new System.Text.RegularExpressions.Regex(@"[\u115F\u1160\u3164\uFFA0]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Checks raw name input. The normalized (trimmed) name is always
    /// returned; a non-None problem means the normalized name is not a
    /// valid username.
    /// </summary>
    public static Problem Check(string raw, out string normalized)
    {
      // Null counts as empty. Length is measured after trimming, so "  ab  " fails Length with 2
      // characters.
      string n = (raw ?? "").Trim();
      normalized = n;
      // Length counts UTF-16 code units, so a letter outside the BMP counts as two.
      if (n.Length < MinLength || n.Length > MaxLength)
        return Problem.Length;
      if (!AllowedChars.IsMatch(n) || BlankLetter.IsMatch(n))
        return Problem.Characters;
      // Only double spaces are rejected. "a__b" and "a--b" are allowed.
      if (n.Contains("  "))
        return Problem.ConsecutiveSpaces;
      return Problem.None;
    }

    /// <summary>
    /// Player-facing validation message, or null when valid.
    /// </summary>
    public static string Validate(string raw, out string normalized)
    {
      // Check sets the normalized output even when this returns a message.
      switch (Check(raw, out normalized))
      {
        case Problem.Length:
          // With the current constants this reads "Username must be 3-30 characters".
          return $"Username must be {MinLength}-{MaxLength} characters";
        case Problem.Characters:
          return "Username may only contain letters, digits, spaces, hyphens, or underscores";
        case Problem.ConsecutiveSpaces:
          return "Username must not contain consecutive spaces";
        default:
          return null;
      }
    }

    /// <summary>
    /// Sanitizes free text (e.g. device platform information) into a
    /// compliant proposal: NBSP and Unicode spaces become regular spaces,
    /// disallowed characters and blank filler characters are stripped,
    /// whitespace runs are collapsed, trimmed, and truncated to 30
    /// characters. Returns null when nothing usable remains.
    /// </summary>
    public static string Clean(string raw)
    {
      if (string.IsNullOrEmpty(raw)) return null;
      // Tabs and Unicode space separators such as NBSP become plain spaces before stripping, so
      // they separate words instead of disappearing.
      string s = System.Text.RegularExpressions.Regex.Replace(raw, @"[\p{Zs}\t]", " ");
      s = DisallowedChar.Replace(s, "");
      // Blank filler characters pass the \p{L} strip and have to be removed separately.
      s = BlankLetter.Replace(s, "");
      // Collapsing happens after stripping, because removing characters can leave new double
      // spaces.
      s = System.Text.RegularExpressions.Regex.Replace(s, " {2,}", " ").Trim();
      // TrimEnd stops a cut from leaving a trailing space, which trimming inside Check would
      // otherwise shorten further.
      if (s.Length > MaxLength) s = s.Substring(0, MaxLength).TrimEnd();
      // A result that is still too short, for example "ab" or an empty string, comes back as null.
      if (Check(s, out string normalized) != Problem.None) return null;
      return normalized;
    }

    /// <summary>True when the name is compliant with the rules.</summary>
    public static bool IsValid(string raw) => Validate(raw, out _) == null;

    /// <summary>
    /// Derives a compliant default from an email. The address is
    /// anonymized into the symbol-free word: the local part is cut at
    /// '@' and at a '+' alias suffix, disallowed characters and blank
    /// filler characters become separators, separator runs collapse
    /// ("mary..white" reads as "mary-white"), and edges are trimmed.
    /// The distinctive part is the local part, so it survives
    /// truncation; padding with "user" and falling back to a generic
    /// base cover anonymized extremes such as "+user@gmail.com".
    /// </summary>
    public static string DeriveBaseFromEmail(string email)
    {
      string local = (email ?? "").Trim();
      int at = local.IndexOf('@');
      if (at >= 0)
        local = local.Substring(0, at);
      // The check is plus > 0, so a leading '+' is kept and then turned into '_'. "+user"
      // therefore becomes "_user", which trims to "user".
      int plus = local.IndexOf('+');
      if (plus > 0)
        local = local.Substring(0, plus);

      // Disallowed characters become '_' rather than being removed, so "mary.white" keeps its word
      // break as "mary_white".
      string s = BlankLetter.Replace(DisallowedChar.Replace(local, "_"), "_");
      // Each run is replaced by its first character: "mary..white" gives "mary__white", which
      // becomes "mary_white".
      s = SeparatorRuns.Replace(s, m => m.Value[0].ToString());
      s = s.Trim(' ', '_', '-');
      // Reached when the local part held only separators or symbols, for example "@x.com".
      if (s.Length == 0)
        s = FallbackBase;
      // A short name such as "al" becomes "al-user" (7 characters), which now meets MinLength.
      if (s.Length < MinLength)
        s += "-user";
      // The truncated end is trimmed so no separator dangles. Truncation only happens to names far
      // above MinLength, so the result stays at least MinLength.
      if (s.Length > MaxLength)
        s = s.Substring(0, MaxLength).Trim(' ', '_', '-');
      return s;
    }

    /// <summary>Appends a suffix ("-42") to a base name, truncating the base so the result fits.</summary>
    public static string WithSuffix(string baseName, string suffix)
    {
      // A long suffix makes room zero or negative, and then Substring throws. A null baseName
      // throws as well.
      string tail = "-" + suffix;
      int room = MaxLength - tail.Length;
      // Example: a 30-character base with suffix "42" has room 27, so the result is 27 base
      // characters plus "-42", or fewer if separators were trimmed from the cut.
      string b = baseName.Length > room ? baseName.Substring(0, room).TrimEnd(' ', '_', '-') : baseName;
      return b + tail;
    }
  }

  public class UserPublicInfo
  {
    [JsonProperty("uid", Order = 1)]
    public string Uid { get; set; } = "";
    [JsonProperty("username", Order = 2)]
    public string Username { get; set; } = "";
  }
}

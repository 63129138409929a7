/*
 * Holds the data around a project reset: a plan that lists what is kept, deleted or skipped (or
 * why the reset is refused), a result that serialises to snake_case JSON, and a one-shot,
 * time-limited authorisation. Arm stores a project uid, a nonce and the confirmed delete set.
 * TryConsume must then be called with the same uid and nonce within two minutes to release that
 * set. Every TryConsume clears the stored state, whether it succeeds or not.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data;

public sealed record ProjectResetKeptPlayfield(string From, string To, string EnvelopeId, string AssetPath);

public sealed class ProjectResetPlan
{
    public string? Error { get; init; }
    public ProjectResetReason Reason { get; init; }
    public IReadOnlyList<string> ReasonArgs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A plan built by Refuse has an empty Kept list, so it never recognises the project.
    /// </summary>
    public bool RecognisesProject => Error == null && Kept.Count > 0;

    public IReadOnlyList<ProjectResetKeptPlayfield> Kept { get; init; } =
        Array.Empty<ProjectResetKeptPlayfield>();
    public IReadOnlyList<string> SkippedFrom { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnmatchedPlayfields { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DeletePlayfields { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DeleteOthers { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> DisplayNames { get; init; } =
        new Dictionary<string, string>();
    public string? RulesEnvelopePath { get; init; }
    public string? AiEnvelopePath { get; init; }

    /// <summary>
    /// Rebuilt on every access; a path listed both as a playfield and as an other appears once.
    /// </summary>
    public IReadOnlyCollection<string> DeleteSet =>
        DeletePlayfields.Concat(DeleteOthers).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Each kept playfield adds a token, so confirming covers keeps as well as deletes; e.g.
    /// AssetPath "a/b" kept as To "X" gives "kept:a/b→X".
    /// </summary>
    public IReadOnlyCollection<string> ConfirmationSet =>
        DeleteSet
            .Concat(Kept.Select(KeptToken))
            .ToHashSet(StringComparer.Ordinal);

    internal const string KeptTokenPrefix = "kept:";

    public static string KeptToken(ProjectResetKeptPlayfield kept) =>
        KeptTokenPrefix + kept.AssetPath + "→" + kept.To;

    /// <summary>
    /// Only the reason, error and args are set, so every list stays empty.
    /// </summary>
    internal static ProjectResetPlan Refuse(
        ProjectResetReason reason, string error, params string[] args) =>
        new() { Reason = reason, Error = error, ReasonArgs = args };
}

public sealed class ProjectResetResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? ReasonCode { get; init; }

    public IReadOnlyList<ProjectResetKeptPlayfield> Kept { get; init; } =
        Array.Empty<ProjectResetKeptPlayfield>();
    public IReadOnlyList<string> SkippedFrom { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, int> DeletedByType { get; init; } =
        new Dictionary<string, int>();
    public IReadOnlyList<string> ClearedPayloads { get; init; } = Array.Empty<string>();
    public int DeletedTotal { get; init; }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, s_json);
    }

    /// <summary>
    /// A null DictionaryKeyPolicy leaves DeletedByType keys unchanged while property names become
    /// snake_case; null Error and ReasonCode are left out.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static ProjectResetResult Fail(
        string error,
        IReadOnlyList<ProjectResetKeptPlayfield>? kept = null) =>
        new()
        {
            Ok = false,
            Error = error,
            Kept = kept ?? Array.Empty<ProjectResetKeptPlayfield>()
        };

    /// <summary>
    /// Kept stays empty here, unlike Fail, which can carry the kept list.
    /// </summary>
    public static ProjectResetResult Refused(ProjectResetReason reason, string error) =>
        new()
        {
            Ok = false,
            Error = error + " — nothing was changed",
            ReasonCode = reason.ToString()
        };
}

public sealed class ProjectResetAuthorization
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Both arming and TryConsume read the time through this delegate, so replacing it changes when
    /// an arm expires.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    private readonly object m_Lock = new();
    private string? m_ProjectUid;
    private string? m_Nonce;
    private DateTimeOffset m_ExpiresAt;

    public bool IsArmed
    {
        get
        {
            lock (m_Lock)
            {
                return m_ProjectUid != null;
            }
        }
    }

    public void Arm(
        string projectUid,
        string nonce,
        IReadOnlyCollection<string> confirmedDeletes)
    {
        lock (m_Lock)
        {
            // An empty uid or nonce leaves the object disarmed, but the confirmed set and expiry
            // are still overwritten; any earlier arm is replaced either way.
            bool valid = !string.IsNullOrEmpty(projectUid) && !string.IsNullOrEmpty(nonce);
            m_ProjectUid = valid ? projectUid : null;
            m_Nonce = valid ? nonce : null;
            m_ConfirmedDeletes = confirmedDeletes ?? Array.Empty<string>();
            m_ExpiresAt = Clock() + Lifetime;
        }
    }

    private IReadOnlyCollection<string> m_ConfirmedDeletes = Array.Empty<string>();

    public void Disarm(string nonce)
    {
        lock (m_Lock)
        {
            // A non-matching nonce leaves the current arm in place, so a caller holding an older
            // nonce cannot cancel a newer arm.
            if (m_Nonce != null && string.Equals(m_Nonce, nonce, StringComparison.Ordinal))
            {
                m_ProjectUid = null;
                m_Nonce = null;
            }
        }
    }

    public bool TryConsume(string projectUid, string nonce, out IReadOnlyCollection<string> confirmedDeletes)
    {
        lock (m_Lock)
        {
            // The expiry check is inclusive: a call at exactly Arm time plus two minutes still
            // succeeds.
            bool ok = m_ProjectUid != null && m_Nonce != null
                && string.Equals(m_ProjectUid, projectUid, StringComparison.Ordinal)
                && string.Equals(m_Nonce, nonce, StringComparison.Ordinal)
                && Clock() <= m_ExpiresAt;
            confirmedDeletes = ok ? m_ConfirmedDeletes : Array.Empty<string>();
            // State is cleared even on failure, so one wrong uid, wrong nonce or late call uses up
            // the arm and Arm must run again.
            m_ProjectUid = null;
            m_Nonce = null;
            m_ConfirmedDeletes = Array.Empty<string>();
            return ok;
        }
    }
}

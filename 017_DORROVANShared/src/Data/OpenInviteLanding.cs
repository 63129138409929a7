using System.Text;
using System.Text.Json.Serialization;
using DORROVAN.Shared.Localization;
using lanrovel.shared.ClientServer.Users;

namespace DORROVAN.Shared.Data;

/// <summary>
/// One open-invite play field as seen by a player, in the shape a landing page
/// needs: its id, its name, and how many seats it plays.
/// </summary>
public sealed record OpenInvitePlayfieldOption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("seats")] int Seats);

/// <summary>
/// A play field resolved to what the landing page shows: a seat label, and -- only when
/// two fields share a seat count -- the field name as well, because the label alone
/// cannot tell them apart.
/// </summary>
public sealed record OpenInviteChoice(
    OpenInvitePlayfieldOption Option,
    string Label,
    string? Detail);

/// <summary>
/// DORROVAN-side knowledge for landing-page grants, kept in shared code so every side
/// that uses it agrees on it.
/// </summary>
public static class OpenInviteLanding
{
    /// <summary>The site's home page.</summary>
    public const string SiteHomeUrl = "https://www.studio-site.example/";

    /// <summary>The site's purchase section.</summary>
    public const string SitePurchaseUrl = "https://www.studio-site.example/#offer";

    /// <summary>
    /// Longest display name a landing page offers.
    /// </summary>
    public const int DisplayNameMax = 30;

    /// <summary>
    /// Serializes the play fields a landing link offers.
    /// </summary>
    public static string SerializeOptions(IEnumerable<OpenInvitePlayfieldOption> options) =>
        System.Text.Json.JsonSerializer.Serialize(options.ToList());

    /// <summary>
    /// Tolerant by design: a payload that cannot be read returns an empty list, and
    /// options without an id are dropped. The result is sorted.
    /// </summary>
    public static List<OpenInvitePlayfieldOption> ParseOptions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            // A JSON null payload deserializes to null and becomes an empty list; null entries and
            // entries without id are filtered before sorting.
            return Sort((System.Text.Json.JsonSerializer.Deserialize<List<OpenInvitePlayfieldOption>>(json) ?? new())
                .Where(o => o != null && !string.IsNullOrEmpty(o.Id)));
        }
        catch (System.Text.Json.JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// One ordering shared by every surface that lists these, so they present a grant's
    /// fields in the same order. Fewest seats first, unknown count last,
    /// then by name so equal counts do not shuffle between screens.
    /// </summary>
    public static List<OpenInvitePlayfieldOption> Sort(IEnumerable<OpenInvitePlayfieldOption> options) =>
        options.OrderBy(o => o.Seats <= 0 ? int.MaxValue : o.Seats)
               .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>
    /// Whether the visitor should be shown the choice prompt at all. With zero or one
    /// option there is nothing to choose.
    /// </summary>
    public static bool NeedsChoice(IReadOnlyCollection<OpenInvitePlayfieldOption> options) => options.Count > 1;

    /// <summary>
    /// The localized seat label: single seat, several seats, or an unknown count.
    /// </summary>
    public static string SeatsLabel(int seats)
    {
        if (seats == 1) return Localizer.Get("open_invite_seats_single");
        // Reached only for zero or negative counts, since 1 returned above; larger counts fill the
        // plural format.
        if (seats <= 1) return Localizer.Get("open_invite_seats_unknown");
        return string.Format(Localizer.Get("open_invite_seats_many"), seats);
    }

    /// <summary>
    /// The detail line a landing page shows beside a project's display name: the seat
    /// count or range and the owner, whichever are known, joined with " · ". A single
    /// seat count uses the same label as <see cref="SeatsLabel"/>.
    /// </summary>
    /// <remarks>
    /// Null when nothing is known, so the page omits the caption rather than printing an
    /// empty row.
    /// </remarks>
    public static string? DetailsLine(int minSeats, int maxSeats, string? owner)
    {
        // An unknown max (0 or below) drops the seat part; equal min and max use the single label,
        // e.g. 4/4 gives the "many" label, 2/4 the range.
        var people = maxSeats <= 0
            ? null
            : minSeats == maxSeats
                ? SeatsLabel(maxSeats)
                : string.Format(Localizer.Get("lobby_players_range"), minSeats, maxSeats);
        var author = string.IsNullOrWhiteSpace(owner) ? null : string.Format(Localizer.Get("lm_by_author"), owner);

        var parts = new[] { people, author }.Where(x => !string.IsNullOrEmpty(x)).ToList();
        // Example: seats 2 to 4 with owner "Ann" gives "<range> · <by Ann>"; with neither known
        // the result is null.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Resolves raw options into what the page shows: each field's seat label, with the
    /// field name attached only where two fields share a seat count.
    /// Ambiguity is detected here, from the set, so the prompt never guesses per field.
    /// </summary>
    public static List<OpenInviteChoice> BuildChoices(IEnumerable<OpenInvitePlayfieldOption> options)
    {
        var sorted = Sort(options);
        // Grouping is by raw seat count, so two fields with unknown counts (0 and 0) also get
        // names; 0 and -1 do not, though both read as unknown.
        var shared = sorted.GroupBy(o => o.Seats).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        return sorted.Select(o => new OpenInviteChoice(o, SeatsLabel(o.Seats), shared.Contains(o.Seats) ? o.Name : null)).ToList();
    }

    /// <summary>
    /// The display-name rule shown on the landing prompt: null when the name passes
    /// the grant display-name check, otherwise the localized rules text.
    /// </summary>
    public static string? ValidateDisplayName(string name)
    {
        return GrantDisplayNames.Validate(name, out _) is GrantDisplayNames.Problem.None
            ? null
            : Localizer.Get("host_landing_name_rules");
    }

    /// <summary>
    /// The name the prompt suggests: the host's current display name when it is a real
    /// one. Guest and grant names are offered as empty.
    /// </summary>
    public static string SuggestedName(string currentUsername)
    {
        var name = (currentUsername ?? "").Trim();
        // Trimmed first, so " Guest 12" still counts as a guest name; the prefix checks are
        // case-sensitive.
        if (name.Length == 0
            || name.StartsWith("Guest ", StringComparison.Ordinal)
            || name.StartsWith("grant:", StringComparison.Ordinal)) return "";
        return name;
    }

    /// <summary>
    /// Whether an image is named as the welcome screen.
    /// </summary>
    public static bool IsWelcomeImageName(string? displayName) =>
        IsImageNamed(displayName, ProjectImageRole.WelcomeScreen);

    /// <summary>
    /// Whether an image carries <paramref name="role"/>'s name. Case- and
    /// separator-insensitive; a trailing extension is ignored.
    /// </summary>
    /// <remarks>
    /// Titles keep a suffix match; the other roles are matched against an exact
    /// name set, so "InviteHeader_v2.png" is not taken as the invite header.
    /// </remarks>
    public static bool IsImageNamed(string? displayName, ProjectImageRole role)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return false;
        var core = displayName!.Trim();
        var dot = core.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name like ".welcome" whole; only text after the last dot is
        // removed, so "welcome.screen.png" becomes "welcome.screen" then "welcomescreen".
        if (dot > 0) core = core[..dot];
        var sb = new StringBuilder(core.Length);
        foreach (var c in core)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        var normalized = sb.ToString();
        if (role == ProjectImageRole.TitleImage)
            return normalized.EndsWith("title", StringComparison.Ordinal);
        var names = role switch
        {
            ProjectImageRole.InviteHeader => s_InviteHeaderNames,
            ProjectImageRole.GameOverHeader => s_GameOverHeaderNames,
            _ => s_WelcomeNames,
        };
        return names.Contains(normalized);
    }

    private static readonly HashSet<string> s_WelcomeNames =
        new(StringComparer.Ordinal) { "welcomescreen", "welcome" };
    private static readonly HashSet<string> s_InviteHeaderNames =
        new(StringComparer.Ordinal) { "inviteheader" };
    private static readonly HashSet<string> s_GameOverHeaderNames =
        new(StringComparer.Ordinal) { "gameoverheader" };

    /// <summary>
    /// Links rendered on the landing page, as localization key and URL.
    /// </summary>
    public static readonly IReadOnlyList<(string LabelKey, string Url)> SiteLinks = new[]
    {
        ("player_header_design_your_own", SiteHomeUrl),
    };
}

namespace lanrovel.app.BotRun;

using System.Net.Http;
using System.Text.Json;
using lanrovel.client.CommonServices;
using lanrovel.client.Network;
using lanrovel.shared.ClientServer.Common;

/// <summary>
/// DORROVAN-W *offers* the sign-in it has, and this *asks*: it turns the offer into a working session
/// (restoring through DORROVAN's codec). If that fails, or there is nothing to offer, the outcome says why.
/// </summary>
internal static class SiteSignIn
{
    /// <summary>The states recorded in the result file: the three the site reports, plus why there are none.</summary>
    public static class States
    {
        public const string Waiting = "waiting";
        public const string Checking = "checking";
        public const string SignedIn = "signed_in";
        public const string NotRemembered = "not_remembered";
        public const string SignedOut = "signed_out";
        public const string RenewalFailed = "renewal_failed";
        public const string NotProduction = "not_production";
        public const string MainWindowElsewhere = "main_window_elsewhere";
        public const string NoMainWindow = "no_main_window";
        public const string Unreadable = "unreadable";
    }

    /// <summary>The reasons DORROVAN-W gives for having nothing to offer; any other value is a contract error.</summary>
    public static readonly IReadOnlyList<string> Unavailable =
    [
        States.NotProduction,
        States.MainWindowElsewhere,
        States.NoMainWindow,
        States.Unreadable,
    ];

    /// <summary>What DORROVAN-W offered, as the marker on its standard output.</summary>
    public sealed record Offer(string? AuthState, string? RememberMe, string? Unavailable, string? Detail);

    /// <summary>What came of accepting an offer, in the terms the result file speaks.</summary>
    public sealed record Outcome(string State, AuthenticationManager? Login, string? Detail);

    /// <summary>
    /// The offer from DORROVAN-W's standard output line.
    /// <exception cref="FormatException">The line is not a site-sign-in marker.</exception>
    /// </summary>
    public static Offer Parse(string line)
    {
        try
        {
            // The whole line must be one JSON value; a JsonException from any malformed text is
            // rethrown below as FormatException, so callers only catch one type.
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("site_sign_in", out var body)
                || body.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("not a site_sign_in message.");
            }
            var offer = new Offer(String(body, "auth_state"), String(body, "remember_me"),
                String(body, "unavailable"), String(body, "detail"));
            // A reason outside the four known ones is rejected rather than passed on, so the
            // result file never records a state nobody expects.
            if (offer.Unavailable is not null
                && !Unavailable.Contains(offer.Unavailable))
            {
                throw new FormatException(
                    $"site_sign_in.unavailable '{offer.Unavailable}' is none of {string.Join(", ", Unavailable)}.");
            }
            // An offer is either the site's values or a reason there are none; both at once is
            // ambiguous and rejected. Neither at once is allowed and ends as signed out.
            if ((offer.Unavailable is not null) && (offer.AuthState is not null || offer.RememberMe is not null))
            {
                throw new FormatException("site_sign_in has both the site's values and a reason there are none.");
            }
            return offer;
        }
        catch (JsonException ex)
        {
            throw new FormatException($"not JSON: {ex.Message}", ex);
        }
    }

    /// <summary>The text property, absent as null but never as any other type.</summary>
    private static string? String(JsonElement body, string name)
    {
        // A missing property and an explicit JSON null both read as null; a number, bool or object
        // is a contract error, not silently ignored.
        return !body.TryGetProperty(name, out var value)
            ? null
            : value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Null => null,
                _ => throw new FormatException($"site_sign_in.{name} is not a string."),
            };
    }

    /// <summary>
    /// Turns the offer into a restored session through <see cref="AuthStateHandoff" />.
    /// The create is injected so the flow is checkable without a password store or a single request.
    /// </summary>
    public static async Task<Outcome> SignInAsync(Offer offer, Func<string, AuthenticationManager> create)
    {
        // The site's own reason is passed through unchanged as the state, with its detail.
        if (offer.Unavailable is not null)
        {
            return new Outcome(offer.Unavailable, null, offer.Detail);
        }
        AuthenticationManager? login = null;
        try
        {
            var plan = AuthStateHandoff.PlanRestore(null, null, offer.AuthState, offer.RememberMe);
            // Anything but a local store with serialized state means nothing to restore; a
            // remember-me of "0" tells "not remembered" apart from plain signed out.
            if (plan.Store != AuthStateStore.ProfileWide || plan.SerializedState is null)
            {
                return new Outcome(offer.RememberMe == "0"
                    ? States.NotRemembered : States.SignedOut, null, null);
            }
            login = create(plan.SerializedState);
            if (await login.TryRestoreAuthentication())
            {
                return new Outcome(States.SignedIn, login, null);
            }
            // A failed restore disposes the manager here, since the outcome only carries a login
            // on success and the caller never sees this one.
            login.Dispose();
            return new Outcome(States.RenewalFailed, null, "the servers did not renew it");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            login?.Dispose();
            return new Outcome(States.RenewalFailed, null, ex.Message);
        }
        catch (Exception ex)
        {
            login?.Dispose();
            // Only the exception type name goes into the detail, not its message.
            return new Outcome(States.Unreadable, null, $"the stored sign-in could not be used ({ex.GetType().Name})");
        }
    }
}

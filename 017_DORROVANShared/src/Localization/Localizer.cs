using DORROVAN.Shared.Services;
namespace DORROVAN.Shared.Localization;
public static class Localizer
{
    private static ILocalizationService _current = new EnglishOnlyLocalizationService();
    /// <summary>
    /// The default service is wired here; SetService moves the same handler to each later service.
    /// </summary>
    static Localizer() => _current.OnLocaleChanged += RaiseLocaleChanged;
    public static void SetService(ILocalizationService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Unhook the outgoing service first, so a locale change from a replaced service no longer
        // reaches this class's subscribers.
        _current.OnLocaleChanged -= RaiseLocaleChanged;
        _current = service;
        _current.OnLocaleChanged += RaiseLocaleChanged;
    }
    public static ILocalizationService CurrentService => _current;
    public static string Get(string key) => _current.Get(key);
    // Lookup of a key that may legitimately be missing (e.g. an asset without its optional
    // *_loc.txt).
    public static string? GetOrNull(string key) => _current.GetOrNull(key);
    // Resolve one UI-display string. felt_ keys display their translation (a "felt_..|args"
    // value carries identifier GUIDs after the pipe); any other string is returned as is,
    // so user-authored texts and names pass through untouched.
    // A missing felt_ key falls back to its raw key.
    public static string KeyText(string text) => KeyText(text, GetOrNull);
    // Pure seam over KeyText for tests: the lookup is injected rather than read from the
    // current service.
    public static string KeyText(string? text, Func<string, string?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        if (string.IsNullOrEmpty(text) || !text.StartsWith("felt_", StringComparison.Ordinal))
            return text ?? "";
        // Splitting on every pipe means an argument can never itself contain '|'; each extra part
        // fills the placeholder one below its index, so "felt_a|x|y" fills {0} with x and {1} with
        // y.
        var parts = text.Split('|');
        var resolved = lookup(parts[0]);
        // An unknown felt_ key yields the whole original text, pipe arguments included, not just
        // the key part.
        if (resolved is null) return text;
        for (int i = 1; i < parts.Length; i++) // {0}, {1}... carry the info's identifier GUIDs
            resolved = resolved.Replace("{" + (i - 1) + "}", parts[i], StringComparison.Ordinal);
        return resolved;
    }
    public static string CurrentLocale => _current.CurrentLocale;
    // Thin add/remove over a private backing field, so the event is re-raised from whichever
    // service is current.
    private static Action? _localeChanged;
    /// <summary>
    /// Reads the backing field at raise time, so handlers added or removed after SetService still
    /// apply.
    /// </summary>
    private static void RaiseLocaleChanged() => _localeChanged?.Invoke();
    public static event Action OnLocaleChanged
    {
        add => _localeChanged += value;
        remove => _localeChanged -= value;
    }
    /// <summary>Read-only: number of subscribers on the <c>OnLocaleChanged</c> multicast event.
    /// Diagnostics/tests only — does not expose the event or allow raising it.</summary>
    public static int LocaleChangedSubscriberCount => _localeChanged?.GetInvocationList().Length ?? 0;

    /// <summary>Read-only: concrete target CLR type names for each subscriber (<c>"static"</c>
    /// for static-method subscribers). Diagnostics/tests only — does not expose the event.</summary>
    public static IReadOnlyList<string> LocaleChangedSubscriberTargetTypes
    {
        get
        {
            var list = _localeChanged?.GetInvocationList();
            if (list is null || list.Length == 0) return Array.Empty<string>();
            var names = new string[list.Length];
            for (int i = 0; i < list.Length; i++)
                names[i] = list[i].Target?.GetType().FullName ?? "static";
            return names;
        }
    }
}

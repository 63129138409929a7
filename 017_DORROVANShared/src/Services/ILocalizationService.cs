namespace DORROVAN.Shared.Services;

/// <summary>
/// Runtime locale service loaded from the project archive's <c>i18n/{locale}.json</c> flat
/// lookup map. Phase 3 of MOBILEi18nPlan.md. Descendant of desktop's
/// <c>TranslationService</c>, but with FullPath stripped from source strings so
/// every locale file normalizes to a single cross-locale key per string.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// The active locale code, as passed to SetLocaleAsync.
    /// </summary>
    string CurrentLocale { get; }

    /// <summary>
    /// Look up a flat key. Returns a sensible fallback if the key isn't
    /// translated — <b>but always logs a <c>missing:{key}</c> entry via
    /// <c>Logger.chainLogError</c></b> (joins the log-viewer chain so
    /// the missing key lands in the same place as any other rule-
    /// engine error). So "No translation" strings in the UI are a
    /// signal the key needs to be added to every locale, not a
    /// silent fallback.
    /// </summary>
    string Get(string key);

    /// <summary>
    /// Returns null when the lookup falls back to returning the key
    /// itself. Use this in paths that would otherwise SHOW the raw key
    /// to the user but should instead fall back to a caller-constructed
    /// phrase (e.g. a locale-flavored plural built via string.Format).
    /// </summary>
    string? GetOrNull(string key)
    {
        // Treats a result equal to the key as untranslated, so a translation that is truly the key
        // text also returns null.
        var result = Get(key);
        // Ordinal, so a result differing only in case counts as a translation.
        return string.Equals(result, key, StringComparison.Ordinal) ? null : result;
    }

    /// <summary>
    /// Fetch the locale file from the current project's archive and cache.
    /// Called on project open + when the user switches locale in the top-bar
    /// Set Option panel. Falls back to the platform default (DORROVAN archive's
    /// default locale, typically 'en_CA') if the requested locale can't be
    /// resolved via locateAssetWithFallback.
    /// </summary>
    Task SetLocaleAsync(string localeCode);

    /// <summary>
    /// Raised after a locale switch so views can re-read their strings.
    /// </summary>
    event Action? OnLocaleChanged;
}

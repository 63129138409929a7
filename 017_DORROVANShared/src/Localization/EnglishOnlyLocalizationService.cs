/*
 * Looks up English text by key and ignores locale switching, so the locale stays "en" and no
 * subscriber is ever notified.
 */
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Localization;

/// <summary>
/// Minimal ILocalizationService that returns plain English strings.
/// </summary>
public class EnglishOnlyLocalizationService : ILocalizationService
{
    public string CurrentLocale => "en";

    /// <summary>
    /// An unknown key is returned unchanged rather than failing.
    /// </summary>
    public string Get(string key)
        => LocaleKeys.English.TryGetValue(key, out var s) ? s : key;

    public Task SetLocaleAsync(string localeCode) => Task.CompletedTask;

    public event Action? OnLocaleChanged { add { } remove { } }
}

namespace DORROVAN.Shared.Services;

/// <summary>
/// Persisted window bounds for a designer page, keyed by page identifier
/// (e.g. "card-index"). Used by <see cref="ISettingsService.GetWindowBoundsAsync"/>
/// / <see cref="ISettingsService.SaveWindowBoundsAsync"/> so every tool page
/// opens at the same size and position across sessions.
/// </summary>
public sealed record WindowBounds(int Left, int Top, int Width, int Height);

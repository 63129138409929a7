namespace lanrovel.plugins.models;

/// <summary>
/// Visual-hint highlight styles. Unknown values fall back to the plugin's
/// default at the point of use.
/// </summary>
public enum HighlightMode
{
  /// <summary>
  /// None is first, so it is the default value of an uninitialised field.
  /// </summary>
  None,
  Steady,
  Pulse,
  Ring,
  Dot
}

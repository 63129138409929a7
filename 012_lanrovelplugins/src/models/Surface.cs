namespace lanrovel.plugins.models;

/// <summary>
/// Which editor mode a plugin's options appear under (9c.3, DECKEDITOR.md
/// N4/N6/N9).  Felt = normal (gameplay) mode; Editor = the editing toggle is
/// on (BundleEditor's bundle-editing surface); All = both.  The editor filters
/// <c>getConfig()</c> options by this tag — it never hard-codes a per-plugin
/// allow-list.  A plugin whose own save/capture/duplicate is direct-manipulation
/// returns <see cref="Felt"/> from <c>surface()</c> — it never appears in Editor
/// mode (direct manipulation IS its editing surface there).
/// </summary>
[Flags]
public enum Surface
{
  /// <summary>
  /// Bit flags, so a plugin may combine modes; test with HasFlag rather than equality, since All
  /// equals neither Felt nor Editor.
  /// </summary>
  Felt = 1 << 0,
  /// <summary>BundleEditor's bundle-editing surface.</summary>
  Editor = 1 << 1,
  /// <summary>
  /// All is 3, the union of Felt (1) and Editor (2).
  /// </summary>
  All = Felt | Editor
}

namespace lanrovel.plugins.models;

/// <summary>
/// What an owner's <c>getConfig</c> field is — and therefore how the
/// settings editor shows it. The editor never hard-codes a plugin anymore;
/// it renders from this (7e).
/// </summary>
public enum PluginConfigFieldType
{
  /// <summary>
  /// The first four are scalar types; the rest tell the editor to use a picker or list control
  /// rather than a plain input.
  /// </summary>
  String,
  Int,
  Float,
  Bool,
  /// <summary>A fixed set of options — the field carries <c>choices</c>.</summary>
  Choice,
  /// <summary>A list of strings (already a <c>string</c> in the schema).</summary>
  StringList,
  /// <summary>
  /// A card-attribute NAME (SEMANTICS.md §7) — value is a single string.
  /// The editor's pickers author this and never parse the string.
  /// </summary>
  AttributeName,
  /// <summary>A list of attribute VALUES (the Random picker's value set).</summary>
  AttributeValues,
  /// <summary>
  /// A container ID by reference (BundleEditor/DECKEDITOR.md "The connection
  /// story" — How the deck story stays fixed): value is one ID string, or
  /// list/map owners declare their own shape. The Container Graph resolves
  /// by this declaration, not by plugin-class code.
  /// </summary>
  ContainerRef
}

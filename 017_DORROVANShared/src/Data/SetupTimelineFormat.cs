/*
 * Declares the recipe's JSON shape for System.Text.Json. SetupTimeline is the root: it holds the
 * header, the view flags, the table rules, a board override and the step list. The smaller classes
 * are the nested objects that the root and its render blocks carry. Every member is init-only, so
 * a recipe is built whole from JSON rather than edited in place. Required members must be present
 * in the text, while nullable ones may be left out; the strict reader omits them when writing and,
 * except for a grid's board beside its boardUid, reports an explicit null on them as a fault.
 * Members marked with JsonPropertyName use that key; the rest use their C# names unchanged.
 */
using System.Text.Json.Serialization;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The recipe's on-disk shape.
/// </summary>
/// <remarks>
/// <para>
/// Field names and types are the format. Renaming one, or changing how it is stored, strands
/// every setup already written.
/// </para>
/// </remarks>
public sealed class SetupTimeline
{
    // ---- header -------------------------------------------------------------------------------

    /// <summary>Schema version.</summary>
    public required int Version { get; init; }

    /// <summary>Random seed of the run.</summary>
    public required int Seed { get; init; }

    /// <summary>Null on recipes saved before it was recorded.</summary>
    public int? RecipeVersion { get; init; }

    /// <summary>
    /// Who built the recipe.
    /// </summary>
    public string? BuiltBy { get; init; }

    // ---- table view ---------------------------------------------------------------------------

    public required string ViewMode { get; init; }
    /// <summary>
    /// Null here means the key is absent. The write options omit null members, and the audit
    /// reports an explicit null on an optional member as a fault, so a recipe carries each flag
    /// only when it was set.
    /// </summary>
    public bool? ShowCursors   { get; init; }
    public bool? FaceMe        { get; init; }
    public bool? HandsEnabled  { get; init; }
    public bool? HintsEnabled  { get; init; }
    public bool? HandPeekLocked { get; init; }
    /// <summary>
    /// Doubles are written through RoundTripDoubleConverter as the shortest digits that read back
    /// as the same value. The audit refuses a non-finite literal, and also a literal such as 1e-400
    /// that underflows to 0, since it would not write back as itself.
    /// </summary>
    public double? HandPeekT   { get; init; }

    public bool? MirrorPlayers { get; init; }

    public bool? WizardSeen    { get; init; }

    public string? CardMenu    { get; init; }
    /// <summary>
    /// Raw JSON kept as a JsonElement: the audit's Check returns as soon as it meets JsonElement,
    /// so nothing inside this value is checked against the model.
    /// </summary>
    public System.Text.Json.JsonElement? ContextMenu { get; init; }
    public HintLook? HintLook  { get; init; }

    // ---- rules & table -------------------------------------------------------------------------

    public TableSettings? Table { get; init; }

    // ---- board override ------------------------------------------------------------------------

    public double? BoardW { get; init; }
    public double? BoardH { get; init; }
    public double? BoardX { get; init; }
    public double? BoardY { get; init; }

    // ---- the run itself ------------------------------------------------------------------------
    public required List<SetupStep> Steps { get; init; }
    /// <summary>
    /// Required and non-nullable, so an absent list is a 'missing' issue. A null entry is a 'null'
    /// issue because element nullability is read from this property's annotation, which marks the
    /// strings as non-null.
    /// </summary>
    public required List<string> ReferencedPlugins { get; init; }
    public List<string>? ReferencedWidgets { get; init; }
}

/// <summary>A block or step location — four plain ints.</summary>
public sealed class StepAddress
{
    /// <summary>
    /// SetupTimelineMigration builds addresses with ComponentType 1, SiteIndex 0, SequenceIndex 0
    /// and a chosen GroupIndex. When comparing addresses, it reads a missing ComponentType as 1 and
    /// a missing SiteIndex as 0.
    /// </summary>
    public required int ComponentType { get; init; }
    public required int SiteIndex { get; init; }
    public required int GroupIndex { get; init; }
    public required int SequenceIndex { get; init; }
}

/// <summary>How the source/destination hints look on the table. Presentation only.</summary>
public sealed class HintLook
{
    public string? Color { get; init; }
    public required string Source { get; init; }
    public required string Dest   { get; init; }
}

/// <summary>The table's rule settings.</summary>
public sealed class TableSettings
{
    /// <summary>
    /// The key is lower-case 'rules' here, while the root names this object by its C# name 'Table'.
    /// </summary>
    [JsonPropertyName("rules")] public required List<RuleInstance> Rules { get; init; }
}

/// <summary>One turned-on rule — plugin name + config blob.</summary>
public sealed class RuleInstance
{
    /// <summary>
    /// Only Plugin is required, so a rule carrying just a plugin name, with no id and no config,
    /// passes the audit.
    /// </summary>
    [JsonPropertyName("id")]     public string? Id { get; init; }
    [JsonPropertyName("plugin")] public required string Plugin { get; init; }
    [JsonPropertyName("config")] public System.Text.Json.JsonElement? Config { get; init; }
}

/// <summary>Per-card face-up override.</summary>
public sealed class FaceOverride
{
    public required string Id { get; init; }
    public required bool FaceUp { get; init; }
}

/// <summary>
/// A pad's on-table style.
/// </summary>
public sealed class ZoneRender
{
    /// <summary>
    /// Every required member is written even when it holds false, 0 or an empty string, because the
    /// write rules set ShouldSerialize to always true for required properties.
    /// </summary>
    [JsonPropertyName("type")]          public required string Type { get; init; }
    [JsonPropertyName("containerKind")] public required string ContainerKind { get; init; }
    [JsonPropertyName("layout")]        public required string Layout { get; init; }
    [JsonPropertyName("accepts")]       public required string Accepts { get; init; }
    [JsonPropertyName("faceUp")]        public required bool   FaceUp { get; init; }
    [JsonPropertyName("slots")]         public required int    Slots { get; init; }
    [JsonPropertyName("slotMax")]       public required int    SlotMax { get; init; }
    [JsonPropertyName("stacking")]      public required bool   Stacking { get; init; }
    [JsonPropertyName("organic")]       public required bool   Organic { get; init; }
    [JsonPropertyName("color")]         public required string Color { get; init; }
    [JsonPropertyName("slotColors")]    public required List<string> SlotColors { get; init; }
    [JsonPropertyName("faceMode")]      public required string FaceMode { get; init; }
    [JsonPropertyName("faceLock")]      public required bool   FaceLock { get; init; }
    [JsonPropertyName("trickMode")]     public required bool   TrickMode { get; init; }
    [JsonPropertyName("multiDrop")]     public string?  MultiDrop { get; init; }
    [JsonPropertyName("dual")]          public bool?    Dual { get; init; }
    [JsonPropertyName("cells")]         public System.Text.Json.JsonElement? Cells { get; init; }
    [JsonPropertyName("sortSpec")]      public System.Text.Json.JsonElement? SortSpec { get; init; }
    [JsonPropertyName("enabledPlugins")] public List<string>? EnabledPlugins { get; init; }
    [JsonPropertyName("rules")]         public List<RuleInstance>? Rules { get; init; }
    [JsonPropertyName("pluginConfig")]  public System.Text.Json.JsonElement? PluginConfig { get; init; }
    [JsonPropertyName("rot")]           public double? Rot { get; init; }
    [JsonPropertyName("scale")]         public double? Scale { get; init; }
    [JsonPropertyName("tabDir")]        public string?  TabDir { get; init; }
    [JsonPropertyName("tabCards")]      public int?     TabCards { get; init; }
    [JsonPropertyName("tabStepX")]      public double?  TabStepX { get; init; }
    [JsonPropertyName("tabStepY")]      public double?  TabStepY { get; init; }
    [JsonPropertyName("hoverInfo")]     public bool?    HoverInfo   { get; init; }
    [JsonPropertyName("cardMenu")]      public bool?    CardMenu    { get; init; }
    [JsonPropertyName("contextMenu")]   public System.Text.Json.JsonElement?   ContextMenu { get; init; }
    [JsonPropertyName("mirrorKey")]     public string?  MirrorKey   { get; init; }
    [JsonPropertyName("areaW")]         public double?  AreaW   { get; init; }
    [JsonPropertyName("areaH")]         public double?  AreaH   { get; init; }
    [JsonPropertyName("areaVis")]       public string?  AreaVis { get; init; }
    [JsonPropertyName("autoFill")]      public bool?     AutoFill   { get; init; }
    /// <summary>
    /// When the migration moves the deck into the free placement group, a fillFrom that points at
    /// the deck's old slot is rewritten to the new address.
    /// </summary>
    [JsonPropertyName("fillFrom")]      public StepAddress? FillFrom  { get; init; }
    [JsonPropertyName("hideWhenEmpty")] public bool?     HideWhenEmpty { get; init; }
}

/// <summary>A grid's on-table board and settings. See <see cref="ZoneRender"/>.</summary>
public sealed class GridRender
{
    /// <summary>
    /// When BoardUid is set, board is written even as null, and the audit accepts board:null only
    /// when a boardUid key sits beside it.
    /// </summary>
    [JsonPropertyName("boardUid")]       public string? BoardUid { get; init; }
    [JsonPropertyName("board")]          public System.Text.Json.JsonElement? Board { get; init; }
    [JsonPropertyName("name")]           public string? Name { get; init; }
    [JsonPropertyName("enabledPlugins")] public List<string>? EnabledPlugins { get; init; }
    [JsonPropertyName("rules")]          public List<RuleInstance>? Rules { get; init; }
    [JsonPropertyName("faceLock")]       public bool? FaceLock { get; init; }
    [JsonPropertyName("faceMode")]       public string? FaceMode { get; init; }
}

using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Merge properties saved on the playfield template over the JSON the editor
/// is about to write. Does not replace the whole blob — a stored key is taken only where
/// the editor's value still matches the snapshot loaded this session.
/// </summary>
public static class PlayfieldDefinitionSaveMerge
{
    /// <summary>Suffix for the template playfield definition file under the definitions directory.</summary>
    public const string PlayfieldDefinitionSuffix = ".playfield-definition.json";

    /// <summary>True when <paramref name="definitionPath"/> is a project template playfield JSON path.</summary>
    public static bool IsPlayfieldDefinitionPath(string definitionPath)
    {
        // Matching is case-insensitive on the suffix only; null or empty is never a definition
        // path.
        return !string.IsNullOrEmpty(definitionPath)
               && definitionPath.EndsWith(PlayfieldDefinitionSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="editorJson">Snapshot being written by the editor.</param>
    /// <param name="storedJson">Current disk contents.</param>
    /// <param name="loadedJson">Snapshot loaded this session (<see cref="EditorContext.PlayfieldTemplateDiskBaseline"/>).</param>
    public static string Merge(string? editorJson, string? storedJson, string? loadedJson)
    {
        // With nothing to merge against, the editor JSON is returned as is, including null or
        // whitespace.
        if (string.IsNullOrWhiteSpace(editorJson) || string.IsNullOrWhiteSpace(storedJson))
            return editorJson!;

        JObject editor;
        JObject stored;
        JObject? loaded;
        try
        {
            editor = ParseObject(editorJson);
            stored = ParseObject(storedJson);
            loaded = string.IsNullOrWhiteSpace(loadedJson) ? null : ParseObject(loadedJson);
        }
        catch (Exception)
        {
            // Any parse failure, including a non-object root, keeps the editor's output rather
            // than losing the save.
            return editorJson;
        }

        // The result is built on a deep clone so the parsed editor object stays intact for the
        // comparisons below.
        JObject merged = (JObject)editor.DeepClone();
        var touched = false;

        foreach (JProperty p in stored.Properties())
        {
            JToken? editorVal = editor[p.Name];
            JToken? loadedVal = loaded?[p.Name];
            // With no loaded snapshot, a stored key is only taken where the editor lacks it
            // entirely.
            var editorMatchesLoadedDisk = loaded == null
                ? editorVal == null
                : JToken.DeepEquals(editorVal, loadedVal);

            // A value the editor changed this session always wins over disk.
            if (!editorMatchesLoadedDisk)
                continue;
            // Keys already equal to disk are skipped so an unchanged save returns the original
            // editor string byte for byte.
            if (JToken.DeepEquals(editorVal, p.Value))
                continue;

            merged[p.Name] = p.Value.DeepClone();
            touched = true;
        }

        // Only a merge that changed something is re-serialized, indented.
        return touched
            ? merged.ToString(Newtonsoft.Json.Formatting.Indented)
            : editorJson;
    }

    private static JObject ParseObject(string json)
    {
        // Date parsing is off so ISO-like strings stay strings and compare and round-trip
        // unchanged.
        using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }
}

/// <summary>
/// Definition for a playfield layout template.
/// Extends BlockDefinition to participate in the standard DORROVAN element system.
/// Can be saved as a template and loaded into playfield editors/viewers.
/// </summary>
[Serializable]
public class PlayfieldDefinition : BlockDefinition
{
    /// <summary>
    /// Tracks the playfield semantic-model generation that introduced stable hierarchy sites/groups.
    /// 0 or omitted = legacy flow layout compatibility; 1 = stable sites plus hand groups.
    /// </summary>
    public int CardModelVersion = 0;

    /// <summary>
    /// Whether this template allows freeform (absolute positioned) piles on the layout table.
    /// </summary>
    public bool EnableFreeformTable = false;

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool EnablePlayerHandOverlay;

    /// <summary>
    /// Captured plugin header descriptions used to annotate plugin dropdowns.
    /// Key = plugin type name (matches the key used in <see cref="CardLayoutData.PluginNamespaces"/>),
    /// value = entry holding flavor-text description and builtin-vs-user flag.
    /// </summary>
    public Dictionary<string, PluginInfoEntry> PluginInfo = new();

    /// <summary>
    /// BGWidget descriptions captured at design time, keyed by widget ID.
    /// </summary>
    public Dictionary<string, WidgetInfoEntry> WidgetInfo = new();

    /// <summary>
    /// Serialized <c>SetupTimeline</c> as JSON. Stored as a string so <c>DORROVAN.Shared</c> stays
    /// free of plugin-side types.
    /// </summary>
    public string SetupTimelineJson = "";

    /// <summary>
    /// Captured number of players the playfield was last designed for.
    /// </summary>
    public int NumberOfPlayers = 4;

    /// <summary>
    /// Lighting defaults: angle and altitude in degrees, the other three read as 0..1 fractions.
    /// </summary>
    public float LightAngleDeg = 135f;
    public float LightAltitudeDeg = 55f;
    public float Ambient = 0.70f;
    public float ShadowDarkness = 0.25f;
    public float ShadowSoftness = 0.2f;

    public PlayfieldDefinition() : base()
    {
    }
}

/*
 * Builds a catalog template from one component by walking outward from its root envelope. It
 * follows every 32-hex envelope id found in envelope text and JSON assets, and collects the bytes
 * of every file it reaches. Sheets from reusable deck bakes are added next. Keyword manifest
 * fields are then kept, repeating until no field and no newly reached envelope adds anything. Each
 * collected file is rewritten to swap the source uid for the template uid and to prune atlases and
 * envelope uids. The dice face count and deck card count are read off the root. A small immutable
 * node tree for rich clipboard content sits alongside.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Distillation of a user's component into a catalog-ready template. Starting from the root
/// envelope, every envelope and asset the component reaches is collected, together with the
/// keyword fields it uses and any reusable bake whose sheets are all present.
///
/// Rewrite rule: every occurrence of the source catalogUid becomes the template catalogUid,
/// and the rewritten bytes are what the snapshot returns.
/// </summary>
public static class ComponentTemplateSnapshot
{
    /// <summary>
    /// Files maps each collected path to its rewritten bytes. CoverPath is set only when the root's
    /// thumbnailPath is among those files. DiceSides and CardCount stay null unless the root is a
    /// dice or deck-composer envelope.
    /// </summary>
    public sealed record Snapshot(
        IReadOnlyDictionary<string, byte[]> Files,
        string RootEnvelope,
        string? CoverPath,
        int? DiceSides = null,
        int? CardCount = null);

    /// <summary>
    /// Matches any run of 32 lowercase hex characters, so a 64-character run yields two candidates.
    /// Only candidates that are keys of the envelope map are ever followed.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnvelopeId =
        new("[0-9a-f]{32}", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Non-alphanumerics are dropped, then the rest is padded with zeros or cut to exactly 19
    /// characters, so the result always has the catalog uid shape (12 + 19 = "DORROVAN-" plus 22).
    /// Example: "ab-c" gives "DORROVAN-Tplabc0000000000000000".
    /// </summary>
    public static string TemplateUid(string templateId) =>
        "DORROVAN-Tpl" +
        (new string((templateId ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()) +
        new string('0', 19)).Substring(0, 19);

    /// <summary>
    /// `DORROVAN-` followed by 22 characters of the URL-safe alphabet.
    /// </summary>
    public static bool IsCatalogUidShape(string uid) => uid is not null
        && System.Text.RegularExpressions.Regex.IsMatch(uid, "^DORROVAN-[A-Za-z0-9_-]{22}$");

    /// <summary>
    /// The read callback returning null is fatal for envelopes and for assets reached during the
    /// walk. It is tolerated for the keyword manifest and for atlas sheets.
    /// </summary>
    public static async Task<Snapshot> BuildAsync(
        IEnumerable<string> sourcePaths,
        Func<string, Task<byte[]>> read,
        string rootEnvelopePath,
        string sourceUid,
        string templateUid)
    {
        HashSet<string> paths = new(sourcePaths, StringComparer.Ordinal);
        // Keys each envelope by the text between "envelopes/" and the first dot, e.g.
        // "envelopes/abc.dice.file" gives "abc". When two paths share an id, the first one
        // enumerated wins.
        Dictionary<string, string> envelopes = paths.Where(p => p.StartsWith("envelopes/", StringComparison.Ordinal)
            && p.EndsWith(".file", StringComparison.Ordinal))
            .GroupBy(p => p["envelopes/".Length..].Split('.')[0])
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Only the id is used, e.g. "x/abc.deckcomposer.file" gives "abc". From here on, the
        // matching path in the envelope map stands for the root.
        string rootId = rootEnvelopePath[(rootEnvelopePath.LastIndexOf('/') + 1)..].Split('.')[0];
        if (!envelopes.ContainsKey(rootId)) throw new InvalidOperationException(
            $"No envelope {rootEnvelopePath} in the source project.");

        // State shared by the local functions: collected bytes by path, scanned texts for keyword
        // matching, visited envelope ids, and a stack of ids still to visit (depth-first).
        Dictionary<string, byte[]> bytes = new(StringComparer.Ordinal);
        List<string> texts = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        Stack<string> todo = new();
        todo.Push(rootId);
        async Task<byte[]> Fetch(string path) =>
            await read(path) ?? throw new InvalidOperationException($"Couldn't read {path} from the source project.");
        // Pushes only unvisited known envelopes. A repeated push of the same id is absorbed later
        // by the seen check in Drain.
        void Scan(string text)
        {
            foreach (System.Text.RegularExpressions.Match m in EnvelopeId.Matches(text))
                if (envelopes.ContainsKey(m.Value) && !seen.Contains(m.Value)) todo.Push(m.Value);
        }
        async Task Drain()
        {
            while (todo.Count > 0)
            {
                string id = todo.Pop();
                // Duplicate stack entries end here, so each envelope is fetched and scanned once.
                if (!seen.Add(id)) continue;
                string envPath = envelopes[id];
                byte[] envBytes = await Fetch(envPath);
                bytes[envPath] = envBytes;
                string envText = Encoding.UTF8.GetString(envBytes);
                texts.Add(envText);
                Scan(envText);
                foreach (JToken? asset in JObject.Parse(envText)["assets"] as JArray ?? new JArray())
                {
                    string sp = asset?["storagePath"]?.ToString() ?? string.Empty;
                    // Skips blank paths, envelopes (reached only through id scanning), cards/
                    // sheets (left to KeepAtlasesAsync), paths absent from the source, and assets
                    // already fetched.
                    if (sp.Length == 0 || sp.EndsWith(".file", StringComparison.Ordinal)
                        || sp.StartsWith("cards/", StringComparison.Ordinal)
                        || !paths.Contains(sp) || bytes.ContainsKey(sp)) continue;
                    byte[] ab = await Fetch(sp);
                    bytes[sp] = ab;
                    // Non-JSON assets are stored as raw bytes but never scanned for ids or keyword
                    // use.
                    if (!sp.EndsWith(".json", StringComparison.Ordinal)) continue;
                    string t = Encoding.UTF8.GetString(ab);
                    texts.Add(t);
                    Scan(t);
                }
            }
        }
        await Drain();
        // Runs after the walk because it needs the root envelope and its deck definition already
        // in bytes. Kept sheets are written into the same dictionary.
        HashSet<string> keptAtlases = await KeepAtlasesAsync(bytes, envelopes[rootId], paths, read);

        JObject? manifest = null;
        // An absent or unreadable manifest just means no keyword handling; it does not throw.
        if (paths.Contains("_keywordManifest.json") && await read("_keywordManifest.json") is { } mb)
            manifest = JObject.Parse(Encoding.UTF8.GetString(mb));
        JArray keptFields = [];
        if (manifest?["Keywords"] is JArray fields)
        {
            HashSet<string> kept = new(StringComparer.Ordinal);
            // Fixed-point loop: a newly kept field can name envelopes, and draining those adds
            // texts that can make further fields count as used. The corpus is rebuilt from texts
            // on each pass.
            bool more = true;
            while (more)
            {
                more = false;
                string corpus = string.Join("\n", texts);
                foreach (JToken? field in fields)
                {
                    string id = field?["Id"]?.ToString() ?? string.Empty;
                    if (id.Length == 0 || kept.Contains(id) || !IsUsed(field!, id, corpus)) continue;
                    kept.Add(id);
                    keptFields.Add(field);
                    Scan(field!.ToString());
                    more = true;
                }
                // Envelopes pushed by kept fields are fetched here, which forces one more pass
                // over the fields.
                if (todo.Count > 0) { await Drain(); more = true; }
            }
        }

        Dictionary<string, byte[]> files = new(StringComparer.Ordinal);
        string rootText = envelopes[rootId];
        // Every collected file goes through Rewrite, including binary sheets, which come back
        // unchanged.
        foreach ((string path, byte[] data) in bytes)
            files[path] = Rewrite(path, data, rootText, sourceUid, templateUid, keptAtlases);
        if (manifest is not null)
        {
            // If the manifest had no Keywords array, this still writes an empty one. The uid swap
            // is a plain text replace over the serialized manifest.
            manifest["Keywords"] = keptFields;
            files["_keywordManifest.json"] = Encoding.UTF8.GetBytes(
                manifest.ToString(Formatting.None).Replace(sourceUid, templateUid, StringComparison.Ordinal));
        }
        // Reads the thumbnail path and dice data from the unrewritten root bytes.
        JObject rootJson = JObject.Parse(Encoding.UTF8.GetString(bytes[rootText]));
        string? thumb = rootJson["thumbnailPath"]?.ToString();
        string? deckBody = DeckDefinitionOf(rootText, bytes[rootText]);
        return new(files, rootText, thumb is not null && files.ContainsKey(thumb) ? thumb : null,
            DiceSidesOf(rootText, rootJson, bytes),
            deckBody is not null && bytes.TryGetValue(deckBody, out byte[]? body)
                ? CardCountOf(body) : null);
    }

    /// <summary>
    /// Returns the first root asset path that passes IsDeckDefinition. Non-deck-composer roots and
    /// unparsable JSON give null.
    /// </summary>
    public static string? DeckDefinitionOf(string rootPath, byte[] rootEnvelope)
    {
        if (!rootPath.EndsWith(".deckcomposer.file", StringComparison.Ordinal)) return null;
        try
        {
            return ((JObject.Parse(Encoding.UTF8.GetString(rootEnvelope))["assets"] as JArray ?? [])
                    .Select(a => a?["storagePath"]?.ToString() ?? string.Empty)
                    .FirstOrDefault(IsDeckDefinition));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null, empty or unparsable bodies give null. Otherwise the count comes from
    /// DeckCardCount.FromDefinitionJson.
    /// </summary>
    public static int? CardCountOf(byte[]? deckDefinition)
    {
        if (deckDefinition is not { Length: > 0 }) return null;
        try
        {
            return Models.DeckCardCount.FromDefinitionJson(
                JObject.Parse(Encoding.UTF8.GetString(deckDefinition)));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "decks/a.deck-definition.json" is true, while "decks/a.json" is false.
    /// </summary>
    public static bool IsDeckDefinition(string path) => path.StartsWith("decks/", StringComparison.Ordinal)
        && path.EndsWith(".deck-definition.json", StringComparison.Ordinal);

    /// <summary>Face count for a dice component, read off the Sides value of its first json
    /// asset that carries one.</summary>
    private static int? DiceSidesOf(string rootPath, JObject root, IReadOnlyDictionary<string, byte[]> bytes)
    {
        if (!rootPath.EndsWith(".dice.file", StringComparison.Ordinal)) return null;
        foreach (JToken? asset in root["assets"] as JArray ?? [])
        {
            string sp = asset?["storagePath"]?.ToString() ?? string.Empty;
            // Only JSON assets that were collected during the walk are consulted.
            if (!sp.EndsWith(".json", StringComparison.Ordinal) || !bytes.TryGetValue(sp, out byte[]? json)) continue;
            try
            {
                JToken? sides = JObject.Parse(Encoding.UTF8.GetString(json))["Sides"];
                // A non-integer Sides value, or unparsable JSON, moves on to the next asset rather
                // than failing.
                if (sides?.Type == JTokenType.Integer) return sides.ToObject<int>();
            }
            catch (JsonException) { }
        }
        return null;
    }

    /// <summary>Used if its id, or any of its option ids of at least 32 characters, appears
    /// anywhere in the kept text.</summary>
    private static bool IsUsed(JToken field, string fieldId, string keptText)
    {
        // Plain ordinal substring test over the joined texts of everything kept so far.
        if (keptText.Contains(fieldId, StringComparison.Ordinal)) return true;
        foreach (JToken? value in field["Values"] as JArray ?? [])
        {
            string id = value?["Id"]?.ToString() ?? string.Empty;
            // Option ids shorter than 32 characters are ignored even if they appear in the text.
            if (id.Length >= 32 && keptText.Contains(id, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The two atlas slots a generation group may carry.
    /// </summary>
    private static readonly string[] AtlasKeys = ["ThumbnailAtlas", "BackAtlas"];

    /// <summary>
    /// A reusable bake travels with the component only when every main sheet it declares is
    /// listed by the root envelope and can be read. A group with any missing main sheet keeps
    /// none of its sheets; small companion sheets are kept when present.
    /// </summary>
    private static async Task<HashSet<string>> KeepAtlasesAsync(
        Dictionary<string, byte[]> bytes, string rootPath,
        HashSet<string> paths, Func<string, Task<byte[]>> read)
    {
        // Returns the sheet paths kept and, as a side effect, stores their bytes into the shared
        // dictionary.
        HashSet<string> kept = new(StringComparer.Ordinal);
        string? body = DeckDefinitionOf(rootPath, bytes[rootPath]);
        // No deck definition, or one that was not collected, keeps nothing, so Rewrite later
        // clears every group's atlases.
        if (body is null || !bytes.TryGetValue(body, out byte[]? deckBytes)) return kept;
        // Sheets count as declared only if the root envelope lists them as assets.
        HashSet<string> declared = new(
            (JObject.Parse(Encoding.UTF8.GetString(bytes[rootPath]))["assets"] as JArray ?? [])
            .Select(a => a?["storagePath"]?.ToString() ?? string.Empty), StringComparer.Ordinal);
        foreach (JToken? item in JObject.Parse(Encoding.UTF8.GetString(deckBytes))["GenerationGroups"] as JArray ?? [])
        {
            if (item is not JObject group || !IsReusableBake(group)) continue;
            Dictionary<string, byte[]> sheets = new(StringComparer.Ordinal);
            bool complete = true;
            foreach (string key in AtlasKeys)
            {
                // A missing atlas slot does not make the group incomplete; only a present one
                // whose sheet cannot be had does.
                if (group[key] is not JObject atlas) continue;
                async Task<byte[]?> Declared(string sp) => sp.Length > 0 && declared.Contains(sp)
                    && paths.Contains(sp)
                    ? await read(sp)
                    : null;
                string sheet = atlas["AssetPath"]?.ToString() ?? string.Empty;
                // The main sheet must be non-blank, declared, in the source paths, and readable.
                // Otherwise the partly filled sheets are discarded with the whole group.
                if (await Declared(sheet) is not { } data) { complete = false; break; }
                sheets[sheet] = data;
                string small = atlas["SmallAssetPath"]?.ToString() ?? string.Empty;
                if (await Declared(small) is { } smallData) sheets[small] = smallData;
            }
            if (!complete) continue;
            // Sheets are committed only after every present slot succeeded.
            foreach ((string path, byte[] data) in sheets)
            {
                bytes[path] = data;
                kept.Add(path);
            }
        }
        return kept;
    }

    private static bool IsReusableBake(JObject group)
    {
        if (group["ThumbnailAtlas"] is not JObject thumb) return false;
        // Example: an Id of "x1" requires ContentHash to start with "g:x1|cap2".
        string pin = "g:" + group["Id"] + "|cap2";
        string? hash = thumb["ContentHash"]?.ToString();
        if (hash is null || !hash.StartsWith(pin, StringComparison.Ordinal)) return false;
        // Every present atlas needs an integer SchemaVersion of at least 3. Absent slots pass.
        return AtlasKeys.All(k => group[k] is not JObject a
            || (a["SchemaVersion"]?.Type == JTokenType.Integer && (int)a["SchemaVersion"]! >= 3));
    }

    private static byte[] Rewrite(
        string path, byte[] data, string rootPath, string sourceUid, string templateUid,
        HashSet<string> keptAtlases)
    {
        // Only .json and .file paths are treated as text. Everything else is returned byte for
        // byte.
        if (!path.EndsWith(".json", StringComparison.Ordinal)
            && !path.EndsWith(".file", StringComparison.Ordinal)) return data;
        string text = Encoding.UTF8.GetString(data);
        // The uid swap is an ordinal replace over the whole text, reaching keys and values alike.
        string rewritten = text.Replace(sourceUid, templateUid, StringComparison.Ordinal);
        if (IsDeckDefinition(path))
        {
            // Freshness is judged on the source body, before any pruning.
            bool thumbWasFresh = CatalogService.IsFanThumbnailFresh(JObject.Parse(text));
            JObject bake = JObject.Parse(rewritten);
            foreach (JToken? item in bake["GenerationGroups"] as JArray ?? [])
            {
                if (item is not JObject group) continue;
                // Collects whichever of the two atlas objects the group actually has; a group with
                // neither is left untouched.
                List<JObject> atlases = new[] { "ThumbnailAtlas", "BackAtlas" }
                    .Select(k => group[k]).OfType<JObject>().ToList();
                // One present atlas whose sheet was not kept clears both slots. Groups that were
                // not reusable bakes therefore always lose their atlases.
                if (atlases.Any(a => !keptAtlases.Contains(a["AssetPath"]?.ToString() ?? string.Empty)))
                {
                    // Atomic: one baked image ships both geometries or neither.
                    foreach (string k in AtlasKeys) group[k] = null;
                    continue;
                }
                foreach (JObject atlas in atlases)
                {
                    // The small companion is best-effort: a missing file is pruned here rather
                    // than condemning the whole bake.
                    string small = atlas["SmallAssetPath"]?.ToString() ?? string.Empty;
                    if (small.Length > 0 && !keptAtlases.Contains(small)) atlas["SmallAssetPath"] = null;
                }
            }
            // The fingerprint is computed last, over exactly the body that ships.
            if (thumbWasFresh)
            {
                // A recomputed fingerprint is written only when the source was fresh and the
                // result is non-empty. Otherwise the existing field stays as rewritten.
                string fp = CatalogService.ComputeFanThumbnailFingerprint(bake);
                if (!string.IsNullOrEmpty(fp)) bake["FanThumbnailContentHash"] = fp;
            }
            rewritten = bake.ToString(Formatting.None);
        }
        else if (path.StartsWith("envelopes/", StringComparison.Ordinal))
        {
            // catalogUid is dropped from every envelope, not just the root.
            JObject env = JObject.Parse(rewritten);
            env.Remove("catalogUid");
            // Only the root envelope's card assets are pruned to the kept sheets.
            if (path == rootPath && env["assets"] is JArray assets)
                env["assets"] = new JArray(assets.Where(a =>
                    a is not { } root || (root["storagePath"]?.ToString() is not { } sp
                        || !sp.StartsWith("cards/", StringComparison.Ordinal) || keptAtlases.Contains(sp))));
            rewritten = env.ToString(Formatting.None);
        }
        return Encoding.UTF8.GetBytes(rewritten);
    }
}

/// <summary>
/// Normal form of a rich clipboard payload: a tree of text runs, line breaks and block or
/// inline elements.
/// </summary>
public sealed class ContentEditableNode
{
    /// <summary>
    /// Values of Kind; element nodes use KindElement with IsBlock telling block from inline.
    /// </summary>
    public const string KindText = "text";
    public const string KindBr = "br";
    public const string KindElement = "el";

    /// <summary>
    /// Defaults describe an empty text node with no children.
    /// </summary>
    public string Kind { init; get; } = KindText;
    public string Text { init; get; } = "";
    public IReadOnlyList<ContentEditableNode> Children { init; get; } = [];

    /// For element nodes: a block element vs an inline one.
    public bool IsBlock { init; get; }

    /// <summary>
    /// Factories setting only the fields each kind uses.
    /// </summary>
    public static ContentEditableNode TextNode(string text) => new() { Kind = KindText, Text = text };
    public static ContentEditableNode Br() => new() { Kind = KindBr };

    /// <summary>
    /// The params array becomes Children directly, and IsBlock is set to true.
    /// </summary>
    public static ContentEditableNode Block(params ContentEditableNode[] children) =>
        new() { Kind = KindElement, IsBlock = true, Children = children };

    /// <summary>
    /// Same as Block but with IsBlock false, marking an inline element.
    /// </summary>
    public static ContentEditableNode Inline(params ContentEditableNode[] children) =>
        new() { Kind = KindElement, IsBlock = false, Children = children };
}

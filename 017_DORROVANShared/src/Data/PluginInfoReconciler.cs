using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using lanrovel.shared.BGUI;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Summary of a <see cref="PluginInfoReconciler.ReconcileBuiltins"/> pass:
/// which referenced builtins were re-baked, which referenced plugins were kept
/// because the felt recorded them as custom, which could not be resolved, and
/// which previously-baked entries were pruned (unreferenced, not pinned, Felt-surface).
/// </summary>
public sealed class PluginReconcileReport
{
    public List<string> Baked { get; } = new();
    public List<string> CustomKept { get; } = new();
    public List<string> Missing { get; } = new();
    public List<string> Pruned { get; } = new();
}

/// <summary>Reconciles a felt's <see cref="PluginInfoEntry"/> table against the plugins a felt actually references.</summary>
public static class PluginInfoReconciler
{
    /// <summary>
    /// True when the entry is declared to load on the Felt surface: an explicit
    /// <c>[PluginSurface]</c> value Felt or All, else a PluginSurface attribute
    /// found in recorded source. Entries declaring only Editor are never Felt.
    /// </summary>
    public static bool DeclaresFeltSurface(PluginInfoEntry entry)
    {
        // An explicit Surface wins over any attribute found in source.
        if (!string.IsNullOrEmpty(entry.Surface))
            return string.Equals(entry.Surface, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.Surface, "Felt", StringComparison.OrdinalIgnoreCase);
        if (entry.SourceFiles == null) return false;
        foreach (var src in entry.SourceFiles.Values)
        {
            if (string.IsNullOrEmpty(src)) continue;
            var attrMatch = SurfaceRx.Match(src);
            // Only the first attribute match in each file is checked; the comparison is
            // case-sensitive, as the regex requires.
            if (attrMatch.Success && (attrMatch.Groups[1].Value == "Felt" || attrMatch.Groups[1].Value == "All")) return true;
        }
        return false;
    }

    /// <summary>Preserves an existing entry's pin across a reconcile re-bake of the same key.</summary>
    public static void PreservePin(IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo, string key, PluginInfoEntry entry)
    {
        // The pin survives because the resolved entry replaces the prior one wholesale.
        if (pluginInfo.TryGetValue(key, out var prior) && prior != null && prior.Pinned)
            entry.Pinned = true;
    }

    /// <summary>
    /// Cleanup-on-save sweep. The felt's <paramref name="referencedPluginNames"/> are
    /// authoritative. For each referenced plugin not already marked user-authored, the
    /// builtin catalog is consulted via <paramref name="resolveBuiltinPlugin"/>; the
    /// resolved entry is re-baked (fresh source, CodeVersion, BakedAtUtc). Baked entries
    /// not referenced, not pinned, and Felt-surface are pruned. <paramref name="bakedAtUtc"/>
    /// defaults to now; pass a fixed value for deterministic re-bakes.
    /// </summary>
    public static PluginReconcileReport ReconcileBuiltins(
        Dictionary<string, PluginInfoEntry> pluginInfo,
        IEnumerable<string> referencedPluginNames,
        Func<string, PluginInfoEntry?> resolveBuiltinPlugin,
        DateTime? bakedAtUtc = null)
    {
        var report = new PluginReconcileReport();
        var now = bakedAtUtc ?? DateTime.UtcNow;

        var referencedKeys = new HashSet<string>();
        // Distinct works on raw names, so two spellings with the same key run twice; the second
        // sees the fresh builtin entry and is baked again.
        foreach (var name in referencedPluginNames.Distinct())
        {
            var key = PluginKey.ToKey(name);
            referencedKeys.Add(key);
            // A user-authored entry is never overwritten by a builtin of the same key.
            if (pluginInfo.TryGetValue(key, out var existing) && existing != null && !existing.IsBuiltin)
            {
                report.CustomKept.Add(name);
                continue;
            }
            var resolved = resolveBuiltinPlugin(name);
            if (resolved != null)
            {
                PreservePin(pluginInfo, key, resolved);
                resolved.CodeVersion = ComputeCodeVersion(resolved.SourceFiles, now);
                resolved.BakedAtUtc = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                pluginInfo[key] = resolved;
                report.Baked.Add(name);
            }
            else if (pluginInfo.ContainsKey(key))
            {
                report.CustomKept.Add(name);
            }
            else
            {
                report.Missing.Add(name);
            }
        }

        // Keys are collected before removal because the dictionary cannot be modified while being
        // enumerated. Editor-only and pinned entries always survive.
        var stale = pluginInfo
            .Where(kv => kv.Value?.IsBuiltin == true
                         && !kv.Value.Pinned
                         && !referencedKeys.Contains(kv.Key)
                         && DeclaresFeltSurface(kv.Value))
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in stale)
        {
            report.Pruned.Add(pluginInfo[key]?.Name ?? key);
            pluginInfo.Remove(key);
        }

        return report;
    }

    /// <summary>
    /// Deterministic FNV-1a 32 digest of file name + content over files applied in
    /// ordinal-sorted name order, rendered as the Version format every plugin reports.
    /// </summary>
    public static string ComputeCodeVersion(Dictionary<string, string>? sourceFiles, DateTime bakedAtUtc)
    {
        // FNV-1a 32-bit offset basis; 16777619 is the FNV prime.
        uint hash = 2166136261;
        void Mix(string s)
        {
            foreach (var c in s) { hash ^= c; hash *= 16777619; }
            hash ^= 10; hash *= 16777619; // \n-equivalent separator
        }
        // Ordinal key order makes the digest independent of dictionary order. A null map hashes to
        // the bare offset basis.
        if (sourceFiles != null)
            foreach (var kv in sourceFiles.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                Mix(kv.Key);
                Mix(kv.Value ?? "");
            }
        // Only the day of year and hash mod 1000 are shown, so different sources can share a
        // version. Example: 5 March with hash 123456 gives "Version #00.064.456".
        return $"Version #00.{bakedAtUtc.DayOfYear:D3}.{hash % 1000:D3}";
    }

    private static readonly Regex SurfaceRx = new Regex(
        @"\[\s*PluginSurface\s*\(\s*(?:global::)?(?:lanrovel\.plugins\.models\.)?Surface\s*\.\s*(Felt|Editor|All)\s*\)\s*\]",
        RegexOptions.Compiled);
}

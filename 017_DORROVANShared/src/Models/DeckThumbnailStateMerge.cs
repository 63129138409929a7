#nullable enable

using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Preserve the device's conversion across a cache-less deck reread, and let
/// the SERVER record grow toward the richer truth. Adopt from the server read
/// only what is strictly more truth, never wholesale:
/// a strictly more complete atlas (higher coverage of this deck's CURRENT
/// hashes), version stamps the local copy lacks, the version counter.
/// </summary>
public static class DeckThumbnailStateMerge
{
    public struct MergeSummary
    {
        public int AtlasesAdopted;
        public int StampsImported;
        public bool GenerationVersionRaised;

        public bool ChangedAnything
            => AtlasesAdopted > 0 || StampsImported > 0 || GenerationVersionRaised;
    }

    /// <summary>
    /// Mutates local in place; server is only read. A null argument returns an all-zero summary.
    /// </summary>
    public static MergeSummary Apply(DeckDefinition local, DeckDefinition server)
    {
        var summary = new MergeSummary();
        if (local == null || server == null) return summary;

        // Atlas coverage: a server atlas whose cell map covers MORE of this
        // group's current instance hashes than the local one is a strictly better truth.
        if (local.GenerationGroups != null && server.GenerationGroups != null)
        {
            foreach (var lg in local.GenerationGroups)
            {
                if (lg == null || string.IsNullOrEmpty(lg.Id)) continue;
                DeckGenerationGroup? sg = null;
                foreach (var s in server.GenerationGroups)
                {
                    // Groups are matched by ordinal Id; local groups with no server match keep
                    // their atlases.
                    if (s != null && string.Equals(s.Id, lg.Id, StringComparison.Ordinal)) { sg = s; break; }
                }
                if (sg == null) continue;

                // Front and back atlases are scored against their own hash sets, so each can be
                // adopted independently.
                if (AdoptIfBetter(ref lg.ThumbnailAtlas, sg.ThumbnailAtlas, CollectHashes(lg.CardInstances, front: true)))
                    summary.AtlasesAdopted++;
                if (AdoptIfBetter(ref lg.BackAtlas, sg.BackAtlas, CollectHashes(lg.CardInstances, front: false)))
                    summary.AtlasesAdopted++;
            }
        }

        // Union the per-card stamps the local cache lacks.
        if (server.CardThumbnailVersions != null && server.CardThumbnailVersions.Count > 0)
        {
            if (local.CardThumbnailVersions == null)
                local.CardThumbnailVersions = new Dictionary<string, string>();
            foreach (var kv in server.CardThumbnailVersions)
            {
                if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                // Existing local stamps always win; only keys the local copy lacks are imported.
                if (!local.CardThumbnailVersions.ContainsKey(kv.Key))
                {
                    local.CardThumbnailVersions[kv.Key] = kv.Value;
                    summary.StampsImported++;
                }
            }
        }

        // The counter only ever climbs.
        if (server.GenerationVersion > local.GenerationVersion)
        {
            local.GenerationVersion = server.GenerationVersion;
            summary.GenerationVersionRaised = true;
        }
        return summary;
    }

    private static HashSet<string> CollectHashes(List<CardInstanceData>? instances, bool front)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (instances == null) return set;
        foreach (var inst in instances)
        {
            if (inst == null) continue;
            string? h = front ? inst.FrontRenderHash : inst.BackRenderHash;
            if (!string.IsNullOrEmpty(h)) set.Add(h!);
        }
        return set;
    }

    /// <summary>
    /// Adopt the server's atlas when it is STRICTLY better: higher
    /// HashToCell coverage OF THIS deck's CURRENT hash set.
    /// Partial coverage counts too: a partially-covering atlas plus the
    /// cell fallback is better than none.
    /// </summary>
    private static bool AdoptIfBetter(ref AtlasInfo? localAtlas, AtlasInfo? serverAtlas,
                                      HashSet<string> currentHashes)
    {
        if (serverAtlas == null) return false; // one direction only; a stale server can't downgrade a warm local
        if (currentHashes.Count == 0) return false; // every cell null (legacy) — nothing to compare
        int sc = Coverage(serverAtlas, currentHashes);
        // A server atlas covering none of the current hashes is never adopted, even when the local
        // atlas is null.
        if (sc == 0) return false;
        int lc = Coverage(localAtlas, currentHashes);
        // Ties keep the local atlas. Example: server covers 3 of 5 hashes and local covers 2, so
        // the server atlas is adopted.
        if (sc > lc)
        {
            localAtlas = serverAtlas;
            return true;
        }
        return false;
    }

    private static int Coverage(AtlasInfo? atlas, HashSet<string> currentHashes)
    {
        if (atlas?.HashToCell == null || atlas.HashToCell.Count == 0) return 0;
        int n = 0;
        foreach (var h in currentHashes)
            if (atlas.HashToCell.ContainsKey(h)) n++;
        return n;
    }
}

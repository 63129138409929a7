#nullable enable

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.ViewModels;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Content-addressed freshness decisions for fan/tile art.
///
/// A pure function of the same signal each visual already renders from: the
/// composite atlas when bound, else the per-card asset paths, else the deck's templates.
/// </summary>
public static class DeckThumbnailFreshness
{
    /// <summary>
    /// Max cards folded into a fingerprint and into a visible-fan snapshot.
    /// </summary>
    public const int MaxVisibleFanCards = 5;

    /// <summary>
    /// THE single comparison of the freshness predicate:
    ///     fresh  <=  persisted != null  AND  persisted == current
    /// </summary>
    public static bool IsFresh(string? persistedFanHash, string? currentContentFingerprint)
    {
        // Empty strings count as absent on both sides, so two empty values never compare as fresh.
        return !string.IsNullOrEmpty(persistedFanHash)
            && !string.IsNullOrEmpty(currentContentFingerprint)
            && string.Equals(persistedFanHash, currentContentFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether a composed hash should be persisted onto the deck.
    /// </summary>
    public static bool ShouldSeed(string? composedHash)
        => !string.IsNullOrEmpty(composedHash);

    /// <summary>
    /// Stable content fingerprint for a deck's fan/tile art. Hashes the
    /// asset the visuals will actually render from + its backing version. No timestamps.
    /// </summary>
    public static string? ComputeContentFingerprint(DeckDefinition? deck, Func<string, int> assetVersionLookup)
    {
        if (deck == null)
            return null;

        var sb = new StringBuilder();
        // The format tag leads every fingerprint, so changing it re-keys all persisted hashes at
        // once.
        sb.Append("fmt:3|");

        // Size and outline path join the fingerprint when the deck carries an
        // outline shape, so an outline edit re-keys the art.
        CardSizeData? size = deck.StandardCardSize;
        if (size?.OutlineShape != null)
        {
            // Round-trip formatting keeps every float bit, so a tiny size edit still changes the
            // fingerprint.
            sb.Append("size:").Append(FormattableString.Invariant($"{size.Width:R}/{size.Height:R}")).Append('|');
            sb.Append("outline:").Append(DigestToken(DORROVAN.Shared.Geometry.CardOutlineGeometry.Path(size))).Append('|');
        }
        // Corner radii always join, outside the OutlineShape guard, so a corner
        // edit re-keys the fingerprint.
        sb.Append("corners:").Append(CardCornerRadii.FromSizeData(deck.StandardCardSize).ToString()).Append('|');

        if (deck.GenerationGroups != null)
        {
            // The first group with rows and a drawable asset decides the fingerprint.
            foreach (var g in deck.GenerationGroups)
            {
                if (g == null)
                    continue;
                // Inline groups count their embedded instances and others count their paths; a
                // group with no rows is skipped entirely.
                int n = g.HasInlineCards
                    ? (g.CardInstances?.Count ?? 0)
                    : (g.CardInstancePaths?.Count ?? 0);
                if (n == 0)
                    continue;

                var atlas = g.ThumbnailAtlas;
                // An outdated or pathless atlas is ignored here, and the search falls through to
                // the envelope or per-card branches.
                if (atlas != null && !string.IsNullOrEmpty(atlas.AssetPath) && !atlas.IsOutdated)
                {
                    string? atlasPath = atlas.AssetPath;
                    // Content hash, not version: a commit that wrote identical
                    // bytes leaves the fingerprint — and every downstream fan
                    // re-render — untouched.
                    string atlasToken = !string.IsNullOrEmpty(atlas.ContentHash)
                        ? "h:" + DigestToken(atlas.ContentHash!)
                        : "v:" + assetVersionLookup(atlasPath!);
                    sb.Append("atlas:").Append(atlasPath).Append(':').Append(atlasToken);
                    // The row count joins the fingerprint, so adding or removing rows re-keys the
                    // art even when the atlas bytes are unchanged.
                    sb.Append("|rows:").Append(n);
                    return sb.ToString();
                }

                // Inline-card group without a bound atlas: its identity is the
                // canonical atlas envelope path, if that asset has a version.
                if (g.HasInlineCards && !string.IsNullOrEmpty(g.Id))
                {
                    string atlasPath = "cards/group_" + g.Id! + ".atlas.png";
                    int atlasVersion = assetVersionLookup(atlasPath);
                    // A negative version is treated as "asset absent", so the search moves on to
                    // later branches.
                    if (atlasVersion >= 0)
                    {
                        sb.Append("atlas:").Append(atlasPath).Append(':').Append(atlasVersion);
                        sb.Append("|rows:").Append(n);
                        return sb.ToString();
                    }
                }

                // No atlas: a group carrying per-card PNG paths hashes those paths
                // and their versions.
                if (!g.HasInlineCards && g.CardInstancePaths != null)
                {
                    sb.Append("cards:");
                    // Only the first MaxVisibleFanCards paths are hashed; edits to later cards
                    // leave the fingerprint unchanged.
                    int wantC = Math.Min(g.CardInstancePaths.Count, MaxVisibleFanCards);
                    for (int i = 0; i < wantC; i++)
                    {
                        string? p = g.CardInstancePaths[i];
                        if (string.IsNullOrEmpty(p)) continue;
                        sb.Append(p).Append(':').Append(assetVersionLookup(p!)).Append('|');
                    }
                    // This returns even when every path was empty, so a later group or the
                    // templates are never consulted for this deck.
                    return sb.ToString();
                }
            }
        }

        // No generation group owns drawable rows: fingerprint the deck's
        // template envelopes.
        if (deck.Templates != null && deck.Templates.Count > 0)
        {
            sb.Append("templates:");
            int wantT = Math.Min(deck.Templates.Count, MaxVisibleFanCards);
            for (int i = 0; i < wantT; i++)
            {
                var t = deck.Templates[i];
                if (t == null || string.IsNullOrEmpty(t.TemplateId)) continue;
                string tp = EnvelopePaths.ComposeCardTemplateEnvelopePath(t.TemplateId!);
                sb.Append(tp).Append(':').Append(assetVersionLookup(tp)).Append('|');
            }
            // Templates without an id are skipped but still use up one of the MaxVisibleFanCards
            // slots.
            return sb.ToString();
        }

        // No live asset binding — no fingerprint
        return null;
    }

    /// <summary>16 hex chars of SHA-256 — a routing-safe digest of any string value.</summary>
    public static string DigestToken(string value)
    {
        // A null value hashes the same as an empty string. Only the first 8 bytes are kept, giving
        // 16 lowercase hex chars.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        var sb = new StringBuilder(16);
        for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }

    // =========================================================================
    // Visible-fan settle detection
    // =========================================================================

    public static string VisibleFanCardKey(CardPreviewVM? card)
        => card == null ? string.Empty : (card.InstancePath ?? string.Empty) + "@" + (card.FrontRenderHash ?? string.Empty);

    /// <summary>
    /// Produces one key per visible card in fan order, so a reorder is detected as a change.
    /// </summary>
    public static List<string> SnapshotVisibleFanCards(IReadOnlyList<CardPreviewVM>? cards)
    {
        var list = new List<string>();
        if (cards == null) return list;
        int n = Math.Min(MaxVisibleFanCards, cards.Count);
        for (int i = 0; i < n; i++)
            list.Add(VisibleFanCardKey(cards[i]));
        return list;
    }

    public static bool HasVisibleFanChanged(IReadOnlyList<CardPreviewVM>? cards, IReadOnlyList<string>? snapshot)
    {
        // A null card list always counts as changed, even when the snapshot is also null.
        if (cards == null)
            return true;
        var current = SnapshotVisibleFanCards(cards);
        // A null snapshot behaves like an empty one, so an empty card list against a null snapshot
        // is unchanged.
        int snapLen = snapshot?.Count ?? 0;
        if (current.Count != snapLen)
            return true;
        for (int i = 0; i < current.Count; i++)
        {
            if (!string.Equals(current[i], snapshot![i], StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

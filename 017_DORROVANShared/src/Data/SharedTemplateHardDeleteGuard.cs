/*
 * Decides which candidate card templates may be hard-deleted along with a deck that is being
 * removed. PlanTemplatesToHardDelete puts every scanned deck other than the dying one into an
 * AssetUsageScanContext and asks AssetUsageScanner for each candidate's usages. A candidate used
 * by any other deck is kept and counted, and the rest are listed for deletion. When the scan of
 * other decks did not finish, the plan deletes nothing and is flagged incomplete.
 * IsForeignCardTemplateReference tells whether a reference held by a deck-composer envelope is to
 * a card template.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    public readonly struct TemplateHardDeletePlan
    {
        public IReadOnlyList<string> ToDelete { get; init; }
        public bool ScanIncomplete { get; init; }
        public int SharedKeptCount { get; init; }

        /// <summary>
        /// Single shared result for an unfinished scan: nothing to delete, flagged incomplete,
        /// nothing counted as kept.
        /// </summary>
        public static TemplateHardDeletePlan ScanCouldNotComplete { get; } = new TemplateHardDeletePlan
        {
            ToDelete = Array.Empty<string>(),
            ScanIncomplete = true,
            SharedKeptCount = 0
        };
    }

    public static class SharedTemplateHardDeleteGuard
    {
        /// <summary>
        /// Same decision as PlanTemplatesToHardDelete, returning only the paths to delete.
        /// </summary>
        public static IReadOnlyList<string> TemplatesSafeToHardDelete(string dyingDeckPath, IEnumerable<string> candidateTemplatePaths, IReadOnlyList<ScannedDeck> otherDecks, bool scanComplete)
        {
            return PlanTemplatesToHardDelete(dyingDeckPath, candidateTemplatePaths, otherDecks, scanComplete).ToDelete;
        }

        public static TemplateHardDeletePlan PlanTemplatesToHardDelete(string dyingDeckPath, IEnumerable<string> candidateTemplatePaths, IReadOnlyList<ScannedDeck> otherDecks, bool scanComplete)
        {
            // Checked first, because with some decks unscanned a template they use would look
            // unused and be deleted.
            if (!scanComplete)
                return TemplateHardDeletePlan.ScanCouldNotComplete;

            // No candidates yields an empty plan that is still marked complete.
            if (candidateTemplatePaths == null)
            {
                return new TemplateHardDeletePlan
                {
                    ToDelete = Array.Empty<string>(),
                    ScanIncomplete = false,
                    SharedKeptCount = 0
                };
            }

            var context = new AssetUsageScanContext();
            if (otherDecks != null)
            {
                for (int i = 0; i < otherDecks.Count; i++)
                {
                    ScannedDeck scanned = otherDecks[i];
                    // Null entries and entries without a parsed deck are skipped.
                    if (scanned?.Deck == null)
                        continue;
                    // The dying deck is left out by case-insensitive envelope path so its own use
                    // of a template cannot keep it; with an empty dying path every deck is kept in
                    // the context.
                    if (string.IsNullOrEmpty(dyingDeckPath) ||
                        !string.Equals(scanned.EnvelopePath, dyingDeckPath, StringComparison.OrdinalIgnoreCase))
                    {
                        context.Decks.Add(scanned);
                    }
                }
            }

            var toDelete = new List<string>();
            // Duplicates are dropped case-insensitively, so "A.json" and "a.json" are judged and
            // counted once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int sharedKept = 0;

            foreach (string templatePath in candidateTemplatePaths)
            {
                if (string.IsNullOrEmpty(templatePath) || !seen.Add(templatePath))
                    continue;

                List<AssetUsage> usages = AssetUsageScanner.FindUsages(context, templatePath);
                bool usedByOtherDeck = false;
                for (int i = 0; i < usages.Count; i++)
                {
                    AssetUsage usage = usages[i];
                    // Only usages inside decks can keep a template; other container kinds are
                    // ignored.
                    if (usage.Container != AssetUsageContainer.Deck)
                        continue;
                    // A deck usage keeps the template unless it belongs to the dying deck, matched
                    // case-insensitively; with an empty dying path any deck usage keeps it.
                    if (string.IsNullOrEmpty(dyingDeckPath) ||
                        !string.Equals(usage.ContainerPath, dyingDeckPath, StringComparison.OrdinalIgnoreCase))
                    {
                        usedByOtherDeck = true;
                        break;
                    }
                }

                // Candidates t1 and t2 with t1 used by deck B give SharedKeptCount 1 and ToDelete
                // [t2].
                if (usedByOtherDeck)
                    sharedKept++;
                else
                    toDelete.Add(templatePath);
            }

            return new TemplateHardDeletePlan
            {
                ToDelete = toDelete,
                ScanIncomplete = false,
                SharedKeptCount = sharedKept
            };
        }

        /// <summary>
        /// Only deck-composer envelopes qualify; an unrecognized path reads as the enum's default
        /// type through GetValueOrDefault. After that, a "cardTemplate" role in any case is enough,
        /// and otherwise the storage path's own type decides, with null treated as an empty path.
        /// </summary>
        public static bool IsForeignCardTemplateReference(string envelopeBeingDeleted, string role, string storagePath)
        {
            if (EnvelopePaths.GetEnvelopeType(envelopeBeingDeleted).GetValueOrDefault() != EnvelopeType.DeckComposer)
                return false;

            if (string.Equals(role, "cardTemplate", StringComparison.OrdinalIgnoreCase))
                return true;

            return EnvelopePaths.GetEnvelopeType(storagePath ?? "").GetValueOrDefault() == EnvelopeType.CardTemplate;
        }
    }
}

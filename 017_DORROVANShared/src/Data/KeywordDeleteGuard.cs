namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// The glossary's "this keyword may not be deleted" policy. Any
    /// deleter must run the question through here first.
    /// </summary>
    public static class KeywordDeleteGuard
    {
        /// <summary>
        /// The verdict behind <see cref="CanDelete"/> — for callers that
        /// need the BLOCKED REASON, not just the boolean. Pure decision;
        /// the caller supplies the usage scan's results.
        /// </summary>
        public static GlossaryDeleteVerdict Evaluate(int usageCount,
            bool usageScanning, bool usagePartial)
        {
            // A known use blocks deletion even while a scan is still running; the in-use reason
            // takes priority over unknown usage.
            if (usageCount > 0) return GlossaryDeleteVerdict.BlockedInUse;
            // Zero uses from an unfinished or partial scan is not proof of no use, so deletion
            // stays blocked.
            if (usageScanning || usagePartial)
                return GlossaryDeleteVerdict.BlockedUnknownUsage;
            return GlossaryDeleteVerdict.Allowed;
        }

        /// <summary>
        /// Boolean view over <see cref="Evaluate"/> for callers that only
        /// need to know whether deletion is allowed.
        /// </summary>
        public static bool CanDelete(int usageCount, bool usageScanning, bool usagePartial)
            => Evaluate(usageCount, usageScanning, usagePartial)
                == GlossaryDeleteVerdict.Allowed;
    }
}

/*
 * Maps an access summary to localized tooltip text, short badge text and a CSS modifier for
 * sharing indicators. All three methods switch on summary?.Kind. A null summary, or a kind that no
 * arm names, falls through to the private wording or to the "private" modifier. BadgeText reuses
 * Tooltip for the kinds shared with you, so those two stay in step.
 */
using DORROVAN.Shared.Localization;

namespace DORROVAN.Shared.ViewModels
{
    public static class AccessSummaryLabels
    {
        /// <summary>
        /// Kinds that count people pass GranteeCount as the single format argument, so a count of 3
        /// goes into the localized pattern as {0}. Private has no arm of its own and takes the
        /// default.
        /// </summary>
        public static string Tooltip(AccessSummary summary) => summary?.Kind switch
        {
            AccessKind.PublicReadOnly           => Localizer.Get("lm_access_public"),
            AccessKind.PublicCollaborative      => Localizer.Get("lm_access_public_collab"),
            AccessKind.SharedWithPeopleReadOnly => string.Format(Localizer.Get("lm_access_shared_with"), summary.GranteeCount),
            AccessKind.SharedWithPeopleCanEdit  => string.Format(Localizer.Get("lm_access_shared_with_can_edit"), summary.GranteeCount),
            AccessKind.PublicAndShared          => string.Format(Localizer.Get("lm_access_public_and_shared"), summary.GranteeCount),
            AccessKind.SharedWithYouReadOnly    => Localizer.Get("lm_access_shared_with_you"),
            AccessKind.SharedWithYouCanEdit     => Localizer.Get("lm_access_shared_with_you_can_edit"),
            _                                   => Localizer.Get("lm_access_private"),
        };

        /// <summary>
        /// Read-only and editable variants share one badge. PublicAndShared is shown as shared with
        /// its count here, but CssModifier styles it as public. Shared-with-you kinds return the
        /// full tooltip text as their badge.
        /// </summary>
        public static string BadgeText(AccessSummary summary) => summary?.Kind switch
        {
            AccessKind.Private => Localizer.Get("lm_access_badge_private"),
            AccessKind.PublicReadOnly or AccessKind.PublicCollaborative
                => Localizer.Get("lm_access_badge_public"),
            AccessKind.SharedWithPeopleReadOnly or AccessKind.SharedWithPeopleCanEdit or AccessKind.PublicAndShared
                => string.Format(Localizer.Get("lm_access_badge_shared"), summary.GranteeCount),
            AccessKind.SharedWithYouReadOnly or AccessKind.SharedWithYouCanEdit
                => Tooltip(summary),
            _ => Localizer.Get("lm_access_badge_private"),
        };

        /// <summary>
        /// Returns fixed, unlocalized class fragments. Four values are possible: private, public,
        /// shared and shared-with-you.
        /// </summary>
        public static string CssModifier(AccessSummary summary) => summary?.Kind switch
        {
            AccessKind.Private => "private",
            AccessKind.PublicReadOnly or AccessKind.PublicCollaborative or AccessKind.PublicAndShared
                => "public",
            AccessKind.SharedWithPeopleReadOnly or AccessKind.SharedWithPeopleCanEdit
                => "shared",
            AccessKind.SharedWithYouReadOnly or AccessKind.SharedWithYouCanEdit
                => "shared-with-you",
            _ => "private",
        };
    }
}

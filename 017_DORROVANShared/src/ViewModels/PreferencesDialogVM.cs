/*
 * Holds the Preferences dialog's state as public fields with no behavior: whether it is shown,
 * which category is open, a confirmation prompt, and a draft ("Pending") value for each setting.
 * It also holds one layout row per editor. Fields without initializers start at their type
 * defaults, so strings are null, bools false and numbers zero until a caller fills them.
 */
using System.Collections.Generic;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// Snapshot of Preferences dialog state for rendering.
    /// Pending* fields are draft values for the dialog.
    /// </summary>
    public class PreferencesDialogVM
    {
        /// <summary>
        /// CurrentCategory and VersionString have no initializer, so they stay null until assigned.
        /// </summary>
        public bool                  IsVisible;
        public string                CurrentCategory;
        public bool                  HasUnsavedChanges;
        public string                VersionString;

        /// <summary>
        /// The fields from ShowConfirmation through ConfirmationCancelLabel describe one prompt
        /// with up to three button labels, and each label starts null.
        /// </summary>
        public bool                  ShowConfirmation;
        public string                ConfirmationTitle;
        public string                ConfirmationMessage;
        public string                ConfirmationPrimaryLabel;
        public string                ConfirmationSecondaryLabel;
        public string                ConfirmationCancelLabel;

        /// <summary>
        /// Categories starts as an empty list rather than null, so callers can iterate it without a
        /// null check.
        /// </summary>
        public List<string>          Categories          = new();
        public DORROVAN.Shared.Preferences.UIScalingMode           PendingScalingMode;
        /// <summary>
        /// PendingUIScale starts at 0f, and this class enforces no range on it.
        /// </summary>
        public float                 PendingUIScale;
        public DORROVAN.Shared.Preferences.CardGridDensity                 PendingGridDensity;
        public DORROVAN.Shared.Preferences.FontSize                PendingFontSize;
        public DORROVAN.Shared.Preferences.AppTheme                 PendingTheme;
        public bool                  PendingShowRulersOnStartup;
        public bool                  PendingShowGridOnStartup;
        public bool                  PendingEnableSFX;
        public string                PendingMouseZoomCenter;
        public DORROVAN.Shared.Preferences.ScrollBehaviorMode             PendingScrollBehavior;
        public bool                  PendingLeftHandedMode;
        public bool                  PendingEnableFormulaDump;
        public bool                  PendingEnableGridTool;
        public bool                  PendingEnableHexGridTool;
        public bool                  PendingShowDeletedAssets;
        public bool                  PendingDisableTutorials;
        public bool                  PendingSoundEnabled;
        /// <summary>
        /// PendingSoundVolume is a plain int that starts at 0, and this class does no clamping.
        /// </summary>
        public int                   PendingSoundVolume;
        public bool                  PendingSoundCardsEnabled;
        public bool                  PendingSoundDiceEnabled;
        public bool                  PendingSoundShuffleDealEnabled;
        public bool                  PendingSoundPiecesEnabled;

        /// <summary>
        /// One row per known editor that has a syncable "panel set" layout —
        /// the Preferences → Layouts screen renders these (BACKLOG-716).
        /// </summary>
        public List<EditorPanelLayoutRowVM> EditorPanelLayouts = new();
    }

    /// <summary>
    /// One editor's slot in the Preferences → Layouts list (BACKLOG-716).
    /// </summary>
    public class EditorPanelLayoutRowVM
    {
        /// <summary>
        /// These strings start empty rather than null, unlike the string fields of
        /// PreferencesDialogVM.
        /// </summary>
        public string EditorId  = "";
        public string Label     = "";
        public string StatusText = "";
        public bool   HasSavedLayout;
    }
}

using System.Collections.Generic;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// Breadcrumb trail VM for the app header.
    /// Thread-safe: breadcrumbs are data objects, not UI operations.
    /// These act as navigation indicators showing where the user is in the app.
    /// </summary>
    public record BreadcrumbSegment(
        string Value,
        string IconName,
        string TargetScreenName,
        bool   IsActive,
        bool   IsClickable,
        bool   IsLeaf = false,
        bool   IsReadOnlyMarker = false);

    /// <summary>
    /// Header/toolbar presentation snapshot.
    ///
    /// Thread-safe by design: this is data, not UI operations.
    /// </summary>
    public class HeaderVM
    {
        /// <summary>
        /// Defaults make the header visible with settings, library manager and AI chat shown; the
        /// user button starts disabled.
        /// </summary>
        public bool                       IsVisible              { get; set; } = true;
        public List<BreadcrumbSegment>    BreadcrumbSegments     { get; set; } = new();
        /// <summary>
        /// Hover text for the user button until the host replaces it.
        /// </summary>
        public string                     UserTooltip            { get; set; } = "User Profile";
        public bool                       UserEnabled            { get; set; }
        public bool                       SettingsEnabled        { get; set; } = true;
        public bool                       LibraryManagerVisible  { get; set; } = true;
        public bool                       AiChatVisible          { get; set; } = true;

        // play/edit toggle state.
        //   Play2dMode    : "play" | "edit" | "" — current mode of
        //                   active screen. "" hides the container so
        //                   3D / Menu screens stay clean.
        //   Play2dControlsVisible: enables the toggle.
        //   Play2dModeSwitchInFelt: toggle position relative to the top
        //                   bar — true = inside the felt strip,
        //                   false = atop TopBar, null = leave as-is.
        //   Play2dCanEdit : admin / owner / creator. Non-editors see
        //                   toggle disabled and read-only banner.
        public string                     Play2dMode                { get; set; } = "play";
        /// <summary>
        /// Controls whether the play/edit toggle is enabled; the mode itself comes from Play2dMode.
        /// </summary>
        public bool                       Play2dControlsVisible    { get; set; }
        /// <summary>
        /// When false the toggle is disabled and the read-only banner is shown.
        /// </summary>
        public bool                       Play2dCanEdit            { get; set; }
        /// <summary>
        /// Whether the inspectors are currently active for the header to reflect.
        /// </summary>
        public bool                       InspectorsActive         { get; set; }
        /// <summary>
        /// Null leaves the toggle where it already is, so the host can skip touching its position.
        /// </summary>
        public bool?                      Play2dModeSwitchInFelt   { get; set; }

        // Header actions currently shown by the shell.
        public bool                       ColorManagerEnabled      { get; set; }
        /// <summary>
        /// These start false, so each header action stays disabled until the shell turns it on.
        /// </summary>
        public bool                       RuleBookEnabled          { get; set; }
        public bool                       PrintPreviewEnabled      { get; set; }
    }
}

using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Raw keyboard modifier state captured directly from a
    /// <c>KeyboardEvent</c>. This carries the RAW state — the platform
    /// (<see cref="KeyboardInputHelper.SetMacPlatform"/>) decides what
    /// <c>Ctrl</c> vs <c>Cmd</c> mean for each call site.
    /// </summary>
    public readonly struct RawModifiers
    {
        /// <summary>Control key as physically pressed (left or right).</summary>
        public readonly bool CtrlKey;

        /// <summary>Command key as physically pressed (Mac only).</summary>
        public readonly bool MetaKey;

        /// <summary>Shift key as physically pressed (either side).</summary>
        public readonly bool ShiftKey;

        /// <summary>Option / Alt key as physically pressed (either side).</summary>
        public readonly bool AltKey;

        /// <summary>
        /// Carries flags only; interpreting them per platform is left to KeyboardInputHelper.
        /// </summary>
        public RawModifiers(bool ctrlKey, bool metaKey, bool shiftKey, bool altKey)
        {
            CtrlKey  = ctrlKey;
            MetaKey  = metaKey;
            ShiftKey = shiftKey;
            AltKey   = altKey;
        }
    }

    /// <summary>
    /// Platform-normalized keyboard modifier resolver.
    ///
    /// Select / navigate keys differ across platforms:
    ///
    /// <list type="table">
    ///   <listheader>
    ///     <term>Action</term>
    ///     <description>Windows / Linux</description>
    ///     <description>Mac</description>
    ///   </listheader>
    ///   <item>
    ///     <term>Toggle / additive selection</term>
    ///     <description><c>Ctrl + click</c></description>
    ///     <description><c>Cmd + click</c></description>
    ///   </item>
    ///   <item>
    ///     <term>Shift-range extend</term>
    ///     <description><c>Shift + click</c></description>
    ///     <description><c>Shift + click</c> (unchanged)</description>
    ///   </item>
    ///   <item>
    ///     <term>Click deeper into container</term>
    ///     <description><c>Ctrl + click</c></description>
    ///     <description><c>Cmd + click</c></description>
    ///   </item>
    ///   <item>
    ///     <term>Drag without snap</term>
    ///     <description><c>Ctrl + drag</c></description>
    ///     <description><c>Cmd + drag</c></description>
    ///   </item>
    ///   <item>
    ///     <term>Contextual menu</term>
    ///     <description><c>Right-click</c></description>
    ///     <description><c>Ctrl + click</c></description>
    ///   </item>
    /// </list>
    ///
    /// Call <see cref="SetMacPlatform(bool)"/> at app startup.
    /// </summary>
    public static class KeyboardInputHelper
    {
        /// <summary>
        /// Process-wide static, defaulting to false (non-Mac) until SetMacPlatform is called; every
        /// resolver reads it at call time.
        /// </summary>
        private static bool _isMac;

        /// <summary>
        /// Sets the platform branch used by every resolver below. Call
        /// before first render.
        /// </summary>
        public static void SetMacPlatform(bool isMac) => _isMac = isMac;

        /// <summary>Returns true when the host is macOS.</summary>
        public static bool IsMacPlatform() => _isMac;

        // ------------------------------------------------------------------
        // Shortcut modifier — main platform action key (Ctrl on Win/Linux,
        // Cmd on Mac). Both overloads read _isMac; the two-parameter
        // overload takes the raw flags directly.
        // ------------------------------------------------------------------

        public static bool IsShortcutKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        /// <summary>
        /// Same rule as the RawModifiers overload, for callers holding loose event flags.
        /// </summary>
        public static bool IsShortcutKey(bool ctrlKey, bool metaKey)
            => _isMac ? metaKey : ctrlKey;

        // ------------------------------------------------------------------
        // Additive / toggle selection — Ctrl+click on Win/Linux,
        // Cmd+click on Mac. Shift is reserved for range extension.
        // ------------------------------------------------------------------

        public static bool IsToggleSelectionKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        // ------------------------------------------------------------------
        // Contextual menu — on Mac, Ctrl+click (without Cmd) takes the
        // menu role; elsewhere no modifier does.
        // ------------------------------------------------------------------

        public static bool IsContextualMenuKey(RawModifiers m)
            => _isMac && m.CtrlKey && !m.MetaKey;

        // ------------------------------------------------------------------
        // Drag-modifier escape — opts out of snap targets while dragging:
        // Ctrl on Win/Linux, Cmd on Mac.
        // ------------------------------------------------------------------

        public static bool IsDragModifierKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        // ------------------------------------------------------------------
        // Click-deeper — same physical key as the drag modifier
        // (Ctrl on Win/Linux, Cmd on Mac).
        // ------------------------------------------------------------------

        public static bool IsClickDeeperKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        // ------------------------------------------------------------------
        // Shift-range extend — spreadsheet convention, identical on
        // every platform.
        // ------------------------------------------------------------------

        public static bool IsSelectionRangeExtender(RawModifiers m)
            => m.ShiftKey;

        // ------------------------------------------------------------------
        // Canvas handle modifiers — these use Shift / Alt on every
        // platform (no Mac swap).
        // ------------------------------------------------------------------

        /// <summary>Lock the drag's aspect ratio while resizing a card / item.</summary>
        public static bool IsAspectRatioLockKey(RawModifiers m)
            => m.ShiftKey;

        /// <summary>Resize symmetrically around the selection center instead of the opposite handle.</summary>
        public static bool IsScaleFromCenterKey(RawModifiers m)
            => m.AltKey;

        /// <summary>Snap rotation to fixed angle steps.</summary>
        public static bool IsRotationSnapKey(RawModifiers m)
            => m.ShiftKey;

        /// <summary>Rotate around the selection center instead of the opposite handle.</summary>
        public static bool IsRotateFromCenterKey(RawModifiers m)
            => m.AltKey;

        /// <summary>
        /// Break the shared-tangent link on the vertex-drag gesture.
        /// Sits on the platform action key (Ctrl on Win / Cmd on Mac).
        /// </summary>
        public static bool IsTangentBreakKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        /// <summary>
        /// Transform CONTENT on a container gesture. Mirrors the
        /// drag-modifier family (Cmd on Mac / Ctrl elsewhere).
        /// </summary>
        public static bool IsTransformContentKey(RawModifiers m)
            => _isMac ? m.MetaKey : m.CtrlKey;

        /// <summary>
        /// Modifier in a keyboard shortcut that uses Shift as the second key
        /// (e.g. Ctrl+Shift+D). Returns true only when Shift is held.
        /// </summary>
        public static bool IsShortcutModifierKey(RawModifiers m)
            => m.ShiftKey;

        // ------------------------------------------------------------------
        // Name helpers — status bar / tooltip display so the user sees the
        // modifier that matches their platform.
        // ------------------------------------------------------------------

        public static string GetShortcutKeyName()        => _isMac ? "Cmd"        : "Ctrl";
        /// <summary>
        /// Display names must stay in step with the resolvers: toggle uses the same key as the
        /// shortcut.
        /// </summary>
        public static string GetToggleSelectionKeyName()  => _isMac ? "Cmd"        : "Ctrl";
        /// <summary>
        /// Off Mac no modifier opens the menu, so the label names the mouse button rather than a
        /// key.
        /// </summary>
        public static string GetContextualMenuKeyName()   => _isMac ? "Ctrl"       : "Right-Click";
    }
}

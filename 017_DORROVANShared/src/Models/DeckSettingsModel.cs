/*
 * Holds the editable draft of a card's outline in millimetres: a library or saved rectangle with
 * four corner radii, or a generated silhouette (hexagon, octagon, circle/oval, polygon, scaled
 * custom outline) with its own extension, rotation and per-vertex radii. Selection and restore
 * methods apply a baseline, then snapshot it with StoreCurrentFieldValues and clear the edited
 * flag. User setters clamp their input, then run AfterFieldEdit, which normalizes the shape,
 * clamps shape corners, recomputes the edited flag against the snapshot and drops or adopts a
 * saved-size selection, before raising change events. Switching silhouettes stashes the whole
 * draft per shape family in a memento dictionary so a later switch back restores it.
 * CreateCardSizeData is both the output and the source of the outline path used in every
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.Models
{
    /// <summary>
    /// Mutable draft of the card size, shape, dimensions and corner radii.
    ///
    /// The `Restore*` primitives reload values without marking the draft edited; the user
    /// edits through the setters, which mark it dirty and re-validate.
    /// </summary>
    public class DeckSettingsModel
    {
        /// <summary>
        /// Width range applied by SetDimensions, SetWidth, RestoreSize and the shape-sizing
        /// helpers. Stashed values brought back by RestoreShape are not re-clamped.
        /// </summary>
        public const float MinCardWidth = 25f;
        public const float MaxCardWidth = 150f;

        /// <summary>
        /// The height range is wider than the width range. Shapes that must stay square therefore
        /// clamp to Max(25, 25) = 25 and Min(150, 200) = 150 on both axes.
        /// </summary>
        public const float MinCardHeight = 25f;
        public const float MaxCardHeight = 200f;

        /// <summary>
        /// Starting value of all four rectangle corner radii. Every selection replaces it through
        /// SetCornerRadii.
        /// </summary>
        const float kDefaultCornerRadius = 2.5f;
        public const float kDefaultMargin = 3f;
        /// <summary>
        /// Thickness passed to every CardSizeData this model builds. The model has no setter for
        /// it.
        /// </summary>
        const float kDefaultCardThickness = 0.3f;
        /// <summary>
        /// Tolerance used by ApproximatelyEqual. For example, 63.0004 and 63 count as equal, but
        /// 63.002 and 63 do not.
        /// </summary>
        const float kFloatEpsilon = 0.001f;

        /// <summary>
        /// Overwritten straight away by the constructor's SelectCardSize(Poker).
        /// </summary>
        CardSizeType m_SelectedCardSizeType = CardSizeType.Poker;
        /// <summary>
        /// Data object of the saved entry currently selected. It is null for library sizes and
        /// after the selection is forgotten. ForgetSelectedCustomSizeIfMissing looks it up in the
        /// list with ==.
        /// </summary>
        CardSizeData m_SelectedCustomCardSize;

        /// <summary>
        /// Current envelope. It is zero only before the constructor's first selection; the m_Width
        /// &gt; 0 checks in the selection methods use that to skip stashing on first activation.
        /// </summary>
        float m_Width;
        float m_Height;
        bool m_IsCardRotated;
        /// <summary>
        /// True while the draft differs from the baseline held in the m_LastSelected* fields and
        /// m_LastOutlinePath.
        /// </summary>
        bool m_HasEditedFields;

        /// <summary>
        /// Baseline written by StoreCurrentFieldValues and compared by CheckIfFieldsEdited.
        /// InvalidateSavedBaseline sets these to NaN so that every comparison reports a difference.
        /// </summary>
        float m_LastSelectedWidth;
        float m_LastSelectedHeight;
        float m_LastSelectedTopLeft;
        float m_LastSelectedTopRight;
        float m_LastSelectedBottomLeft;
        float m_LastSelectedBottomRight;

        /// <summary>
        /// Set only while a selection applies its batch of setters. It makes
        /// NormalizeShapeDimensions and ForgetSelectedCustomSizeIfChanged return early, so
        /// half-applied values neither get normalized nor drop the selection being applied.
        /// </summary>
        bool m_ApplyingSelection;

        /// <summary>
        /// Rectangle corner radii. The top-left value doubles as the single radius when the corners
        /// are uniform.
        /// </summary>
        float m_TopLeftCornerRadius = kDefaultCornerRadius;
        float m_TopRightCornerRadius = kDefaultCornerRadius;
        float m_BottomLeftCornerRadius = kDefaultCornerRadius;
        float m_BottomRightCornerRadius = kDefaultCornerRadius;

        /// <summary>
        /// Starts locked. Besides ToggleCornerRadiusLock, RevealPerCornerIfNeeded can clear it and
        /// RestoreShape can set it either way.
        /// </summary>
        bool m_IsCornerRadiusLocked = true;
        /// <summary>
        /// Width divided by height, captured while the aspect lock is on. SetWidth and SetHeight
        /// derive the other side from it; for example, 63/88 ≈ 0.716 for a poker card.
        /// </summary>
        float m_LockedAspect = 1;

        /// <summary>
        /// Backing value of ShapeExtensionMm. Octagons ignore it and derive the extension from
        /// their sides.
        /// </summary>
        float m_ShapeExtensionMm;
        /// <summary>
        /// Per-vertex radii of a generated shape. Null means every vertex uses ShapeCornerRadiusMm.
        /// ApplyShapeData discards arrays whose length differs from the vertex count, and
        /// SetPolygonSides clears it.
        /// </summary>
        float[] m_ShapeCornerRadiiMm;
        /// <summary>
        /// Copy of the data a Custom outline came from. BuildOutline rescales its OutlineShape to
        /// the current envelope; it is null for every other kind.
        /// </summary>
        CardSizeData m_CustomOutlineSource;
        /// <summary>
        /// Saved sizes in list order, with appended entries last.
        /// SelectSavedSizeMatchingCurrentValues relies on that order to prefer the newest match.
        /// </summary>
        readonly List<CustomCardSizeEntry> m_CustomCardSizes = new List<CustomCardSizeEntry>();
        /// <summary>
        /// Outline path of the baseline. Comparing it with the current path makes a silhouette
        /// change count as an edit even when width, height and radii are unchanged.
        /// </summary>
        string m_LastOutlinePath = string.Empty;
        /// <summary>
        /// One stashed draft per MemoryKey. SelectShape fills it; ResetShape removes the current
        /// shape's entry.
        /// </summary>
        readonly Dictionary<CardShapeKind, ShapeMemento> m_ShapeMemory = new Dictionary<CardShapeKind, ShapeMemento>();

        /// <summary>Which tab of the Card Size dialog is active.</summary>
        public DeckSizeTab ActiveTab { get; private set; } = DeckSizeTab.Standard;

        /// <summary>
        /// Each event fires after the fields it describes have been updated. Several methods raise
        /// more than one event in a row, for example dimensions, then corner radius, then the
        /// edited flag in RestoreSize.
        /// </summary>
        public event Action<CardSizeType> OnCardSizeSelected;
        public event Action<int> OnCustomCardSizeSelected;
        public event Action OnDimensionsChanged;
        public event Action OnCornerRadiusChanged;
        public event Action OnRotationChanged;
        public event Action<bool> OnTabChanged;
        public event Action<bool> OnCornerRadiusLockChanged;
        /// <summary>
        /// CheckIfFieldsEdited raises this only when the flag flips. The selection and restore
        /// methods raise false unconditionally after clearing it.
        /// </summary>
        public event Action<bool> OnHasEditedFieldsChanged;
        public event Action<List<CustomCardSizeEntry>> OnCustomCardSizesLoaded;

        public CardSizeType SelectedCardSizeType => m_SelectedCardSizeType;
        public CardSizeData SelectedCustomCardSize => m_SelectedCustomCardSize;
        /// <summary>
        /// Returns the live list itself. Changes made through it raise no events and do not
        /// re-check the selection.
        /// </summary>
        public List<CustomCardSizeEntry> CustomCardSizes => m_CustomCardSizes;
        public float Width => m_Width;
        public float Height => m_Height;
        public bool IsCardRotated => m_IsCardRotated;

        public float TopLeftCornerRadius => m_TopLeftCornerRadius;
        public float TopRightCornerRadius => m_TopRightCornerRadius;
        public float BottomLeftCornerRadius => m_BottomLeftCornerRadius;
        public float BottomRightCornerRadius => m_BottomRightCornerRadius;
        public bool IsCornerRadiusLocked => m_IsCornerRadiusLocked;
        public bool IsStandardTabActive => ActiveTab == DeckSizeTab.Standard;
        public bool HasEditedFields => m_HasEditedFields;

        /// <summary>
        /// Compares the other three corners with the top-left one within 0.001 mm.
        /// </summary>
        public bool CornersAreUniform =>
            ApproximatelyEqual(m_TopLeftCornerRadius, m_TopRightCornerRadius)
            && ApproximatelyEqual(m_TopLeftCornerRadius, m_BottomLeftCornerRadius)
            && ApproximatelyEqual(m_TopLeftCornerRadius, m_BottomRightCornerRadius);

        /// <summary>
        /// m_Width is still zero at this point, so SelectCardSize skips stashing and simply adopts
        /// Poker as the first baseline.
        /// </summary>
        public DeckSettingsModel()
        {
            SelectCardSize(CardSizeType.Poker);
        }

        #region Public API — selection, switching (model-level events)

        /// <summary>
        /// Builds the library size's data and copies its shape profile. It then sets dimensions and
        /// radii inside the selection guard, snapshots the result as the new baseline and clears
        /// the edited flag. The order matters: the snapshot must come after every value has been
        /// set.
        /// </summary>
        public void SelectCardSize(CardSizeType sizeType)
        {
            // Switching shapes stashes what's open so a return finds it exactly as left,
            // edits and all. First activation just adopts the library size as the baseline.
            if (m_Width > 0 && ShapeKind != CardShapeKind.Rectangle) RememberCurrentShape();

            m_SelectedCardSizeType = sizeType;
            m_SelectedCustomCardSize = null;

            var data = CardSizeData.CreateFromType(sizeType);
            // Sets the kind, profile and aspect lock first. SetDimensions then recomputes
            // m_LockedAspect from the new width and height, instead of the stale ratio
            // ApplyShapeData derived from the previous size.
            ApplyShapeData(data);

            // A library pick is a known-good baseline the user typed nothing against, so
            // adopting it is unconditional, even when the pick is the size already open.
            m_ApplyingSelection = true;
            // Inside the guard, SetDimensions and SetCornerRadii still run AfterFieldEdit and
            // raise their own events. CheckIfFieldsEdited may briefly report an edit against the
            // old baseline, which the lines below undo.
            try
            {
                SetDimensions(data.Width, data.Height);
                SetCornerRadii(data);
            }
            finally { m_ApplyingSelection = false; }

            // Snapshotting after the setters makes the baseline equal the applied values.
            // Announcing false resets any listener that saw a transient true from the setters.
            StoreCurrentFieldValues();
            m_HasEditedFields = false;
            OnHasEditedFieldsChanged?.Invoke(false);

            // Raised last, after the dimension, radius and edited-flag events.
            OnCardSizeSelected?.Invoke(sizeType);
        }

        /// <summary>
        /// An out-of-range index is ignored without any event. Unlike SelectCardSize, the current
        /// draft is stashed for any shape kind; RememberCurrentShape itself skips Custom.
        /// </summary>
        public void SelectCustomCardSize(int index)
        {
            if (index < 0 || index >= m_CustomCardSizes.Count) return;

            var entry = m_CustomCardSizes[index];
            if (m_Width > 0) RememberCurrentShape();

            // Keeps the entry's own data object. This is the identity that
            // ForgetSelectedCustomSizeIfMissing and ForgetSelectedCustomSizeIfChanged later test.
            m_SelectedCustomCardSize = entry.CardSize;
            m_SelectedCardSizeType = CardSizeType.Custom;

            // Same unconditional rule as library picks: a saved size is a known-good baseline.
            m_ApplyingSelection = true;
            try
            {
                ApplyShapeData(m_SelectedCustomCardSize);
                SetDimensions(m_SelectedCustomCardSize.Width, m_SelectedCustomCardSize.Height);
                SetCornerRadii(m_SelectedCustomCardSize);
            }
            finally { m_ApplyingSelection = false; }

            StoreCurrentFieldValues();
            m_HasEditedFields = false;
            OnHasEditedFieldsChanged?.Invoke(false);

            // Listeners receive the list index rather than the data.
            OnCustomCardSizeSelected?.Invoke(index);
        }

        /// <summary>
        /// Restore the draft to a known size (e.g. on undo/cancel). Marks nothing edited.
        /// </summary>
        public void RestoreSize(CardSizeType sizeType, float width, float height, float cornerRadius)
            => RestoreSize(sizeType, width, height, CardCornerRadii.Uniform(cornerRadius));

        /// <summary>
        /// Restore the draft to an explicit size and per-corner radius profile. Used by undo and
        /// confirmation cancel, where the saved "before" state must round-trip rather than being
        /// coerced through the editor defaults.
        /// </summary>
        public void RestoreSize(CardSizeType sizeType, float width, float height, CardCornerRadii cornerRadii)
        {
            // Replaces the shape profile with what a freshly built 63×88 CardSizeData carries,
            // clearing per-vertex radii and any stored custom outline. RestoreCardSizeData applies
            // the real profile right after this.
            ApplyShapeData(new CardSizeData(63f, 88f, kDefaultCardThickness, 3f));
            m_SelectedCardSizeType = sizeType;
            m_SelectedCustomCardSize = null;
            // Clamped directly rather than through SetDimensions, so no AfterFieldEdit runs. There
            // is no normalization, no edited-flag check and no saved-size adoption.
            m_Width = Math.Clamp(width, MinCardWidth, MaxCardWidth);
            m_Height = Math.Clamp(height, MinCardHeight, MaxCardHeight);
            if (IsAspectLocked && m_Height > 0) m_LockedAspect = m_Width / m_Height;
            // Radii are copied as given, unclamped and without the uniform shortcut of
            // SetCornerRadii, so a per-corner profile round-trips exactly.
            m_TopLeftCornerRadius = cornerRadii.TopLeft;
            m_TopRightCornerRadius = cornerRadii.TopRight;
            m_BottomLeftCornerRadius = cornerRadii.BottomLeft;
            m_BottomRightCornerRadius = cornerRadii.BottomRight;

            // The baseline now equals the restored values, so the draft reads unedited until a
            // setter changes something.
            StoreCurrentFieldValues();
            m_HasEditedFields = false;

            OnDimensionsChanged?.Invoke();
            OnCornerRadiusChanged?.Invoke();
            OnHasEditedFieldsChanged?.Invoke(false);
            // Runs after the events and may release the corner lock when the restored radii
            // differ.
            RevealPerCornerIfNeeded();
        }

        /// <summary>
        /// Mark the current draft as the new saved baseline.
        /// </summary>
        public void MarkCurrentValuesSaved()
        {
            // A clean draft already matches its baseline within tolerance, so nothing is
            // re-snapshotted and no event fires.
            if (!m_HasEditedFields) return;

            StoreCurrentFieldValues();
            m_HasEditedFields = false;
            OnHasEditedFieldsChanged?.Invoke(false);
        }

        #endregion

        #region Public API — inputs (dirtying, clamping)

        /// <summary>
        /// Clamps each side on its own and does not apply the locked ratio. Instead it re-captures
        /// the ratio from the result; for example, SetDimensions(20, 300) gives 25×200 and an
        /// aspect of 0.125.
        /// </summary>
        public void SetDimensions(float width, float height)
        {
            m_Width = Math.Clamp(width, MinCardWidth, MaxCardWidth);
            m_Height = Math.Clamp(height, MinCardHeight, MaxCardHeight);
            if (IsAspectLocked && m_Height > 0) m_LockedAspect = m_Width / m_Height;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// ApplyShapeData and ApplyShapeDefaults turn it on for every generated shape except an
        /// oval and leave a rectangle's state unchanged. It is otherwise toggled by the user or
        /// restored from a stash.
        /// </summary>
        public bool IsAspectLocked { get; private set; }

        /// <summary>Shape-based envelope sizes are generated mm values; show stable tenths while editing.</summary>
        static float RoundMm(float v) => MathF.Round(v, 1);

        /// <summary>
        /// Locking a round shape adopts the current width as height; either way its round kind
        /// is re-synced. Other shapes just capture the current ratio when locked.
        /// </summary>
        public void ToggleAspectLock()
        {
            IsAspectLocked = !IsAspectLocked;

            // Round shapes stay square through NormalizeShapeDimensions rather than through
            // m_LockedAspect. Locking copies the width into the height; AfterFieldEdit then calls
            // SyncRoundKind, which turns the shape into a Circle. Unlocking leaves a square
            // shape's kind as it is until its sides differ.
            if (IsRoundShape)
            {
                if (IsAspectLocked)
                {
                    m_Height = Math.Clamp(m_Width, MinCardHeight, MaxCardHeight);
                }

                AfterFieldEdit();
                OnAspectLockChanged?.Invoke(IsAspectLocked);
                OnDimensionsChanged?.Invoke();
                return;
            }

            // Only locking captures a ratio. Unlocking keeps the old one, which the next lock
            // replaces. Neither branch touches the dimensions or the edited flag.
            if (IsAspectLocked && m_Height > 0)
                m_LockedAspect = m_Width / m_Height;

            OnAspectLockChanged?.Invoke(IsAspectLocked);
        }

        public event Action<bool> OnAspectLockChanged;

        /// <summary>
        /// With the lock on, the height follows width / ratio, rounded to tenths. If that height
        /// had to be clamped, the width is recomputed from it. Example at 63/88: SetWidth(150)
        /// gives height 209.5, clamped to 200, so the width becomes Round(200 × 0.7159) = 143.2 and
        /// the result is 143.2×200.
        /// </summary>
        public void SetWidth(float width)
        {
            float clampedWidth = Math.Clamp(width, MinCardWidth, MaxCardWidth);
            if (IsAspectLocked && m_LockedAspect > 0)
            {
                // MathF.Round(v, 1) rounds a midpoint to the even tenth.
                float unclampedHeight = RoundMm(clampedWidth / m_LockedAspect);
                float clampedHeight = Math.Clamp(unclampedHeight, MinCardHeight, MaxCardHeight);
                if (clampedHeight != unclampedHeight)
                    clampedWidth = Math.Clamp(RoundMm(clampedHeight * m_LockedAspect), MinCardWidth, MaxCardWidth);
                m_Height = clampedHeight;
            }
            m_Width = clampedWidth;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Mirror of SetWidth with the axes swapped. Example at 63/88: SetHeight(25) gives width
        /// 17.9, clamped to 25, so the height is recomputed as Round(25 / 0.7159) = 34.9 and the
        /// result is 25×34.9.
        /// </summary>
        public void SetHeight(float height)
        {
            float clampedHeight = Math.Clamp(height, MinCardHeight, MaxCardHeight);
            if (IsAspectLocked && m_LockedAspect > 0)
            {
                float unclampedWidth = RoundMm(clampedHeight * m_LockedAspect);
                float clampedWidth = Math.Clamp(unclampedWidth, MinCardWidth, MaxCardWidth);
                if (clampedWidth != unclampedWidth)
                    clampedHeight = Math.Clamp(RoundMm(clampedWidth / m_LockedAspect), MinCardHeight, MaxCardHeight);
                m_Width = clampedWidth;
            }
            m_Height = clampedHeight;
            // In Radius or Diameter mode a circle's width follows its height, capped at 150. For
            // example, SetHeight(180) gives 150 wide; with the lock on, NormalizeShapeDimensions
            // then makes it 150×150, and with it off SyncRoundKind turns it into a 150×180 Oval.
            if (ShapeKind == CardShapeKind.Circle && DimensionMode != DeckDimensionMode.WidthHeight)
                m_Width = Math.Min(clampedHeight, MaxCardWidth);
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// The value is stored unclamped, and m_IsCornerRadiusLocked is not consulted here. A
        /// CornerPosition outside the four cases changes nothing but still runs AfterFieldEdit and
        /// raises the event.
        /// </summary>
        public void SetCornerRadius(CornerPosition corner, float value)
        {
            switch (corner)
            {
                case CornerPosition.TopLeft: m_TopLeftCornerRadius = value; break;
                case CornerPosition.TopRight: m_TopRightCornerRadius = value; break;
                case CornerPosition.BottomLeft: m_BottomLeftCornerRadius = value; break;
                case CornerPosition.BottomRight: m_BottomRightCornerRadius = value; break;
            }
            AfterFieldEdit();
            OnCornerRadiusChanged?.Invoke();
        }

        /// <summary>
        /// Set every corner radius at once.
        /// </summary>
        public void SetAllCornerRadii(float value)
        {
            // Values are not clamped. SetCornerRadii also routes uniform library and saved sizes
            // through here, so it runs AfterFieldEdit on their behalf.
            m_TopLeftCornerRadius = value;
            m_TopRightCornerRadius = value;
            m_BottomLeftCornerRadius = value;
            m_BottomRightCornerRadius = value;

            AfterFieldEdit();
            OnCornerRadiusChanged?.Invoke();
        }

        /// <summary>
        /// Flips the flag and notifies. The radii are not made uniform and the edited flag is not
        /// re-checked.
        /// </summary>
        public void ToggleCornerRadiusLock()
        {
            m_IsCornerRadiusLocked = !m_IsCornerRadiusLocked;
            OnCornerRadiusLockChanged?.Invoke(m_IsCornerRadiusLocked);
        }

        /// <summary>
        /// Flips both the card rotation and the generated shape's rotation, and swaps the sides,
        /// which inverts a locked ratio (63/88 becomes 88/63 ≈ 1.397). AfterFieldEdit then
        /// re-normalizes along the new axes, so an 88×63 draft against a 63×88 baseline reads as
        /// edited.
        /// </summary>
        public void RotateCard()
        {
            m_IsCardRotated = !m_IsCardRotated;
            ShapeRotated = !ShapeRotated;
            // Swap width/height
            (m_Width, m_Height) = (m_Height, m_Width);
            if (IsAspectLocked) m_LockedAspect = m_Width / m_Height;

            AfterFieldEdit();
            OnRotationChanged?.Invoke();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>Activate a tab of the Card Size dialog.</summary>
        public void ShowStandardTab() => ShowTab(DeckSizeTab.Standard);
        /// <summary>
        /// The Custom tab maps to the Saved tab value.
        /// </summary>
        public void ShowCustomTab() => ShowTab(DeckSizeTab.Saved);

        public void ShowTab(DeckSizeTab tab)
        {
            // Rejects out-of-range enum values and raises nothing when the tab is already active.
            // Switching tabs does not adopt a matching saved size; that happens in
            // ForgetSelectedCustomSizeIfChanged on the next edit.
            if (ActiveTab == tab || !Enum.IsDefined(tab)) return;

            ActiveTab = tab;
            OnTabChanged?.Invoke(IsStandardTabActive);
        }

        #endregion

        #region Public API — custom card sizes

        /// <summary>
        /// Appends without raising events or checking for duplicates. Newer entries therefore sit
        /// later in the list.
        /// </summary>
        public void AddCustomCardSize(CustomCardSizeEntry entry)
        {
            m_CustomCardSizes.Add(entry);
        }

        /// <summary>
        /// Select the last saved size whose *full* geometry — silhouette, per-corner radii,
        /// dimensions — matches the current draft, and switch to the Saved tab. Appended entries
        /// are latest, so the most recent save wins. Radii must be compared here — comparing
        /// dimensions alone calls two sizes the same while their corners differ.
        /// </summary>
        public void SelectSavedSizeMatchingCurrentValues()
        {
            // FindLastIndex scans from the end. CurrentValuesMatch rebuilds the current
            // CardSizeData and its outline path for each entry it tests.
            int matchIndex = m_CustomCardSizes.FindLastIndex(
                e => CurrentValuesMatch(e.CardSize));

            if (matchIndex < 0) return;

            // The tab event fires before the selection events of SelectCustomCardSize.
            ShowTab(DeckSizeTab.Saved);
            SelectCustomCardSize(matchIndex);
        }

        /// <summary>
        /// Forget the selected saved size once it is no longer in the list. The saved baseline
        /// is poisoned to NaN (which never compares equal) and the edited flag forced.
        /// </summary>
        public void ForgetSelectedCustomSizeIfMissing()
        {
            if (m_SelectedCustomCardSize == null) return;
            // The selection is kept while some remaining entry's data compares == to it.
            if (m_CustomCardSizes.Exists(e => e.CardSize == m_SelectedCustomCardSize)) return;

            // The size type stays Custom; only the reference is cleared. The dimensions event is
            // raised, though no size changed, so views refresh.
            m_SelectedCustomCardSize = null;
            InvalidateSavedBaseline();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>Poison the saved baseline so the draft reads as edited.</summary>
        void InvalidateSavedBaseline()
        {
            // ApproximatelyEqual(x, NaN) evaluates NaN < 0.001, which is false. Every later
            // CheckIfFieldsEdited therefore reports an edit until StoreCurrentFieldValues
            // overwrites these fields.
            m_LastSelectedWidth = m_LastSelectedHeight = float.NaN;
            m_LastSelectedTopLeft = m_LastSelectedTopRight
                = m_LastSelectedBottomLeft = m_LastSelectedBottomRight = float.NaN;
            if (m_HasEditedFields) return;
            m_HasEditedFields = true;
            OnHasEditedFieldsChanged?.Invoke(true);
        }

        /// <summary>
        /// Replace the custom sizes with the loaded ones.
        /// </summary>
        public void SetCustomCardSizes(List<CustomCardSizeEntry> cardSizes)
        {
            // Copies the entries into the owned list, while the event receives the caller's list.
            // The current selection is not re-checked here; ForgetSelectedCustomSizeIfMissing does
            // that.
            m_CustomCardSizes.Clear();
            m_CustomCardSizes.AddRange(cardSizes);
            OnCustomCardSizesLoaded?.Invoke(cardSizes);
        }

        public void RemoveCustomCardSize(int index)
        {
            // Raises no event and leaves the selection untouched. Entries after the index shift
            // down by one, so previously handed-out indices move.
            if (index >= 0 && index < m_CustomCardSizes.Count) m_CustomCardSizes.RemoveAt(index);
        }

        /// <summary>The envelope path of a saved entry, or null for an invalid index.</summary>
        public string GetCustomCardSizeEnvelopePath(int index)
        {
            return index >= 0 && index < m_CustomCardSizes.Count
                ? m_CustomCardSizes[index].EnvelopePath : null;
        }

        #endregion

        #region Public API — output

        /// <summary>
        /// Builds a new object on every call. StoreCurrentFieldValues, CurrentValuesMatch and
        /// CheckIfFieldsEdited call it only to get the outline path, so each of them rebuilds the
        /// outline through BuildOutline.
        /// </summary>
        public CardSizeData CreateCardSizeData()
        {
            var data = new CardSizeData(m_Width, m_Height, kDefaultCardThickness, m_TopLeftCornerRadius);
            data.ShapeKind = ShapeKind;
            data.ShapeExtensionMm = ShapeExtensionMm;
            data.ShapePolygonSides = ShapePolygonSides;
            data.ShapeRotated = ShapeRotated;
            data.ShapeCornerRadiusMm = ShapeCornerRadiusMm;
            // A copy of the per-vertex map is passed only when one exists. Null tells readers that
            // every vertex uses ShapeCornerRadiusMm.
            data.ShapeCornerRadiiMm = m_ShapeCornerRadiiMm == null ? null : ShapeCornerRadiiMm;
            data.OutlineShape = BuildOutline();

            // When the corners are uniform only UniformCornerRadius is written, and the per-corner
            // fields keep whatever the constructor set.
            var isUniform = CornersAreUniform;
            data.UseUniformCorners = isUniform;
            if (isUniform) data.UniformCornerRadius = m_TopLeftCornerRadius;
            else
            {
                data.TopLeftCornerRadius = m_TopLeftCornerRadius;
                data.TopRightCornerRadius = m_TopRightCornerRadius;
                data.BottomLeftCornerRadius = m_BottomLeftCornerRadius;
                data.BottomRightCornerRadius = m_BottomRightCornerRadius;
            }

            // Rectangles take the size type's display name; other shapes use the kind's enum name.
            // Numbers use "0.#" in the invariant culture, so a default hexagon reads "Hexagon
            // (70x60.6mm)" in any locale.
            string shapePrefix = ShapeKind == CardShapeKind.Rectangle
                ? CardSizeUtilities.GetDisplayName(m_SelectedCardSizeType)
                : ShapeKind.ToString();
            data.Info = $"{shapePrefix} " +
                        $"({m_Width.ToString("0.#", CultureInfo.InvariantCulture)}x{m_Height.ToString("0.#", CultureInfo.InvariantCulture)}mm)";
            return data;
        }

        /// <summary>
        /// The two paths differ. Uniform data goes through SetAllCornerRadii and its
        /// AfterFieldEdit; per-corner data is assigned directly with only the radius event. Both
        /// end by possibly releasing the corner lock.
        /// </summary>
        void SetCornerRadii(CardSizeData sizeData)
        {
            if (sizeData.UseUniformCorners)
            {
                SetAllCornerRadii(sizeData.UniformCornerRadius);
            }
            else
            {
                m_TopLeftCornerRadius = sizeData.TopLeftCornerRadius;
                m_TopRightCornerRadius = sizeData.TopRightCornerRadius;
                m_BottomLeftCornerRadius = sizeData.BottomLeftCornerRadius;
                m_BottomRightCornerRadius = sizeData.BottomRightCornerRadius;
                OnCornerRadiusChanged?.Invoke();
            }
            RevealPerCornerIfNeeded();
        }

        /// <summary>
        /// Sizes that actually carry a bespoke corner profile open with the per-corner controls
        /// visible, so the lock is released.
        /// </summary>
        void RevealPerCornerIfNeeded()
        {
            // Only ever releases the lock; uniform data never re-locks it. Uniformity is judged
            // within 0.001 mm.
            if (!m_IsCornerRadiusLocked || CornersAreUniform) return;

            m_IsCornerRadiusLocked = false;
            OnCornerRadiusLockChanged?.Invoke(false);
        }

        #endregion

        #region Private helpers

        /// <summary>Snapshot the current draft as the last-selected baseline (no events).</summary>
        void StoreCurrentFieldValues()
        {
            // The path comes from the full current CardSizeData, so the baseline captures the
            // silhouette as well as the numbers.
            m_LastOutlinePath = CardOutlineGeometry.Path(CreateCardSizeData());
            m_LastSelectedWidth = m_Width;
            m_LastSelectedHeight = m_Height;
            m_LastSelectedTopLeft = m_TopLeftCornerRadius;
            m_LastSelectedTopRight = m_TopRightCornerRadius;
            m_LastSelectedBottomLeft = m_BottomLeftCornerRadius;
            m_LastSelectedBottomRight = m_BottomRightCornerRadius;
        }

        /// <summary>Common tail of every draft edit: re-validate the dirty flag.</summary>
        void AfterFieldEdit()
        {
            // Order matters. Geometry is normalized first, so that the corner maximum and the
            // edited check see the final sizes. The selection step runs last because adopting a
            // match re-snapshots and clears the flag that CheckIfFieldsEdited just set.
            NormalizeShapeDimensions();
            ClampShapeCorners();
            CheckIfFieldsEdited();
            ForgetSelectedCustomSizeIfChanged();
        }

        /// <summary>
        /// A selection is only trustworthy while the values still match it. Past that, a later
        /// Save or Remove would act on the wrong identity.
        /// </summary>
        void ForgetSelectedCustomSizeIfChanged()
        {
            // During a selection's batch, intermediate mismatches must not drop the selection
            // being applied.
            if (m_ApplyingSelection) return;

            if (m_SelectedCustomCardSize != null)
            {
                if (CurrentValuesMatch(m_SelectedCustomCardSize)) return;

                // The type stays Custom, so the draft reads as an unsaved custom size rather than
                // a library one.
                m_SelectedCustomCardSize = null;
                m_SelectedCardSizeType = CardSizeType.Custom;
                return;
            }

            // Nothing selected: on the Saved tab, adopt the saved size the values match, so
            // Save/Remove target *it* instead of shadowing it under a duplicate name.
            if (ActiveTab != DeckSizeTab.Saved) return;
            // Find returns the first matching entry in list order.
            var match = m_CustomCardSizes.Find(e => CurrentValuesMatch(e.CardSize));
            if (match == null) return;

            m_SelectedCustomCardSize = match.CardSize;
            m_SelectedCardSizeType = CardSizeType.Custom;
            // Re-snapshotting makes the adopted entry the baseline, so the draft reads clean.
            StoreCurrentFieldValues();
            if (m_HasEditedFields)
            {
                m_HasEditedFields = false;
                OnHasEditedFieldsChanged?.Invoke(false);
            }
        }

        /// <summary>Whether the current draft matches a saved size's geometry (float-tolerant).</summary>
        bool CurrentValuesMatch(CardSizeData d)
        {
            // Silhouettes must match exactly as path text. Width, height and radii are then
            // compared within 0.001 mm.
            if (CardOutlineGeometry.Path(CreateCardSizeData()) != CardOutlineGeometry.Path(d)) return false;
            if (!ApproximatelyEqual(m_Width, d.Width) || !ApproximatelyEqual(m_Height, d.Height)) return false;

            // A uniform saved entry matches only when the draft's corners are uniform too; 2.5,
            // 2.5, 2.5, 3 does not match a uniform 2.5.
            if (d.UseUniformCorners)
                return CornersAreUniform && ApproximatelyEqual(m_TopLeftCornerRadius, d.UniformCornerRadius);

            // A per-corner entry is compared corner by corner, so a uniform draft can still match
            // an entry whose four stored corners are equal.
            return ApproximatelyEqual(m_TopLeftCornerRadius, d.TopLeftCornerRadius)
                && ApproximatelyEqual(m_TopRightCornerRadius, d.TopRightCornerRadius)
                && ApproximatelyEqual(m_BottomLeftCornerRadius, d.BottomLeftCornerRadius)
                && ApproximatelyEqual(m_BottomRightCornerRadius, d.BottomRightCornerRadius);
        }

        /// <summary>
        /// Compare against the last-selected card size, with float epsilon so float round-trips
        /// don't register as edits. Emits only on change.
        /// </summary>
        void CheckIfFieldsEdited()
        {
            bool previous = m_HasEditedFields;
            m_HasEditedFields =
                // Same silhouette at the same width/height still counts as an edit when the
                // per-corner profile moved.
                !ApproximatelyEqual(m_Width, m_LastSelectedWidth)
                || m_LastOutlinePath != CardOutlineGeometry.Path(CreateCardSizeData())
                || !ApproximatelyEqual(m_Height, m_LastSelectedHeight)
                || !ApproximatelyEqual(m_TopLeftCornerRadius, m_LastSelectedTopLeft)
                || !ApproximatelyEqual(m_TopRightCornerRadius, m_LastSelectedTopRight)
                || !ApproximatelyEqual(m_BottomLeftCornerRadius, m_LastSelectedBottomLeft)
                || !ApproximatelyEqual(m_BottomRightCornerRadius, m_LastSelectedBottomRight);

            // Listeners hear only actual flips of the flag.
            if (previous != m_HasEditedFields) OnHasEditedFieldsChanged?.Invoke(m_HasEditedFields);
        }

        static bool ApproximatelyEqual(float a, float b)
        {
            // The comparison is strict, and any NaN operand yields false.
            return Math.Abs(a - b) < kFloatEpsilon;
        }
        #endregion

        #region Generated shapes (extend / resize / corner rounding)

        /// <summary>
        /// A regular octagon with edge a measures a(1 + √2) ≈ 2.414a across its flats; an edge of
        /// 20 spans 48.3 mm.
        /// </summary>
        static readonly float OctagonSpanPerEdge = 1 + MathF.Sqrt(2);

        public DeckDimensionMode DimensionMode { get; private set; } = DeckDimensionMode.WidthHeight;

        /// <summary>
        /// Round shapes start in Radius mode and all others in WidthHeight. Every applied profile
        /// resets the mode.
        /// </summary>
        void ResetDimensionMode()
        {
            DimensionMode = DefaultDimensionMode;
        }

        public bool IsHexagon => ShapeKind == CardShapeKind.Hexagon
                              || ShapeKind == CardShapeKind.ElongatedHexagon;

        public bool IsRoundShape => ShapeKind == CardShapeKind.Circle
                                 || ShapeKind == CardShapeKind.Oval;

        /// <summary>
        /// Modes the editor may offer for the current kind. SetDimensionMode rejects anything
        /// outside this list, and kinds not named here get an empty list.
        /// </summary>
        public DeckDimensionMode[] DimensionModes =>
            IsHexagon || IsOctagon
                ? new[] { DeckDimensionMode.WidthHeight, DeckDimensionMode.EdgeLength }
                : IsRoundShape
                    ? new[] { DeckDimensionMode.Radius, DeckDimensionMode.Diameter }
                    : Array.Empty<DeckDimensionMode>();

        DeckDimensionMode DefaultDimensionMode => IsRoundShape
            ? DeckDimensionMode.Radius
            : DeckDimensionMode.WidthHeight;

        public bool IsOctagon => ShapeKind == CardShapeKind.Octagon;

        /// <summary>
        /// For a hexagon the flat-to-flat span is √3 × edge, so the edge is span / √3; rotation
        /// picks which side is that span. For example, 60.62 / 1.732 = 35 for the default hexagon,
        /// 70 / 2.414 ≈ 29 for a 70×70 octagon, and a radius of 35 for a width of 70.
        /// </summary>
        public float DimensionValueMm => DimensionMode switch
        {
            DeckDimensionMode.EdgeLength when IsHexagon =>
                (ShapeRotated ? Width : Height) / MathF.Sqrt(3),
            DeckDimensionMode.EdgeLength when IsOctagon => Math.Min(Width, Height) / OctagonSpanPerEdge,
            DeckDimensionMode.Radius => Width / 2,
            DeckDimensionMode.Diameter => Width,
            _ => 0,
        };

        /// <summary>
        /// Gives the height-side value only for round shapes; every other case yields 0.
        /// </summary>
        public float VerticalDimensionValueMm => DimensionMode switch
        {
            DeckDimensionMode.Diameter => Height,
            DeckDimensionMode.Radius => Height / 2,
            _ => 0,
        };

        /// <summary>
        /// Returns early for the current mode or one not offered for this kind. WidthHeight only
        /// refreshes the views. Any other mode re-applies its own current reading through
        /// SetDimensionValue, which snaps the shape to that mode's geometry.
        /// </summary>
        public void SetDimensionMode(DeckDimensionMode mode)
        {
            if (mode == DimensionMode
                || !Array.Exists(DimensionModes, candidate => candidate == mode)) return;

            DimensionMode = mode;
            if (mode == DeckDimensionMode.WidthHeight)
            {
                OnDimensionsChanged?.Invoke();
                return;
            }

            // Read after the mode change, so the value is computed in the new mode.
            SetDimensionValue(DimensionValueMm);
        }

        public void SetDimensionValue(float value, bool vertical = false)
        {
            // NaN, infinities and WidthHeight mode are ignored without any event.
            if (!float.IsFinite(value) || DimensionMode == DeckDimensionMode.WidthHeight) return;

            if (IsHexagon)
            {
                ApplyHexagonEdge(value);
            }
            else if (IsOctagon)
            {
                // Both are read before the sides are overwritten, because the octagon extension
                // getter is |width − height| and the long axis also comes from the current sides.
                float extension = ShapeExtensionMm;
                bool extendsHeight = OctagonExtendsHeight;
                // The edge becomes the span across flats, clamped to 25–150 on both axes. An edge
                // of 30 gives a 72.4 mm square, and the extension is then added back along the
                // long axis, capped at that axis's maximum.
                float edge = (float)Math.Clamp(value * OctagonSpanPerEdge,
                    Math.Max(MinCardWidth, MinCardHeight), Math.Min(MaxCardWidth, MaxCardHeight));
                m_Width = m_Height = edge;
                if (extendsHeight) m_Height = (float)Math.Min(edge + extension, MaxCardHeight);
                else m_Width = (float)Math.Min(edge + extension, MaxCardWidth);
            }
            else if (IsRoundShape)
            {
                // A radius is doubled; for example, a radius of 40 gives a diameter of 80.
                float diameter = DimensionMode == DeckDimensionMode.Radius ? value * 2 : value;

                // Locked shapes stay square within 25–150. When unlocked, the vertical flag picks
                // whether the height or the width takes the diameter.
                if (IsAspectLocked) m_Width = m_Height = (float)Math.Clamp(diameter,
                    Math.Max(MinCardWidth, MinCardHeight), Math.Min(MaxCardWidth, MaxCardHeight));
                else if (vertical) m_Height = (float)Math.Clamp(diameter, MinCardHeight, MaxCardHeight);
                else m_Width = (float)Math.Clamp(diameter, MinCardWidth, MaxCardWidth);

                // May switch the kind; for example, an unlocked 70×70 circle whose width becomes
                // 90 turns into an Oval.
                SyncRoundKind();
            }
            else
            {
                // Any other kind ignores the call without running AfterFieldEdit.
                return;
            }

            // Re-captures the ratio from the sizes just written.
            if (IsAspectLocked) m_LockedAspect = Width / Height;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Sets both sides of a hexagon from one edge: the vertex-to-vertex span is 2·edge plus the
        /// extension, and the flat span is √3·edge. The constrained pair holds the bounds of the
        /// axis carrying the vertex span and the ordinary pair those of the flat axis; rotation
        /// swaps which card axis each belongs to.
        /// </summary>
        void ApplyHexagonEdge(float edge)
        {
            float sqrt3 = MathF.Sqrt(3);
            float constrainedWidth = ShapeRotated ? MinCardHeight : MinCardWidth;
            float constrainedHeight = ShapeRotated ? MaxCardHeight : MaxCardWidth;
            float ordinaryWidth = ShapeRotated ? MinCardWidth : MinCardHeight;
            float ordinaryHeight = ShapeRotated ? MaxCardWidth : MaxCardHeight;
            // Only an elongated hexagon keeps its extension, and it is capped to leave room for
            // the smallest regular vertex span of 25 × 2 / √3 ≈ 28.9.
            float maxExtension = ShapeKind == CardShapeKind.ElongatedHexagon
                ? Math.Min(ShapeExtensionMm, constrainedHeight - ordinaryWidth * 2 / sqrt3)
                : 0;
            // Unrotated and regular, the bounds are minEdge = max(14.43, 12.5) = 14.43 and maxEdge
            // = min(115.5, 75) = 75. With an extension of 20, maxEdge becomes min(115.5, 65) = 65.
            float minEdge = Math.Max(ordinaryWidth / sqrt3, (constrainedWidth - maxExtension) / 2);
            float maxEdge = Math.Min(ordinaryHeight / sqrt3, (constrainedHeight - maxExtension) / 2);
            edge = (float)Math.Clamp(edge, minEdge, maxEdge);
            // An edge of 35 gives 70×60.62 for a regular hexagon, and 90×60.62 with an extension
            // of 20, which are the defaults of both kinds.
            float orthogonalSpan = 2 * edge + maxExtension;
            float perpendicularSpan = sqrt3 * edge;
            m_Width = ShapeRotated ? perpendicularSpan : orthogonalSpan;
            m_Height = ShapeRotated ? orthogonalSpan : perpendicularSpan;
        }

        /// <summary>Keeps a promoted oval consistent with whether sizing is currently locked.</summary>
        void SyncRoundKind()
        {
            // Kinds other than Circle and Oval are left alone.
            if (!IsRoundShape) return;

            // Sides that differ make it an Oval whatever the lock. Equal sides with the lock on
            // make it a Circle and clear the shape rotation. Equal sides with the lock off keep
            // the current kind. The 0.0001 tolerance is tighter than kFloatEpsilon.
            bool isCircle = Math.Abs(m_Width - m_Height) <= 0.0001f;
            if (!isCircle) ShapeKind = CardShapeKind.Oval;
            else if (IsAspectLocked)
            {
                ShapeKind = CardShapeKind.Circle;
                ShapeRotated = false;
            }
        }

        public CardShapeKind ShapeKind { get; private set; } = CardShapeKind.Rectangle;
        /// <summary>
        /// Octagons derive their extension from their sides, so a 70×90 octagon reports 20 and the
        /// stored value is ignored.
        /// </summary>
        public float ShapeExtensionMm
        {
            get => IsOctagon ? Math.Abs(m_Width - m_Height) : m_ShapeExtensionMm;
            private set => m_ShapeExtensionMm = value;
        }
        /// <summary>
        /// Used by Polygon kinds; SetPolygonSides and ApplyShapeData keep it within 3–24.
        /// </summary>
        public int ShapePolygonSides { get; private set; } = 5;
        /// <summary>
        /// The outline's rotation, separate from m_IsCardRotated. RotateCard flips both, but
        /// SyncRoundKind clears only this one.
        /// </summary>
        public bool ShapeRotated { get; private set; }
        /// <summary>
        /// The uniform vertex radius. When a per-vertex map exists it mirrors the map's first
        /// entry.
        /// </summary>
        public float ShapeCornerRadiusMm { get; private set; }

        /// <summary>Per-vertex corner radii — a copy; write back through the setters.</summary>
        public float[] ShapeCornerRadiiMm
        {
            // Returns a new array on every read, filled with the uniform radius when no map
            // exists. Its length follows the vertex count and is zero when the shape has no
            // corners.
            get => m_ShapeCornerRadiiMm == null
                ? Enumerable.Repeat(ShapeCornerRadiusMm, ShapeCornerVertices.Length).ToArray()
                : (float[])m_ShapeCornerRadiiMm.Clone();
        }

        /// <summary>Vertices of the generated outline polygon, when the shape supports corners.</summary>
        public DORROVANVector2[] ShapeCornerVertices => SupportsShapeCorners
            ? CardOutlineGeometry.CreatePolygon(ShapeKind, Width, Height, ShapeExtensionMm,
                ShapeRotated, cornerRadii: null, polygonSides: ShapePolygonSides).Vertices.ToArray()
            : Array.Empty<DORROVANVector2>();

        /// <summary>
        /// Each radius is compared with the first one within 0.0001. An empty array counts as not
        /// mixed.
        /// </summary>
        public bool ShapeCornersAreMixed
        {
            get
            {
                var radii = ShapeCornerRadiiMm;
                return Enumerable.Any(radii, radius => Math.Abs(radius - radii[0]) > 0.0001f);
            }
        }

        public bool SupportsShapeCorners => CardOutlineGeometry.SupportsCorners(ShapeKind);

        /// <summary>
        /// Measured on the outline without rounding at the current envelope. It is 0 for kinds
        /// without corners, so ClampShapeCorners resets their radius to 0.
        /// </summary>
        public float MaxShapeCornerRadiusMm => SupportsShapeCorners
            ? CardOutlineGeometry.MaxCornerRadius(CardOutlineGeometry.CreatePolygon(ShapeKind,
                Width, Height, ShapeExtensionMm, ShapeRotated, cornerRadii: null,
                polygonSides: ShapePolygonSides))
            : 0;

        /// <summary>
        /// For an octagon, the room along the long axis beyond the square edge; a 70×70 unrotated
        /// octagon allows 150 − 70 = 80. For a hexagon, the maximum orthogonal span minus the
        /// regular vertex span; a flat span of 60.62 gives 150 − 70 = 80.
        /// </summary>
        public float MaxShapeExtensionMm => IsOctagon
            ? Math.Max(0, (OctagonExtendsHeight ? MaxCardHeight : MaxCardWidth) - Math.Min(Width, Height))
            : Math.Max(0, (ShapeRotated ? MaxCardHeight : MaxCardWidth)
                - (ShapeRotated ? Width : Height) * 2 / MathF.Sqrt(3));

        /// <summary>
        /// The long axis is Y when the card is taller. In a tie, the shape rotation decides, so an
        /// unrotated square extends its width.
        /// </summary>
        bool OctagonExtendsHeight => m_Height > m_Width + 0.0001f
            || (Math.Abs(m_Height - m_Width) <= 0.0001f && ShapeRotated);

        /// <summary>
        /// Per-kind stash. The unlocked profiles share a silhouette with the rigid kind
        /// (elongated hexagon is a hexagon, oval is a circle), so they share one entry, with
        /// the kind decoding which the slot currently holds. Toggling the aspect lock
        /// legitimately moves a shape between the two, and must stay on its memory track.
        /// </summary>
        static CardShapeKind MemoryKey(CardShapeKind kind) => kind switch
        {
            CardShapeKind.ElongatedHexagon => CardShapeKind.Hexagon,
            CardShapeKind.Oval => CardShapeKind.Circle,
            _ => kind,
        };

        /// <summary>
        /// Custom outlines are never stashed. Each call overwrites the family's slot. The
        /// per-vertex array is cloned because ClampShapeCorners edits the live array in place.
        /// </summary>
        void RememberCurrentShape()
        {
            if (ShapeKind == CardShapeKind.Custom) return;

            m_ShapeMemory[MemoryKey(ShapeKind)] = new ShapeMemento
            {
                Kind = ShapeKind,
                Width = m_Width,
                Height = m_Height,
                IsCardRotated = m_IsCardRotated,
                TopLeft = m_TopLeftCornerRadius,
                TopRight = m_TopRightCornerRadius,
                BottomLeft = m_BottomLeftCornerRadius,
                BottomRight = m_BottomRightCornerRadius,
                CornerRadiusLocked = m_IsCornerRadiusLocked,
                HasEditedFields = m_HasEditedFields,
                LastWidth = m_LastSelectedWidth,
                LastHeight = m_LastSelectedHeight,
                LastTopLeft = m_LastSelectedTopLeft,
                LastTopRight = m_LastSelectedTopRight,
                LastBottomLeft = m_LastSelectedBottomLeft,
                LastBottomRight = m_LastSelectedBottomRight,
                LastOutlinePath = m_LastOutlinePath,
                SelectedCardSizeType = m_SelectedCardSizeType,
                SelectedCustomCardSize = m_SelectedCustomCardSize,
                IsAspectLocked = IsAspectLocked,
                LockedAspect = m_LockedAspect,
                DimensionMode = DimensionMode,
                Extension = m_ShapeExtensionMm,
                PolygonSides = ShapePolygonSides,
                Rotated = ShapeRotated,
                CornerRadius = ShapeCornerRadiusMm,
                CornerRadii = (float[])m_ShapeCornerRadiiMm?.Clone(),
                CustomOutlineSource = m_CustomOutlineSource,
            };
        }

        /// <summary>
        /// Restores a stashed shape as it was left, baseline included. Events are raised for
        /// the observable transitions only, rather than for every intermediate setter.
        /// </summary>
        void RestoreShape(ShapeMemento mementoToRestore)
        {
            // The old flag values let the events below fire only on real changes.
            bool oldLocked = m_IsCornerRadiusLocked;
            bool oldAspect = IsAspectLocked;
            bool oldEdited = m_HasEditedFields;
            // Everything is assigned directly with no clamping and no AfterFieldEdit. The draft,
            // its baseline and its edited flag therefore come back exactly as stashed.
            ShapeKind = mementoToRestore.Kind;
            m_Width = mementoToRestore.Width;
            m_Height = mementoToRestore.Height;
            m_IsCardRotated = mementoToRestore.IsCardRotated;
            m_TopLeftCornerRadius = mementoToRestore.TopLeft;
            m_TopRightCornerRadius = mementoToRestore.TopRight;
            m_BottomLeftCornerRadius = mementoToRestore.BottomLeft;
            m_BottomRightCornerRadius = mementoToRestore.BottomRight;
            m_IsCornerRadiusLocked = mementoToRestore.CornerRadiusLocked;
            m_HasEditedFields = mementoToRestore.HasEditedFields;
            m_LastSelectedWidth = mementoToRestore.LastWidth;
            m_LastSelectedHeight = mementoToRestore.LastHeight;
            m_LastSelectedTopLeft = mementoToRestore.LastTopLeft;
            m_LastSelectedTopRight = mementoToRestore.LastTopRight;
            m_LastSelectedBottomLeft = mementoToRestore.LastBottomLeft;
            m_LastSelectedBottomRight = mementoToRestore.LastBottomRight;
            m_LastOutlinePath = mementoToRestore.LastOutlinePath;
            m_SelectedCardSizeType = mementoToRestore.SelectedCardSizeType;
            m_SelectedCustomCardSize = mementoToRestore.SelectedCustomCardSize;
            IsAspectLocked = mementoToRestore.IsAspectLocked;
            m_LockedAspect = mementoToRestore.LockedAspect;
            DimensionMode = mementoToRestore.DimensionMode;
            m_ShapeExtensionMm = mementoToRestore.Extension;
            ShapePolygonSides = mementoToRestore.PolygonSides;
            ShapeRotated = mementoToRestore.Rotated;
            ShapeCornerRadiusMm = mementoToRestore.CornerRadius;
            // Cloning again keeps the stash untouched by later edits, so the same memento can be
            // restored more than once.
            m_ShapeCornerRadiiMm = (float[])mementoToRestore.CornerRadii?.Clone();
            m_CustomOutlineSource = mementoToRestore.CustomOutlineSource;

            if (oldLocked != m_IsCornerRadiusLocked) OnCornerRadiusLockChanged?.Invoke(m_IsCornerRadiusLocked);
            if (oldAspect != IsAspectLocked) OnAspectLockChanged?.Invoke(IsAspectLocked);
            if (oldEdited != m_HasEditedFields) OnHasEditedFieldsChanged?.Invoke(m_HasEditedFields);
            // The radius and dimension events fire on every restore, after the flag events.
            OnCornerRadiusChanged?.Invoke();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>Switch the silhouette, restoring this shape's last parameters when it has some.</summary>
        public void SelectShape(CardShapeKind kind)
        {
            // Custom cannot be picked here; that kind is only ever set by ApplyShapeData.
            // Re-selecting the current kind does nothing.
            if (!Enum.IsDefined(kind) || kind == CardShapeKind.Custom || kind == ShapeKind) return;

            // Unlike SelectCardSize, this stashes a rectangle too, so returning to it brings back
            // its library size and edits.
            RememberCurrentShape();

            // Within one family the slot would hold the draft just stashed, so no restore happens.
            // Switching from Hexagon to ElongatedHexagon therefore starts from 90×60.62 with an
            // extension of 20.
            if (MemoryKey(kind) != MemoryKey(ShapeKind)
                && m_ShapeMemory.TryGetValue(MemoryKey(kind), out var remembered))
            {
                RestoreShape(remembered);
                return;
            }

            // No stash for this shape, or a switch within the same family: start from defaults.
            ApplyShapeDefaults(kind);
        }

        /// <summary>Forget this shape's stash and snap it back to its library defaults.</summary>
        public void ResetShape()
        {
            // A custom outline has no defaults to return to.
            if (ShapeKind == CardShapeKind.Custom) return;

            // Dropping the stash means a later switch back to this family finds nothing to
            // restore.
            m_ShapeMemory.Remove(MemoryKey(ShapeKind));

            // A rectangle's default is the Poker library pick.
            if (ShapeKind == CardShapeKind.Rectangle)
            {
                SelectCardSize(CardSizeType.Poker);
                return;
            }

            // MemoryKey maps Oval to Circle and ElongatedHexagon to Hexagon, so resetting either
            // lands on the rigid kind.
            ApplyShapeDefaults(MemoryKey(ShapeKind));
        }

        /// <summary>
        /// Whether the current shape, size and profile are its fresh library defaults. Drives
        /// the Reset enabled state.
        /// </summary>
        public bool IsShapeAtDefaults
        {
            get
            {
                // Custom outlines never enable Reset.
                if (ShapeKind == CardShapeKind.Custom) return false;

                if (ShapeKind == CardShapeKind.Rectangle)
                    return m_SelectedCardSizeType == CardSizeType.Poker
                           && m_SelectedCustomCardSize == null
                           && !m_HasEditedFields;

                // An elongated hexagon or an oval never reads as default, since resetting would
                // change its kind.
                if (ShapeKind != MemoryKey(ShapeKind)) return false;

                // The defaults are 70×70 for most kinds, and 70 × 60.62 (70·√3/2) for a hexagon or
                // triangle. Five polygon sides and a locked aspect are part of the default for
                // every generated kind.
                var (defaultWidth, defaultHeight) = DefaultSize(ShapeKind);
                return DimensionMode == DefaultDimensionMode
                       && !ShapeRotated
                       && m_CustomOutlineSource == null
                       && ApproximatelyEqual(ShapeExtensionMm, 0)
                       && ShapePolygonSides == 5
                       && ApproximatelyEqual(ShapeCornerRadiusMm, 0)
                       && !ShapeCornersAreMixed
                       && ApproximatelyEqual(m_Width, defaultWidth)
                       && ApproximatelyEqual(m_Height, defaultHeight)
                       && IsAspectLocked;
            }
        }

        /// <summary>Each generated shape's fresh-default envelope.</summary>
        static (float width, float height) DefaultSize(CardShapeKind kind) => kind switch
        {
            CardShapeKind.Rectangle => (63, 88),
            CardShapeKind.Hexagon => (70, 70 * MathF.Sqrt(3) / 2),
            CardShapeKind.ElongatedHexagon => (90, 70 * MathF.Sqrt(3) / 2),
            CardShapeKind.Oval => (63, 88),
            CardShapeKind.Triangle => (70, 70 * MathF.Sqrt(3) / 2),
            _ => (70, 70),
        };

        /// <summary>
        /// Sets the kind's fresh profile and default envelope, then locks the aspect for every
        /// generated kind except an oval. It normalizes through AfterFieldEdit and snapshots the
        /// result as a clean baseline. A saved selection that no longer matches is dropped by
        /// AfterFieldEdit before the snapshot.
        /// </summary>
        void ApplyShapeDefaults(CardShapeKind kind)
        {
            ShapeKind = kind;
            ResetDimensionMode();
            ShapeRotated = false;
            m_CustomOutlineSource = null;
            // Seeds an elongated hexagon with an extension of 20. NormalizeShapeDimensions then
            // recomputes it as 90 − 2 × 60.62 / √3 = 20.
            ShapeExtensionMm = kind == CardShapeKind.ElongatedHexagon ? 20 : 0;
            ShapePolygonSides = 5;
            ShapeCornerRadiusMm = 0;
            m_ShapeCornerRadiiMm = null;

            (m_Width, m_Height) = DefaultSize(kind);
            // A rectangle keeps the current aspect lock.
            if (kind != CardShapeKind.Rectangle)
                IsAspectLocked = kind != CardShapeKind.Oval;
            // For example, a hexagon gets 70 / 60.62 ≈ 1.155.
            if (IsAspectLocked) m_LockedAspect = Width / Height;

            // Normalizing before the snapshot puts the normalized values into the baseline, so
            // defaults never read as edited.
            AfterFieldEdit();
            StoreCurrentFieldValues();
            if (m_HasEditedFields)
            {
                m_HasEditedFields = false;
                OnHasEditedFieldsChanged?.Invoke(false);
            }
            OnDimensionsChanged?.Invoke();
        }

        public void SetShapeExtension(float value)
        {
            // Non-finite values are ignored.
            if (!float.IsFinite(value)) return;

            if (IsOctagon)
            {
                ApplyOctagonExtension(value);
                return;
            }

            // Besides octagons, only hexagon kinds take an extension; other kinds ignore the call.
            if (!IsHexagon) return;
            // Zero or less turns a hexagon's elongation off rather than storing 0.
            if (value <= 0)
            {
                SetHexagonExtended(false);
                return;
            }

            // A rigid hexagon with a positive value becomes elongated, seeded with that value.
            if (ShapeKind == CardShapeKind.Hexagon)
                SetHexagonExtended(true, value);
            else
                ApplyExtension(value);
        }

        /// <summary>Toggle the vertex-scallop extension on the current hexagon orientation.</summary>
        public void SetHexagonExtended(bool extended, float seedExtensionMm = 20)
        {
            // Returns early for non-hexagons or when the hexagon is already in the requested
            // state.
            if (!IsHexagon || extended == (ShapeKind == CardShapeKind.ElongatedHexagon)) return;

            ShapeKind = extended ? CardShapeKind.ElongatedHexagon : CardShapeKind.Hexagon;
            // Zeroing first makes ApplyHexagonEdge build regular spans. The edge comes from the
            // flat span / √3, so the flat size is kept unless the bounds clamp it.
            ShapeExtensionMm = 0;

            // Normalize the edge only; a rigid hexagon has no extension.
            ApplyHexagonEdge((ShapeRotated ? Width : Height) / MathF.Sqrt(3));

            // The extended path returns after ApplyExtension, which runs its own AfterFieldEdit
            // and raises its own event.
            if (extended)
            {
                ApplyExtension(seedExtensionMm);
                return;
            }
            if (IsAspectLocked) m_LockedAspect = Width / Height;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Set the elongation and grow the orthogonal span around the same edge length, so
        /// widening an elongated hexagon doesn't shorten its vertices.
        /// </summary>
        void ApplyExtension(float value)
        {
            // Clamped against the room left by the current flat span. Unrotated with a flat span
            // of 60.62, the regular span is 70, so 30 gives a width of 100 and 200 is clamped to
            // 80, giving 150.
            ShapeExtensionMm = Math.Clamp(value, 0, MaxShapeExtensionMm);
            float orthogonal = (ShapeRotated ? Width : Height) * 2 / MathF.Sqrt(3) + ShapeExtensionMm;
            if (ShapeRotated) m_Height = orthogonal;
            else m_Width = orthogonal;

            if (IsAspectLocked) m_LockedAspect = Width / Height;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Keeps the shorter side as the edge and regrows the long axis. A 70×90 octagon set to 10
        /// becomes 70×80, and the limit there is 200 − 70 = 130.
        /// </summary>
        void ApplyOctagonExtension(float value)
        {
            float extension = Math.Clamp(value, 0, MaxShapeExtensionMm);
            float edge = Math.Min(m_Width, m_Height);
            bool longAxisY = OctagonExtendsHeight;

            if (longAxisY)
            {
                m_Width = edge;
                m_Height = edge + extension;
            }
            else
            {
                m_Height = edge;
                m_Width = edge + extension;
            }

            if (IsAspectLocked) m_LockedAspect = Width / Height;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        public void SetPolygonSides(int sides)
        {
            // Only Polygon kinds take a side count.
            if (ShapeKind != CardShapeKind.Polygon) return;

            // Clamped to 3–24, so 30 becomes 24. No event fires when the count is unchanged.
            sides = Math.Clamp(sides, 3, 24);
            if (sides == ShapePolygonSides) return;

            ShapePolygonSides = sides;
            // The per-vertex radii belong to the old vertex count and no longer line up.
            m_ShapeCornerRadiiMm = null;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Setting one radius for all vertices discards the per-vertex map. The value is clamped to
        /// the current maximum.
        /// </summary>
        public void SetShapeCornerRadius(float value)
        {
            if (!SupportsShapeCorners || !float.IsFinite(value)) return;

            ShapeCornerRadiusMm = Math.Clamp(value, 0, MaxShapeCornerRadiusMm);
            m_ShapeCornerRadiiMm = null;
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>Change one vertex's radius, keeping the independent-corner map.</summary>
        public void SetShapeCornerRadius(int index, float value)
        {
            if (!SupportsShapeCorners || !float.IsFinite(value)) return;

            // Starts from the getter's copy, filled with the uniform radius when no map exists, so
            // the first single-vertex edit creates the map.
            var radii = ShapeCornerRadiiMm;
            if (index < 0 || index >= radii.Length) return;

            radii[index] = Math.Clamp(value, 0, MaxShapeCornerRadiusMm);
            m_ShapeCornerRadiiMm = radii;
            // Keeps the uniform value mirroring the first vertex.
            ShapeCornerRadiusMm = radii[0];
            AfterFieldEdit();
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Runs on every edit because resizing can shrink the allowed radius. The uniform value
        /// only gets an upper bound, while map entries are clamped to 0 through the maximum in
        /// place.
        /// </summary>
        void ClampShapeCorners()
        {
            float maximum = MaxShapeCornerRadiusMm;
            ShapeCornerRadiusMm = Math.Min(ShapeCornerRadiusMm, maximum);
            if (m_ShapeCornerRadiiMm != null)
                for (var index = 0; index < m_ShapeCornerRadiiMm.Length; index++)
                    m_ShapeCornerRadiiMm[index] = Math.Clamp(m_ShapeCornerRadiiMm[index], 0, maximum);
        }

        /// <summary>
        /// Restore a size *and* its silhouette. Baselines refresh after the shape, or the
        /// extension's max would clamp against the *previous* silhouette.
        /// </summary>
        public void RestoreCardSizeData(CardSizeData data)
        {
            // RestoreSize sets size and radii, guessing the type from dimensions within 0.1 mm,
            // and then the real profile is applied. The order matters: the extension maximum must
            // be measured against the restored silhouette.
            RestoreSize(CardSizeUtilities.GetCardSizeTypeFromDimensions(data.Width, data.Height, 0.1f),
                data.Width, data.Height, CardCornerRadii.FromSizeData(data));
            ApplyShapeData(data);
            // RestoreSize skipped AfterFieldEdit, so normalization and corner clamping run here.
            // No selection guard is active, so they take effect.
            NormalizeShapeDimensions();
            ClampShapeCorners();

            // Re-snapshots, replacing the baseline RestoreSize stored with its provisional
            // profile.
            StoreCurrentFieldValues();
            m_HasEditedFields = false;
            OnDimensionsChanged?.Invoke();
        }

        /// <summary>
        /// Copies every profile parameter — not just the kind — including a hexagon's
        /// elongation and any Custom outline.
        /// </summary>
        void ApplyShapeData(CardSizeData data)
        {
            // The kind comes from the data. Negative or non-finite extension and radius values
            // become 0, and the side count is held within 3–24.
            ShapeKind = CardOutlineGeometry.KindFor(data);
            ResetDimensionMode();
            ShapeExtensionMm = float.IsFinite(data.ShapeExtensionMm) ? Math.Max(0, data.ShapeExtensionMm) : 0;
            ShapeRotated = data.ShapeRotated;
            ShapePolygonSides = Math.Clamp(data.ShapePolygonSides, 3, 24);
            ShapeCornerRadiusMm = float.IsFinite(data.ShapeCornerRadiusMm)
                ? Math.Max(0, data.ShapeCornerRadiusMm) : 0;
            // A per-vertex array is kept only when its length equals the vertex count for the kind
            // just set; otherwise it is dropped.
            m_ShapeCornerRadiiMm = data.ShapeCornerRadiiMm?.Length == ShapeCornerVertices.Length
                ? data.ShapeCornerRadiiMm.Select(radius => float.IsFinite(radius)
                    ? Math.Max(0, radius) : 0).ToArray()
                : null;
            // The uniform value mirrors the first vertex of an accepted map.
            if (m_ShapeCornerRadiiMm is { Length: > 0 }) ShapeCornerRadiusMm = m_ShapeCornerRadiiMm[0];
            // Stores data.Clone() rather than the caller's object.
            m_CustomOutlineSource = ShapeKind == CardShapeKind.Custom ? data.Clone() : null;
            // Generated shapes lock their aspect, except an oval; a rectangle keeps the current lock.
            if (ShapeKind != CardShapeKind.Rectangle) IsAspectLocked = ShapeKind != CardShapeKind.Oval;
            // Uses whatever width and height are current, which in the selection paths are still
            // the previous ones. SetDimensions re-captures the ratio afterwards.
            if (IsAspectLocked && m_Height > 0) m_LockedAspect = m_Width / m_Height;
        }

        void NormalizeShapeDimensions()
        {
            // A selection applies width and height as one batch; normalizing mid-batch would
            // make the result depend on field order.
            if (m_ApplyingSelection) return;

            if (IsRoundShape)
            {
                // A locked round shape is forced square from its width.
                if (IsAspectLocked) m_Height = m_Width;
                SyncRoundKind();
            }
            // Only elongated hexagons need the span fix-up below.
            if (ShapeKind != CardShapeKind.ElongatedHexagon) return;

            // The edge variable holds the flat span and the orthogonal one holds the vertex span;
            // rotation decides which card side each is.
            float edge = ShapeRotated ? Width : Height;
            float orthogonal = ShapeRotated ? Height : Width;
            float maxOrthogonal = ShapeRotated ? MaxCardHeight : MaxCardWidth;
            // The flat span is capped so its regular vertex span fits the maximum: 150 × √3 / 2 ≈
            // 129.9.
            edge = Math.Min(edge, maxOrthogonal * MathF.Sqrt(3) / 2);
            // The vertex span is never shorter than the regular one. At a flat span of 60.62,
            // setting the width to 50 gives 70 and an extension of 0.
            orthogonal = Math.Max(orthogonal, edge * 2 / MathF.Sqrt(3));

            if (ShapeRotated) { m_Width = edge; m_Height = orthogonal; }
            else { m_Height = edge; m_Width = orthogonal; }
            ShapeExtensionMm = Math.Max(0, orthogonal - edge * 2 / MathF.Sqrt(3));
        }

        ShapeData BuildOutline()
        {
            // Generated kinds are rebuilt from the current parameters.
            if (ShapeKind != CardShapeKind.Custom)
                return CardOutlineGeometry.Create(ShapeKind, Width, Height,
                    ShapeExtensionMm, ShapeRotated, ShapeCornerRadiusMm, m_ShapeCornerRadiiMm,
                    polygonSides: ShapePolygonSides);

            // Custom profile: scale the stored drawing up or down to the new envelope
            // rather than abandoning it for a default rectangle.
            var source = m_CustomOutlineSource;
            var outline = source?.OutlineShape?.Clone();
            // Returns null when there is no source or no stored outline.
            if (source == null || outline == null) return outline;

            // When the rotations disagree, x and y swap. Example: source 63×88 unrotated and
            // current 126×88 unrotated give sx = 2 and sy = 1.
            bool rotate = ShapeRotated != source.ShapeRotated;
            float sx = (rotate ? Height : Width) / source.Width;
            float sy = (rotate ? Width : Height) / source.Height;

            // A rotated mapping sends (x, y) to (−y·sy, x·sx); with unit scales, (10, 20) becomes
            // (−20, 10).
            DORROVANVector2 Map(DORROVANVector2 p) => rotate ? new DORROVANVector2(-p.y * sy, p.x * sx)
                                                    : new DORROVANVector2(p.x * sx, p.y * sy);
            // A rotated mapping puts x on the negative side, so the position is shifted back
            // by the card width.
            outline.Position = rotate ? new DORROVANVector2(Width + Map(outline.Position).x,
                Map(outline.Position).y) : Map(outline.Position);
            // Polygon points and tangents are mapped without the width shift that Position
            // receives.
            if (outline is PolygonData polygon)
            {
                polygon.Vertices = polygon.Vertices.ConvertAll(Map);
                polygon.Tangents = polygon.Tangents?.ConvertAll(Map);
                polygon.TangentsIn = polygon.TangentsIn?.ConvertAll(Map);
            }
            else if (outline is CircleData circle) circle.Radius *= Math.Min(sx, sy);
            else if (outline is RectangleData rectangle)
            {
                // Each side scales by its source axis. A rotated mapping also turns the rectangle
                // 90 degrees.
                rectangle.Width *= sx;
                rectangle.Height *= sy;
                if (rotate) rectangle.Rotation += 90;
            }
            return outline;
        }

        /// <summary>Everything a shape switch must bring back as it was left.</summary>
        sealed record ShapeMemento
        {
            /// <summary>
            /// Holds the actual kind, while the dictionary key is its MemoryKey family. That is how
            /// one slot tells a hexagon from an elongated one.
            /// </summary>
            public required CardShapeKind Kind { get; init; }
            public required float Width { get; init; }
            public required float Height { get; init; }
            public required bool IsCardRotated { get; init; }
            public required float TopLeft { get; init; }
            public required float TopRight { get; init; }
            public required float BottomLeft { get; init; }
            public required float BottomRight { get; init; }
            public required bool CornerRadiusLocked { get; init; }
            public required bool HasEditedFields { get; init; }
            /// <summary>
            /// The baseline is stashed with the draft, so a restored shape's edited state stays
            /// accurate.
            /// </summary>
            public required float LastWidth { get; init; }
            public required float LastHeight { get; init; }
            public required float LastTopLeft { get; init; }
            public required float LastTopRight { get; init; }
            public required float LastBottomLeft { get; init; }
            public required float LastBottomRight { get; init; }
            public required string LastOutlinePath { get; init; }
            public required CardSizeType SelectedCardSizeType { get; init; }
            /// <summary>
            /// Holds the selected saved entry's data by reference, not a copy.
            /// </summary>
            public required CardSizeData SelectedCustomCardSize { get; init; }
            public required bool IsAspectLocked { get; init; }
            public required float LockedAspect { get; init; }
            public required DeckDimensionMode DimensionMode { get; init; }
            public required float Extension { get; init; }
            public required int PolygonSides { get; init; }
            public required bool Rotated { get; init; }
            public required float CornerRadius { get; init; }
            /// <summary>
            /// A clone taken by RememberCurrentShape, or null when the shape had no per-vertex map.
            /// </summary>
            public required float[] CornerRadii { get; init; }
            public required CardSizeData CustomOutlineSource { get; init; }
        }
        #endregion
    }
}

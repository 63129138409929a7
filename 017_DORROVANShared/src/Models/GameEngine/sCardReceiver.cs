using DORROVAN;
using sLayoutInfo = lanrovel.plugins.models.LayoutInfo;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Scene;
using DORROVAN.Shared.Scene.Logic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Models.GameEngine
{

    /// <summary>
    /// Manages a collection of cards in a landing pad area.
    /// </summary>
    public class sCardReceiver
    {


        public enum feedbackType
        {
            none,
            positive,
            negative,
            selected,
            neutralized
        }

        public sLayoutInfo.VerticalAlignment VerticalAlignment;
        public sDORROVAN_Component dorrovan_Component;

        public Action<string, Vec3, Quat> OnCardTransformUpdated;

        /// <summary>
        /// Indicates that all cards need to be refreshed.
        /// </summary>
        private bool _allDirty;

        /// <summary>
        /// Optional lookup of a card's denomination value, used for sorted value piles.
        /// </summary>
        public Func<string, long> ValueLookupFn;

        /// <summary>
        /// Optional lookup of a card's other attributes, used to read saved freeform placement.
        /// </summary>
        public Func<string, string> OtherAttributesLookupFn;

        /// <summary>
        /// Returns true if any cards have changed since last sync.
        /// </summary>
        public bool HasDirtyCards => _allDirty || _dirtyIndices.Count > 0;

        /// <summary>
        /// Returns the set of indices that need recalculation.
        /// </summary>
        public IReadOnlyCollection<int> DirtyIndices => _dirtyIndices;

        /// <summary>
        /// Returns true if all cards need to be refreshed.
        /// </summary>
        public bool AllDirty => _allDirty;

        /// <summary>
        /// Replaceable random range function used for jitter.
        /// Defaults to a shared System.Random.
        /// </summary>
        public Func<float, float, float>? RandomRange { get; set; }

        /// <summary>
        /// Maps NextDouble's [0, 1) range onto [min, max); for min = -1 and max = 1 a sample of
        /// 0.25 gives -0.5.
        /// </summary>
        private static float DefaultRandomRange(float min, float max) =>
            (float)(_defaultRandom.NextDouble() * (max - min) + min);

        /// <summary>
        /// One shared instance is used by every receiver through DefaultRandomRange. System.Random
        /// is not thread-safe, so concurrent layouts on several receivers share this state.
        /// </summary>
        private static readonly Random _defaultRandom = new Random();

        public sCardReceiver()
        {
            // AddCard and EnsureJitterForIndex call RandomRange with the null-forgiving operator,
            // so assigning null later throws as soon as a positive jitter amplitude is used.
            RandomRange = DefaultRandomRange;
        }

        /// <summary>
        /// Positions for layout.
        /// </summary>
        public Vec3 FirstCardRotation = new Vec3(5, 180, 0);

        public Vec3 FirstCardPosition = new Vec3(0f, 0f, 0f);

        public Vec3 cardPositionOffset = new Vec3(0f, 0f, -0.0003f);

        public Vec3 cardDefaultDimensions = new Vec3(0.064f, 0.088f, 0.00034615383f);

        public sLayoutInfo.HorizontalAlignment HorizontalAlignment = sLayoutInfo.HorizontalAlignment.Center;

        /// <summary>
        /// True = the user may move this card. False = the card is read-only.
        /// </summary>
        public List<bool> CardCanBeMoved = new List<bool>();

        /// <summary>
        /// Whether or not a card is visible (face up).
        /// </summary>
        public List<bool> isVisible = new List<bool>();

        #region Logical Layout State

        /// <summary>
        /// Cached logical positions for each card (in local space).
        /// </summary>
        private List<Vec3> logicalPositions = new List<Vec3>();

        /// <summary>
        /// Cached logical rotations for each card.
        /// </summary>
        private List<Quat> logicalRotations = new List<Quat>();

        /// <summary>
        /// Card placement state - GUIDs of cards, in index order.
        /// This is the authoritative list of what is in the landing pad.
        /// </summary>
        private List<string> cardGuids = new List<string>();

        /// <summary>
        /// Per-card position jitter applied once on insertion. Stored so a
        /// later MoveCardToTop can preserve it.
        /// </summary>
        private List<Vec3> jitterOffsets = new List<Vec3>();

        /// <summary>
        /// Per-card in-plane Z-rotation jitter (degrees), applied once on insertion.
        /// Stored for the same reason as jitterOffsets.
        /// </summary>
        private List<float> jitterZAngles = new List<float>();

        /// <summary>
        /// Dirty cards that need recalculation.
        /// Empty when all cards are in sync with their states.
        /// </summary>
        private readonly HashSet<int> _dirtyIndices = new HashSet<int>();

        /// <summary>
        /// Set of card indices selected by the user in a multiple-pick
        /// landing pad. Indices are positional and are shifted when a card is removed.
        /// </summary>
        public HashSet<int> SelectedIndices { get; } = new HashSet<int>();

        /// <summary>XY jitter amplitude in metres. 0 or negative disables.</summary>
        public float JitterXYAmplitudeM = 0.001f;

        /// <summary>In-plane Z-rotation jitter range in degrees. 0 or negative disables.</summary>
        public float JitterZAngleDegrees = 1f;


        #endregion


        #region Known-denomination registry (for sorted value piles)


        /// <summary>
        /// The set of distinct positive denomination values seen in this pad,
        /// sorted from highest to lowest, no duplicates. Used only by
        /// ApplyValuePileLayout.
        /// </summary>
        private readonly List<long> _knownDenominations = new List<long>();

        #endregion

        #region Public Getters for Plugins

        /// <summary>
        /// Current number of cards in the landing pad.
        /// </summary>
        public int NumberOfCards => cardGuids.Count;

        /// <summary>
        /// Read-only list of logical positions for all cards (local space).
        /// </summary>
        public IReadOnlyList<Vec3> LogicalPositions => logicalPositions;

        /// <summary>
        /// Read-only list of logical rotations for all cards.
        /// </summary>
        public IReadOnlyList<Quat> LogicalRotations => logicalRotations;

        /// <summary>Read-only list of GUIDs in index order.</summary>
        public IReadOnlyList<string> CardGuids => cardGuids;

        /// <summary>Read-only per-card jitter offsets (local space).</summary>
        public IReadOnlyList<Vec3> JitterOffsets => jitterOffsets;

        /// <summary>Read-only per-card Z-rotation jitter (degrees).</summary>
        public IReadOnlyList<float> JitterZAngles => jitterZAngles;

        #endregion

        #region Public Helper Methods

        /// <summary>
        /// Gets the card rotation quaternion for a face-up or face-down card.
        /// </summary>
        public Quat GetCardRotation(bool visible)
        {
            // Face-down is the same orientation turned a further 180 degrees about Y. Rotations
            // compose as Y, then X, then Z, and changing this order changes the final tilt.
            Quat yRot = Quat.Euler(0f, visible ? FirstCardRotation.y : FirstCardRotation.y + 180f, 0f);
            Quat xRot = Quat.Euler(FirstCardRotation.x, 0f, 0f);
            Quat zRot = Quat.Euler(0f, 0f, FirstCardRotation.z);
            return yRot * xRot * zRot;
        }

        /// <summary>
        /// Gets the card rotation including a per-card Z-jitter angle (degrees).
        /// The Z rotation is applied on top of any vertical-alignment Z already in
        /// FirstCardRotation.z.
        /// </summary>
        public Quat GetCardRotation(bool visible, float jitterZAngle)
        {
            // Same composition as the one-argument overload, so a jitter of 0 gives the same
            // result.
            Quat yRot = Quat.Euler(0f, visible ? FirstCardRotation.y : FirstCardRotation.y + 180f, 0f);
            Quat xRot = Quat.Euler(FirstCardRotation.x, 0f, 0f);
            // Z jitter and alignment Z are summed into one Euler angle.
            Quat zRot = Quat.Euler(0f, 0f, FirstCardRotation.z + jitterZAngle);
            return yRot * xRot * zRot;
        }

        /// <summary>
        /// Gets the GUID of the card at the specified index.
        /// </summary>
        /// <param name="index">Index in landing pad (0-based)</param>
        /// <returns>Card GUID, or null if index out of bounds</returns>
        public string? getCardGuidByIndex(int index)
        {
            if (index < 0 || index >= cardGuids.Count)
                return null;

            return cardGuids[index];
        }

        /// <summary>
        /// Gets the GUID of the top card (last card in the list).
        /// </summary>
        public string? GetTopCardGuid()
        {
            if (NumberOfCards <= 0)
                return null;

            return cardGuids[NumberOfCards - 1];
        }

        /// <summary>
        /// Gets the GUID of the bottom card (first card in the list).
        /// </summary>
        public string? GetBottomCardGuid()
        {
            if (NumberOfCards <= 0)
                return null;

            return cardGuids[0];
        }

        /// <summary>
        /// Finds the index of a card by its GUID.
        /// </summary>
        /// <param name="cardGuid">Card GUID to find</param>
        /// <returns>Index (0-based), or -1 if not found</returns>
        public int FindCardByGuid(string cardGuid)
        {
            if (string.IsNullOrEmpty(cardGuid))
                return -1;

            return cardGuids.IndexOf(cardGuid);
        }

        public int GetCardIndexByGuid(string cardGuid)
        {
            return FindCardByGuid(cardGuid);
        }

        public int getCardCount()
        {
            return NumberOfCards;
        }

        #endregion

        #region Card Operations

        /// <summary>
        /// Adds a card to the landing pad.
        /// The card is placed at the next position in the layout.
        /// </summary>
        /// <param name="cardGuid">GUID of the card to add</param>
        /// <param name="visible">Whether the card should be visible (face up)</param>
        /// <param name="isMovable">Whether the card can be moved by the user</param>
        /// <param name="targetPosition">Calculated target position (read by caller for sync)</param>
        /// <param name="targetRotation">Calculated target rotation (read by caller for sync)</param>
        public void AddCard(string cardGuid, bool visible, bool isMovable,
            out Vec3 targetPosition, out Quat targetRotation)
        {
            // Check if already exists
            int existingIndex = cardGuids.IndexOf(cardGuid);
            // A duplicate GUID is never inserted. Its visible and isMovable arguments are ignored,
            // and the stored transform is returned unchanged.
            if (existingIndex >= 0)
            {
                // Card already exists, just return current position
                targetPosition = logicalPositions[existingIndex];
                targetRotation = logicalRotations[existingIndex];
                return;
            }

            // Add to lists
            int index = cardGuids.Count;

            // Generate per-card jitter ONCE, here, and store it. RecalculateLogicalPositions
            // reads (never regenerates) so other cards' jitter is stable across insertions.
            Vec3 jitter = JitterXYAmplitudeM > 0f
                ? new Vec3(
                    RandomRange!(-JitterXYAmplitudeM, JitterXYAmplitudeM),
                    RandomRange!(-JitterXYAmplitudeM, JitterXYAmplitudeM),
                    0f)
                : new Vec3(0f, 0f, 0f);
            float jitterZ = JitterZAngleDegrees > 0f
                ? RandomRange!(-JitterZAngleDegrees, JitterZAngleDegrees)
                : 0f;

            // This provisional position is replaced straight away by cleanUpTheCards. Only the
            // stored jitter carries over into the final layout.
            Vec3 localPosition = GetLocalPositionForCard(index) + jitter;
            Quat localRotation = GetCardRotation(visible, jitterZ);

            // All seven per-card lists are appended together so index i refers to the same card in
            // each. RemoveAtIndex and SyncListCounts depend on this alignment.
            cardGuids.Add(cardGuid);
            logicalPositions.Add(localPosition);
            logicalRotations.Add(localRotation);
            CardCanBeMoved.Add(isMovable);
            isVisible.Add(visible);
            jitterOffsets.Add(jitter);
            jitterZAngles.Add(jitterZ);

            // Re-apply the pad's layout to all cards
            cleanUpTheCards();

            // Read after cleanUpTheCards, so the caller gets the position from the pad's actual
            // layout, such as fan, heap or value pile.
            targetPosition = logicalPositions[index];
            targetRotation = logicalRotations[index];
        }

        /// <summary>
        /// Adds a card for animation. Returns the target position and a completion action.
        /// </summary>
        /// <param name="cardGuid">GUID of the card to add</param>
        /// <param name="visible">Whether the card should be visible (face up)</param>
        /// <param name="isMovable">Whether the card can be moved by the user</param>
        /// <param name="targetPosition">Calculated target position (read by caller)</param>
        /// <param name="targetRotation">Calculated target rotation (read by caller)</param>
        /// <param name="completionAction">Action to run when animation completes</param>
        public void AddCardForAnimation(string cardGuid, bool visible, bool isMovable,
            out Vec3 targetPosition, out Quat targetRotation, out Action completionAction)
        {
            AddCard(cardGuid, visible, isMovable, out targetPosition, out targetRotation);

            // Completion action - currently does nothing
            completionAction = () => { };
        }

        /// <summary>
        /// Removes a card from the landing pad.
        /// </summary>
        /// <param name="cardGuid">GUID of the card to remove</param>
        /// <returns>True if removed, False if not found</returns>
        public bool RemoveCard(string cardGuid)
        {
            int index = cardGuids.IndexOf(cardGuid);
            if (index < 0)
                return false;

            RemoveAtIndex(index);
            // This uses the plain stack or fan path, not cleanUpTheCards, so on heap, value-pile
            // or staircase pads the remaining cards are not re-laid in that style until
            // cleanUpTheCards runs again.
            RecalculateLogicalPositions();

            return true;
        }

        /// <summary>
        /// Moves a card to the top of the stack.
        /// </summary>
        /// <param name="cardGuid">GUID of the card to move</param>
        /// <param name="visible">Whether the card should be visible (face up)</param>
        /// <param name="isMovable">Whether the card can be moved by the user</param>
        /// <param name="targetPosition">Calculated target position (read by caller)</param>
        /// <param name="targetRotation">Calculated target rotation (read by caller)</param>
        public void MoveCardToTop(string cardGuid, bool visible, bool isMovable,
            out Vec3 targetPosition, out Quat targetRotation)
        {
            int index = cardGuids.IndexOf(cardGuid);
            if (index < 0)
            {
                // Card doesn't exist, add it instead
                AddCard(cardGuid, visible, isMovable, out targetPosition, out targetRotation);
                return;
            }

            // Preserve the card's existing jitter; only position/rotation change on a move to top.
            var preservedJitter = jitterOffsets[index];
            var preservedZ = jitterZAngles[index];

            // Remove from current position
            RemoveAtIndex(index);

            // Re-add at end (will be placed at top)
            int newIndex = cardGuids.Count;

            // The layout is not reapplied here. The card is placed at the next plain stack slot,
            // and MarkAllDirty only flags the others without moving them.
            Vec3 localPosition = GetLocalPositionForCard(newIndex) + preservedJitter;
            Quat localRotation = GetCardRotation(visible, preservedZ);

            cardGuids.Add(cardGuid);
            logicalPositions.Add(localPosition);
            logicalRotations.Add(localRotation);
            CardCanBeMoved.Add(isMovable);
            isVisible.Add(visible);
            jitterOffsets.Add(preservedJitter);
            jitterZAngles.Add(preservedZ);

            // Mark all dirty since position changed for all cards that follow
            MarkAllDirty();

            targetPosition = localPosition;
            targetRotation = localRotation;
        }

        /// <summary>
        /// Notifies the receiver that a card was removed externally.
        /// Syncs all lists and recalculates layout.
        /// </summary>
        public void CardWasRemoved()
        {
            // SyncListCounts trims the side lists from the end, so this only stays consistent when
            // the removed entry was last in cardGuids. Selection indices are not shifted here.
            SyncListCounts();
            RecalculateLogicalPositions();
        }

        /// <summary>
        /// Sets whether a specific card may be moved by the user.
        /// </summary>
        public void SetCardMoveState(int index, bool value)
        {
            if (index >= 0 && index < CardCanBeMoved.Count)
            {
                CardCanBeMoved[index] = value;
            }
        }

        /// <summary>
        /// Sets the visibility state of a card (face up/down).
        /// This marks the card as dirty for recalculation.
        /// </summary>
        /// <param name="index">Card index</param>
        /// <param name="isVisibleValue">Whether the card should be face up</param>
        public void setCardVisibleState(int index, bool isVisibleValue)
        {
            if (index < 0 || index >= isVisible.Count)
                return;

            isVisible[index] = isVisibleValue;

            // On a fan-layout hand we skip recalculation here, so the fan
            // rotation is not replaced by the single-card rotation.
            // The per-card visibility state is still stored above.
            if (dorrovan_Component?.landingPad?.behaviorType == LandingPadBehaviorType.Hand
                && (dorrovan_Component?.landingPad?.fanCards ?? false))
            {
                return;
            }

            // Recalculate rotation for this card
            float jitterZ = index < jitterZAngles.Count ? jitterZAngles[index] : 0f;
            this.logicalRotations[index] = GetCardRotation(isVisibleValue, jitterZ);
            MarkDirty(index);
        }

        /// <summary>
        /// Updates a card's state (visibility and movability).
        /// </summary>
        /// <param name="index">Card index</param>
        /// <param name="visible">Whether the card should be face up</param>
        /// <param name="isMovable">Whether the card can be moved by the user</param>
        public void updateCardData(int index, bool visible, bool isMovable)
        {
            if (index < 0 || index >= cardGuids.Count)
                return;

            // Movability is stored before visibility, because setCardVisibleState may return early
            // on a fanned hand.
            SetCardMoveState(index, isMovable);
            setCardVisibleState(index, visible);
        }

        public void SetMovableToVisible()
        {
            // Sync first so CardCanBeMoved is at least as long as isVisible before the loop
            // indexes into it.
            SyncListCounts();
            for (int i = 0; i < isVisible.Count; i++)
            {
                CardCanBeMoved[i] = isVisible[i];
            }
        }


        /// <summary>
        /// Makes the top card visible or invisible.
        /// </summary>
        public void makeTopCardVisible(bool visible = true)
        {
            if (NumberOfCards == 0)
                return;

            int topCardIndex = NumberOfCards - 1;

            // Skipping an unchanged state avoids marking the top card dirty for no reason.
            if (isVisible[topCardIndex] == visible)
                return; // Already in desired state

            setCardVisibleState(topCardIndex, visible);
        }

        #endregion

        #region Position Calculations

        /// <summary>
        /// Calculates the local position for a card at the given index.
        /// Uses the centralized LandingPadLayoutLogic.
        /// </summary>
        public Vec3 GetLocalPositionForCard(int cardIndex)
        {
            var lp = dorrovan_Component?.landingPad;

            // Pad attributes take precedence over the receiver's own fields; the fields are used
            // only when no landing pad is attached.
            Vec3 firstCardPosition = lp?.firstCardPosition ?? FirstCardPosition;
            Vec3 vectorBetweenCards = lp?.vectorBetweenCards ?? cardPositionOffset;

            return LandingPadLayoutLogic.CalculateCardLocalPosition(firstCardPosition, vectorBetweenCards, cardIndex);
        }

        /// <summary>
        /// Gets the position where the next card will be placed.
        /// </summary>
        public Vec3 getLocalPositionOfNextCard()
        {
            return GetLocalPositionForCard(NumberOfCards);
        }

        /// <summary>
        /// Resets all positioning parameters from the associated attached component.
        /// </summary>
        public void ResetPositions()
        {
            var lp = dorrovan_Component?.landingPad;
            if (lp == null) return;

            FirstCardPosition = lp.firstCardPosition;
            FirstCardRotation = lp.cardsEulerRotation;
            cardDefaultDimensions = lp.defaultCardDimensions;
            HorizontalAlignment = (sLayoutInfo.HorizontalAlignment)lp.horizontalAlignment;
            VerticalAlignment = (sLayoutInfo.VerticalAlignment)lp.verticalAlignment;

            // Only the stack or fan path runs here, so heap, value-pile and staircase layouts need
            // cleanUpTheCards afterwards.
            RecalculateLogicalPositions();
        }

        /// <summary>
        /// Recalculates positions and rotations based on the centralized landing pad attributes.
        /// Respects the behavior type (Hand, Heap, Pot, Bank, Wallet, staircase or stack).
        /// </summary>
        public void cleanUpTheCards()
        {
            var lp = dorrovan_Component?.landingPad;
            if (lp == null)
            {
                // Default to standard layout if no landing pad metadata
                RecalculateLogicalPositions();
                return;
            }

            var behavior = lp.behaviorType;
            int count = NumberOfCards;
            // An empty pad raises no transform notifications and leaves the dirty state untouched.
            if (count == 0) return;

            switch (behavior)
            {
                case LandingPadBehaviorType.Hand:
                    if (lp.fanCards)
                    {
                        ApplyFanLayout(lp, count);
                    }
                    else
                    {
                        ApplyStackLayout(lp, count);
                    }
                    break;

                case LandingPadBehaviorType.Heap:
                case LandingPadBehaviorType.Pot:
                    ApplyHeapLayout(lp, count);
                    break;

                case LandingPadBehaviorType.Bank:
                case LandingPadBehaviorType.Wallet:
                    // Sorted value piles: one stack per distinct denomination,
                    // columns ordered from highest to lowest value.
                    if (ValueLookupFn != null)
                        ApplyValuePileLayout(lp, count);
                    else
                        ApplyStackLayout(lp, count); // non-sorted: single column stack
                    break;

                default:
                    if (lp.staircaseLayout)
                    {
                        ApplyStaircaseLayout(lp, count);
                    }
                    else
                    {
                        ApplyStackLayout(lp, count);
                    }
                    break;
            }

            // Hand pads at any site other than index 1 are turned 180 degrees
            // about Y. Positions are left unchanged.
            if (behavior == LandingPadBehaviorType.Hand && (lp.siteIndex) != 1)
            {
                Quat halfTurn = Quat.Euler(0f, 180f, 0f);
                for (int i = 0; i < NumberOfCards; i++)
                {
                    // This guard only matters if rotations are shorter than cardGuids; every
                    // layout above has already filled the first count entries.
                    EnsureListSize(logicalRotations, i + 1, Quat.Identity);
                    logicalRotations[i] = logicalRotations[i] * halfTurn;
                }
            }

            // On a free placement pad, a card with saved placement attributes
            // takes them exactly; a card without sits at the pad origin.
            if (OtherAttributesLookupFn != null
                && lp.behaviorType == LandingPadBehaviorType.FreePlacement)
            {
                for (int i = 0; i < NumberOfCards; i++)
                {
                    FreeformPlacement p = FreeformPlacement.TryRead(
                        OtherAttributesLookupFn(cardGuids[i]));

                    EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                    EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                    if (p.HasValue)
                    {
                        const float BaseZ = -0.001f;
                        const float ZStep = 0.0003f;
                        // Each later card sits 0.0003 deeper than the one before, starting at
                        // -0.001. Card 2, for example, goes to z = -0.0016 so its order in the
                        // stack stays stable.
                        logicalPositions[i] = new Vec3(p.X, p.Y, BaseZ - (i * ZStep));
                        Quat baseRot = GetCardRotation(isVisible[i]);
                        // The saved rotation is applied about Z in pad space, on the left, after
                        // the face rotation; no jitter is used.
                        logicalRotations[i] = Quat.Euler(0f, 0f, p.RotDeg) * baseRot;
                    }
                    else
                    {
                        logicalPositions[i] = new Vec3(0f, 0f, -0.001f - (i * 0.0003f));
                        logicalRotations[i] = GetCardRotation(isVisible[i]);
                    }
                }
            }

            // Everything is flagged before the callbacks, so a subscriber that reads HasDirtyCards
            // sees true.
            MarkAllDirty();

            // Notify Action for all positions/rotations as they shifted
            if (OnCardTransformUpdated != null)
            {
                for (int i = 0; i < NumberOfCards; i++)
                {
                    // Fires once for each card, in index order, with local-space values; use
                    // LocalToWorld to convert them.
                    OnCardTransformUpdated(cardGuids[i], logicalPositions[i], logicalRotations[i]);
                }
            }
        }

        /// <summary>
        /// Sets the current feedback state.
        /// </summary>
        public void setFeedback(feedbackType feedback)
        {
            _currentFeedback = feedback;
        }

        /// <summary>
        /// Gets the current feedback state.
        /// </summary>
        public feedbackType getFeedback()
        {
            return _currentFeedback;
        }

        private feedbackType _currentFeedback = feedbackType.none;

        #endregion

        #region Input and Selection

        /// <summary>
        /// Notifies gamelogic that a card was double-clicked.
        /// Delegates to the sDORROVAN_Component handler.
        /// </summary>
        public async Task Card_OnDoubleClick(string cardGuid)
        {
            if (dorrovan_Component != null)
            {
                await dorrovan_Component.Card_OnMouseDoubleClick(cardGuid, this);
            }
        }

        /// <summary>
        /// Notifies gamelogic that a card was clicked/pressed.
        /// Delegates to the sDORROVAN_Component handler.
        /// </summary>
        public void Card_OnMouseDown(string cardGuid)
        {
            if (dorrovan_Component != null)
            {
                dorrovan_Component.Card_OnMouseDown(cardGuid, this);
            }
        }

        /// <summary>
        /// Notifies gamelogic that a card was dragged.
        /// Delegates to the sDORROVAN_Component handler.
        /// </summary>
        public void Card_OnMouseDrag(string cardGuid)
        {
            if (dorrovan_Component != null)
            {
                dorrovan_Component.Card_OnMouseDrag(cardGuid, this);
            }
        }

        /// <summary>
        /// Notifies gamelogic that the drag ended on a card.
        /// Delegates to the sDORROVAN_Component handler.
        /// </summary>
        public void Card_OnMouseUp(string cardGuid)
        {
            if (dorrovan_Component != null)
            {
                dorrovan_Component.Card_OnMouseUp(cardGuid, this);
            }
        }

        /// <summary>
        /// Generic click relay hook. Delegates to
        /// sDORROVAN_Component.SendClickEvent. A no-op if dorrovan_Component
        /// is null, matching the other Card_OnMouse* helpers.
        /// </summary>
        public void Card_SendClickEvent(string cardGuid)
        {
            if (dorrovan_Component != null)
            {
                dorrovan_Component.SendClickEvent(cardGuid, this);
            }
        }

        /// <summary>
        /// True if this pad allows multiple selection (pick mode 2).
        /// </summary>
        public bool IsMultiplePickMode
        {
            get
            {
                // Only pick mode 2 counts as multiple selection; any other value or a missing pad
                // gives false.
                return dorrovan_Component?.landingPad?.pickMode == 2;
            }
        }

        /// <summary>
        /// Toggles the selection state of a card at the given index.
        /// </summary>
        /// <returns>True if the card is now selected, False if deselected.</returns>
        public bool ToggleCardSelection(int cardIndex)
        {
            if (cardIndex < 0 || cardIndex >= NumberOfCards)
                return false;

            if (SelectedIndices.Contains(cardIndex))
            {
                SelectedIndices.Remove(cardIndex);
                return false;
            }
            else
            {
                SelectedIndices.Add(cardIndex);
                return true;
            }
        }

        /// <summary>
        /// Clears all current card selections.
        /// </summary>
        public void ClearSelection()
        {
            SelectedIndices.Clear();
        }

        /// <summary>
        /// Sets the selection state for a card explicitly.
        /// </summary>
        /// <returns>True if the state changed, otherwise false.</returns>
        public bool SetCardSelection(int cardIndex, bool selected)
        {
            if (cardIndex < 0 || cardIndex >= NumberOfCards)
                return false;

            if (!selected)
            {
                return SelectedIndices.Remove(cardIndex);
            }

            return SelectedIndices.Add(cardIndex);
        }

        /// <summary>
        /// Returns the indices of cards being dragged depending on the pick mode.
        /// </summary>
        public List<int> SelectCardsForDrag(int cardIndex)
        {
            var selected = new List<int>();
            if (cardIndex < 0 || cardIndex >= NumberOfCards)
                return selected;

            if (IsMultiplePickMode)
            {
                // Dragging a card that is not in the selection moves only that card and leaves the
                // selection as it is.
                if (!SelectedIndices.Contains(cardIndex))
                {
                    return new List<int> { cardIndex };
                }

                var multiSelected = new List<int>(SelectedIndices);
                // The dragged card is always in the selection at this point, so the Contains check
                // never adds anything.
                if (!multiSelected.Contains(cardIndex)) multiSelected.Add(cardIndex);
                multiSelected.Sort();
                return multiSelected;
            }

            if (this.dorrovan_Component?.landingPad?.singleCardMoves == true)
            {
                selected.Add(cardIndex);
            }
            else
            {
                // Without singleCardMoves, a drag takes the picked card and every card above it up
                // to the top.
                for (int i = cardIndex; i < NumberOfCards; i++)
                {
                    selected.Add(i);
                }
            }

            return selected;
        }

        /// <summary>
        /// Whether a specific card is allowed to be moved by the user.
        /// </summary>
        public bool CanCardBeMoved(int cardIndex)
        {
            if (cardIndex < 0 || cardIndex >= CardCanBeMoved.Count)
                return false;

            return CardCanBeMoved[cardIndex];
        }

        /// <summary>
        /// Whether a specific card is allowed to be moved by the user.
        /// </summary>
        public bool CanCardBeMoved(string cardGuid)
        {
            int index = FindCardByGuid(cardGuid);
            return CanCardBeMoved(index);
        }

        #endregion

        #region Coordinate Helpers


        /// <summary>
        /// Converts a local position to world space using receiver's world transform.
        /// </summary>
        /// <param name="localPos">Local position</param>
        /// <param name="receiverWorldPos">Receiver's world position</param>
        /// <param name="receiverWorldRot">Receiver's world rotation</param>
        /// <returns>World position</returns>
        public static Vec3 LocalToWorld(Vec3 localPos, Vec3 receiverWorldPos, Quat receiverWorldRot)
        {
            // Rotate local position by receiver rotation, then add receiver position
            var rotatedLocal = receiverWorldRot * localPos;
            return receiverWorldPos + rotatedLocal;
        }

        /// <summary>
        /// Converts a local rotation to world rotation using receiver's world rotation.
        /// </summary>
        /// <param name="localRot">Local rotation</param>
        /// <param name="receiverWorldRot">Receiver's world rotation</param>
        /// <returns>World rotation</returns>
        public static Quat LocalToWorldRotation(Quat localRot, Quat receiverWorldRot)
        {
            return receiverWorldRot * localRot;
        }

        #endregion

        #region Dirty Tracking

        /// <summary>
        /// Marks a card index as dirty (needs recalculation).
        /// </summary>
        public void MarkDirty(int index)
        {
            // While everything is already dirty, single indices are not tracked, because
            // MarkAllDirty supersedes them.
            if (!_allDirty)
            {
                _dirtyIndices.Add(index);
            }
        }

        /// <summary>
        /// Marks all cards as dirty (needs refresh).
        /// </summary>
        public void MarkAllDirty()
        {
            _allDirty = true;
            _dirtyIndices.Clear();
        }

        /// <summary>
        /// Clears the dirty state. Call after syncing cards.
        /// </summary>
        public void ClearDirty()
        {
            _allDirty = false;
            _dirtyIndices.Clear();
        }

        #endregion

        #region Layout Recalculation

        /// <summary>
        /// Recalculates logical positions and rotations for all current cards
        /// using the landing pad's geometry.
        /// </summary>
        public void RecalculateLogicalPositions()
        {
            int count = NumberOfCards;
            if (count == 0) return;

            var lp = dorrovan_Component?.landingPad;

            // Only fanned hands get the fan here. Every other behavior uses the plain stack
            // positions without alignment centering.
            if (lp != null && lp.behaviorType == LandingPadBehaviorType.Hand && lp.fanCards)
            {
                ApplyFanLayout(lp, count);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // Missing jitter is generated lazily so lists padded to a shorter length never
                    // go out of range.
                    EnsureJitterForIndex(i);

                    Vec3 localPosition = GetLocalPositionForCard(i);
                    Vec3 posJitter = jitterOffsets[i];
                    float zJitter = jitterZAngles[i];

                    Vec3 finalLocalPosition = localPosition + posJitter;
                    Quat localRotation = GetCardRotation(isVisible[i], zJitter);

                    // Store in logical state
                    EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                    EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                    logicalPositions[i] = finalLocalPosition;
                    logicalRotations[i] = localRotation;
                }
            }

            MarkAllDirty();
        }

        /// <summary>
        /// Validates that the receiver's lists are consistent.
        /// </summary>
        public bool ValidateStructure()
        {
            int count = cardGuids.Count;
            // Jitter lists are not checked here; EnsureJitterForIndex and SyncListCounts keep them
            // aligned.
            return logicalPositions.Count == count &&
                   logicalRotations.Count == count &&
                   CardCanBeMoved.Count == count &&
                   isVisible.Count == count;
        }

        /// <summary>
        /// Syncs list counts to match card_guids count.
        /// </summary>
        public void SyncListCounts()
        {
            int targetCount = cardGuids.Count;

            // Padding uses neutral defaults: face-down, not movable, zero jitter. Trimming always
            // removes from the end.
            TrimOrPadList(logicalPositions, targetCount, Vec3.Zero);
            TrimOrPadList(logicalRotations, targetCount, Quat.Identity);
            TrimOrPadList(CardCanBeMoved, targetCount, false);
            TrimOrPadList(isVisible, targetCount, false);
            TrimOrPadList(jitterOffsets, targetCount, Vec3.Zero);
            TrimOrPadList(jitterZAngles, targetCount, 0f);
        }

        /// <summary>
        /// Cleans up/normalizes the receiver state.
        /// </summary>
        public void CleanUp()
        {
            SyncListCounts();
            RecalculateLogicalPositions();
        }

        /// <summary>
        /// Clears all cards. Resets the state.
        /// </summary>
        public void Clear()
        {
            cardGuids.Clear();
            logicalPositions.Clear();
            logicalRotations.Clear();
            CardCanBeMoved.Clear();
            isVisible.Clear();
            jitterOffsets.Clear();
            jitterZAngles.Clear();
            SelectedIndices.Clear();
            ClearDirty();
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Applies a fan layout arranging cards in an arc around a pivot point.
        /// </summary>
        private void ApplyFanLayout(sCard_LandingPad_Attributes lp, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var placement = LandingPadLayoutLogic.CalculateCardPlacement(
                    (int)lp.behaviorType,
                    lp.fanCards,
                    lp.firstCardPosition,
                    lp.vectorBetweenCards,
                    lp.defaultCardDimensions,
                    lp.fanPivotOffset,
                    lp.fanAnglePerCard,
                    lp.fanCenterAngle,
                    i,
                    count,
                    lp.fanSpreadOffset,
                    lp.cardScalePercent,
                    lp.padDimensions.x);

                // The fan uses no jitter; the arc angle from the layout logic replaces the
                // per-card Z jitter.
                Quat faceRot = GetCardRotation(isVisible[i]);
                Quat addedZRot = Quat.Euler(0f, 0f, placement.AdditionalZRotationDegrees);

                EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                logicalPositions[i] = placement.CardLocalPosition;
                // The fan angle multiplies on the left, so it turns about the pad's Z axis after
                // the face rotation.
                logicalRotations[i] = addedZRot * faceRot;
            }
            MarkAllDirty();
        }

        /// <summary>
        /// Lays the pad out as a single stack starting at the aligned stack
        /// start and stepping along vectorBetweenCards. Used as the fallback for
        /// any behavior with none of the fan, value-pile, heap or staircase layouts set.
        /// </summary>
        private void ApplyStackLayout(sCard_LandingPad_Attributes lp, int count)
        {
            // Alignment is applied to where the stack starts so the whole stack of count cards
            // lines up as one unit; adding a card can therefore move earlier cards.
            Vec3 centeredFirstPosition = LandingPadLayoutLogic.CenteredStackStart(
                lp.firstCardPosition,
                lp.vectorBetweenCards,
                count,
                lp.horizontalAlignment,
                lp.verticalAlignment);

            for (int i = 0; i < count; i++)
            {
                EnsureJitterForIndex(i);

                Vec3 localPosition = LandingPadLayoutLogic.CalculateCardLocalPosition(
                    centeredFirstPosition,
                    lp.vectorBetweenCards,
                    i);

                Vec3 posJitter = jitterOffsets[i];
                float zJitter = jitterZAngles[i];

                Vec3 finalLocalPosition = localPosition + posJitter;
                Quat localRotation = GetCardRotation(isVisible[i], zJitter);

                EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                logicalPositions[i] = finalLocalPosition;
                logicalRotations[i] = localRotation;
            }

            MarkAllDirty();
        }

        /// <summary>
        /// Lays the pad out as sorted value piles (a bank): one column per
        /// distinct denomination, columns ordered from highest to lowest value
        /// at 0.025 m pitch, centered on firstCardPosition.x, each column stacked
        /// depth-first at firstCardPosition.z - k*0.0003 in insertion order
        /// within that value.
        /// </summary>
        private void ApplyValuePileLayout(sCard_LandingPad_Attributes lp, int count)
        {
            // 1) Sample every card's value once.
            var values = new long[count];
            for (int i = 0; i < count; i++)
            {
                long v = ValueLookupFn != null ? ValueLookupFn(cardGuids[i]) : 0L;
                values[i] = v;
                RecordKnownDenomination(v);
            }

            // K is at least 1 so seenPerValue has a slot even when no positive value is known yet.
            // Columns are centered on firstCardPosition.x at 0.025 m pitch: with three
            // denominations and x = 0, firstX = 0 - 0.5 * 2 * 0.025 = -0.025, giving columns at
            // -0.025, 0 and 0.025.
            int K = Math.Max(_knownDenominations.Count, 1);
            float firstX = lp.firstCardPosition.x - 0.5f * (K - 1) * 0.025f;

            var seenPerValue = new int[K];

            // 2) Each card goes into its denomination's column (unknown values
            // go into the first column), stacked by depth. All columns share
            // the first card's Y; no positional jitter is applied.
            for (int i = 0; i < count; i++)
            {
                // Only the Z jitter is read here; the stored XY jitter is kept but not added to
                // the position.
                EnsureJitterForIndex(i);

                long v = values[i];
                // A value of zero or below is never recorded, so IndexOf returns -1 and the card
                // falls into column 0 with the highest denomination.
                int k = _knownDenominations.IndexOf(v);
                if (k < 0) k = 0;

                // Depth counts cards already placed in this column, in list order, so the first
                // card of each value sits at firstCardPosition.z and each later one 0.0003 further
                // along -z.
                int depth = seenPerValue[k]++;

                float x = firstX + k * 0.025f;
                float y = lp.firstCardPosition.y;
                float z = lp.firstCardPosition.z - depth * 0.0003f;

                EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                logicalPositions[i] = new Vec3(x, y, z);
                logicalRotations[i] = GetCardRotation(isVisible[i], jitterZAngles[i]);
            }

            MarkAllDirty();
        }

        /// <summary>
        /// Records a positive denomination, keeping the list sorted from
        /// highest to lowest with no duplicates.
        /// </summary>
        private void RecordKnownDenomination(long v)
        {
            // Zero and negative values are never stored, and the list is never pruned, so
            // denominations that have left the pad still reserve a column.
            if (v <= 0) return;
            if (_knownDenominations.Contains(v)) return;

            int insertAt = 0;
            // Linear scan for the first smaller entry keeps the list in descending order; for
            // [100, 20, 5] and v = 10 it inserts at 2.
            while (insertAt < _knownDenominations.Count && _knownDenominations[insertAt] > v)
            {
                insertAt++;
            }

            _knownDenominations.Insert(insertAt, v);
        }

        /// <summary>
        /// Applies a staircase layout with cards descending diagonally.
        /// </summary>
        private void ApplyStaircaseLayout(sCard_LandingPad_Attributes lp, int count)
        {
            float defaultW = lp.defaultCardDimensions.x;
            float defaultH = lp.defaultCardDimensions.y;
            float scaleFactor = lp.cardScalePercent > 0f ? (lp.cardScalePercent / 100f) : 1.0f;

            // Per-card stagger derived from the scaled card size.
            float staircaseOffsetY = defaultH * 0.3f * scaleFactor;
            float staircaseOffsetX = defaultW * scaleFactor;

            // Per-card depth step; a default is used when the pad gives none.
            float stackZ = lp.vectorBetweenCards.z != 0f ? lp.vectorBetweenCards.z : -0.0003f;

            // Not actually centered: the staircase starts at the raw firstCardPosition and ignores
            // alignment.
            Vec3 centeredFirst = lp.firstCardPosition;

            for (int i = 0; i < count; i++)
            {
                EnsureJitterForIndex(i);

                // Even-indexed cards stay in the base column and odd ones shift one scaled card
                // width right, giving a two-column zigzag. Each card also drops 30% of the scaled
                // height.
                int xRelative = i % 2;
                Vec3 localPosition = new Vec3(
                    centeredFirst.x + (xRelative * staircaseOffsetX),
                    centeredFirst.y - (i * staircaseOffsetY),
                    centeredFirst.z + (i * stackZ)
                );

                // Jitter is generated for the card but not applied, so staircase cards lie
                // unrotated.
                Quat localRotation = GetCardRotation(isVisible[i], 0f);

                EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                logicalPositions[i] = localPosition;
                logicalRotations[i] = localRotation;
            }
            MarkAllDirty();
        }

        /// <summary>
        /// Applies a scatter layout for heaps and pot behaviors.
        /// </summary>
        private void ApplyHeapLayout(sCard_LandingPad_Attributes lp, int count)
        {
            // Seeded from the component's GUID so the heap scatter is the same on every
            // recalculation and on every client with that GUID.
            uint seed = LandingPadLayoutLogic.StableHash32(dorrovan_Component?.meta?._Guid ?? "default");

            for (int i = 0; i < count; i++)
            {
                var placement = LandingPadLayoutLogic.CalculateHeapCardPlacement(
                    lp.firstCardPosition,
                    lp.heapMaxOffset,
                    lp.heapMaxRotationDegrees,
                    i,
                    seed);

                Quat faceRot = GetCardRotation(isVisible[i]);
                Quat rot = Quat.Euler(0f, 0f, placement.AdditionalZRotationDegrees);

                EnsureListSize(logicalPositions, i + 1, Vec3.Zero);
                EnsureListSize(logicalRotations, i + 1, Quat.Identity);

                Vec3 pos = placement.CardLocalPosition;
                // Depth is stepped by index so later cards draw above earlier ones whatever the
                // scatter offset.
                pos.z -= i * 0.0003f;

                logicalPositions[i] = pos;
                logicalRotations[i] = rot * faceRot;
            }
            MarkAllDirty();
        }

        private void RemoveAtIndex(int index)
        {
            cardGuids.RemoveAt(index);
            logicalPositions.RemoveAt(index);
            logicalRotations.RemoveAt(index);
            CardCanBeMoved.RemoveAt(index);
            isVisible.RemoveAt(index);

            // The jitter lists may be shorter than cardGuids, so they are only trimmed when the
            // index exists.
            if (index < jitterOffsets.Count) jitterOffsets.RemoveAt(index);
            if (index < jitterZAngles.Count) jitterZAngles.RemoveAt(index);

            // Re-sync selected indices: drop the removed index and shift > index down by 1.
            if (SelectedIndices.Count > 0)
            {
                var newSelected = new List<int>();
                foreach (var idx in SelectedIndices)
                {
                    if (idx != index)
                    {
                        // Selection follows the card: indices above the removed one shift down by
                        // 1, so for selected {1, 3, 4} removing 3 gives {1, 3}.
                        newSelected.Add(idx > index ? idx - 1 : idx);
                    }
                }
                SelectedIndices.Clear();
                foreach (var idx in newSelected)
                {
                    SelectedIndices.Add(idx);
                }
            }
        }

        private void EnsureJitterForIndex(int index)
        {
            // Only appends; existing jitter entries are never regenerated, so earlier cards keep
            // the offsets they were given.
            while (jitterOffsets.Count <= index)
            {
                jitterOffsets.Add(JitterXYAmplitudeM > 0f
                    ? new Vec3(
                        RandomRange!(-JitterXYAmplitudeM, JitterXYAmplitudeM),
                        RandomRange!(-JitterXYAmplitudeM, JitterXYAmplitudeM),
                        0f)
                    : new Vec3(0f, 0f, 0f));
            }
            while (jitterZAngles.Count <= index)
            {
                jitterZAngles.Add(JitterZAngleDegrees > 0f
                    ? RandomRange!(-JitterZAngleDegrees, JitterZAngleDegrees)
                    : 0f);
            }
        }

        /// <summary>
        /// Truncates from the end or pads with one shared default value; for a reference type every
        /// padded slot would be the same instance.
        /// </summary>
        private static void TrimOrPadList<T>(List<T> list, int targetCount, T defaultValue)
        {
            while (list.Count > targetCount)
            {
                list.RemoveAt(list.Count - 1);
            }
            while (list.Count < targetCount)
            {
                list.Add(defaultValue);
            }
        }

        private static void EnsureListSize<T>(List<T> list, int minCount, T defaultValue)
        {
            while (list.Count < minCount)
            {
                list.Add(defaultValue);
            }
        }

        #endregion
    }
}

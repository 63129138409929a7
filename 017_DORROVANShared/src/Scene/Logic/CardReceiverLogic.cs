/*
 * Keeps one receiver's cards as parallel lists indexed by stack position, with index 0 the bottom
 * card and the last index the top, and finds cards by GUID. AddCard, MoveCardToEnd and RemoveCard
 * keep every list in step. Each card's local transform comes from the first-card position and
 * rotation, the spacing vector and a small random jitter that is drawn once and then stored.
 * RecalculateAllPositions lays out every card again, using fan placement in FanSpread mode when
 * FanCards is on. Each change records changed indices, or flags all as changed, for a consumer to
 * read and then reset with ClearDirty.
 */
namespace DORROVAN.Shared.Scene.Logic;

/// <summary>
/// Pure, dependency-free tracker for a card receiver's cards ("landing pad") — local logical
/// positions/rotations, jitter, movability — with no engine calls, so it is testable headless.
/// A renderer mirrors it by sending this instance's local logical transforms to its own rendering.
/// </summary>
public class CardReceiverLogic
{
    /// <summary>
    /// When set, every card counts as changed and single indices are not collected; MarkAllDirty
    /// sets it and ClearDirty resets it.
    /// </summary>
    private bool _allDirty;
    public bool HasDirtyCards => _allDirty || _dirtyIndices.Count > 0;
    public IReadOnlyCollection<int> DirtyIndices => _dirtyIndices;
    public bool AllDirty => _allDirty;

    /// <summary>Layout mode (a tableau layout value).</summary>
    public int BehaviorType { get; set; }
    public bool FanCards { get; set; }
    public float FanAnglePerCard { get; set; }
    public float FanCenterAngle { get; set; }
    public float FanSpreadOffset { get; set; }
    public bool SingleCardMoves { get; set; }
    public int PickMode { get; set; }

    /// <summary>
    /// PickMode is stored as an int, so it is compared against the enum's integer value.
    /// </summary>
    public bool IsMultiplePickMode => PickMode == (int)CardReceiverPickMode.Multiple;

    /// <summary>Toggles <paramref name="cardIndex"/>'s membership in the committed selection. Returns true if the card is selected after the call.</summary>
    public bool ToggleCardSelection(int cardIndex)
    {
        // An out-of-range index leaves the selection unchanged and reports not selected.
        if (cardIndex < 0 || cardIndex >= CardCount)
        {
            return false;
        }

        // The selection is a set, so the card is either removed (false) or added (true); selection
        // changes mark nothing dirty.
        if (SelectedIndices.Contains(cardIndex))
        {
            SelectedIndices.Remove(cardIndex);
            return false;
        }

        SelectedIndices.Add(cardIndex);
        return true;
    }

    public void ClearSelection() => SelectedIndices.Clear();

    /// <summary>
    /// Parallel per-card lists: entry i of each describes the same card, and CardGuids.Count is the
    /// card count that ValidateStructure and SyncListCounts measure the others against.
    /// </summary>
    public readonly List<string> CardGuids = new();
    public readonly List<Vec3> LocalPositions = new();
    public readonly List<Quat> LocalRotations = new();
    public readonly List<bool> CanBeMoved = new();
    public readonly List<bool> IsVisible = new();
    public readonly List<Vec3> JitterOffsets = new();
    public readonly List<float> JitterZAngles = new();

    /// <summary>
    /// Indices changed since the last ClearDirty, collected only while _allDirty is false.
    /// </summary>
    private readonly HashSet<int> _dirtyIndices = new();

    /// <summary>
    /// Called as (min, max) for every jitter draw; it can be replaced with a deterministic function
    /// so that jitter is reproducible.
    /// </summary>
    public Func<float, float, float> RandomRange { get; set; } = DefaultRandomRange;

    private static readonly Random _defaultRandom = new();

    private static float DefaultRandomRange(float min, float max)
        => (float)(_defaultRandom.NextDouble() * (max - min) + min);

    /// <summary>
    /// Euler angles in degrees: y is the face-up yaw (a face-down card adds 180), x is a tilt, and
    /// z is a base roll that jitter adds to.
    /// </summary>
    public Vec3 FirstCardRotation { get; set; } = new Vec3(5f, 180f, 0f);
    public Vec3 FirstCardPosition { get; set; } = Vec3.Zero;
    public Vec3 VectorBetweenCards { get; set; } = Vec3.Zero;
    /// <summary>
    /// Read only by the fan placement in RecalculateAllPositions.
    /// </summary>
    public Vec3 CardDimensions { get; set; } = new Vec3(0.064f, 0.088f, 0.00035f);
    public Vec2 FanPivotOffset { get; set; } = Vec2.Zero;
    public HashSet<int> SelectedIndices { get; } = new();

    public int CardCount => CardGuids.Count;

    /// <summary>
    /// The product flip * align * tilt applies the z roll first, then the x tilt, then the yaw.
    /// With the default (5, 180, 0), a face-up card gets a yaw of 180 and a face-down card 360, so
    /// the two face opposite ways.
    /// </summary>
    public Quat GetCardRotation(bool visible, float jitterZAngle = 0f)
    {
        Quat flip = Quat.Euler(0f, visible ? FirstCardRotation.y : FirstCardRotation.y + 180f, 0f);
        Quat align = Quat.Euler(FirstCardRotation.x, 0f, 0f);
        Quat tilt = Quat.Euler(0f, 0f, FirstCardRotation.z + jitterZAngle);
        return flip * align * tilt;
    }

    public Vec3 CalculateBaseLocalPosition(int cardIndex)
        => LandingPadLayoutLogic.CalculateCardLocalPosition(FirstCardPosition, VectorBetweenCards, cardIndex);

    /// <summary>
    /// Fills in jitter for this index, and for any lower index that lacks it, before reading, so
    /// the lookup cannot run past the jitter lists.
    /// </summary>
    public Vec3 CalculateLogicalPosition(int cardIndex)
    {
        EnsureJitterForIndex(cardIndex);
        return CalculateBaseLocalPosition(cardIndex) + JitterOffsets[cardIndex];
    }

    public void AddCard(string cardGuid, bool visible, bool isMovable,
        out Vec3 localPosition, out Quat localRotation)
    {
        // A GUID already present changes nothing and returns its stored transform, so no card is
        // ever listed twice.
        int existing = CardGuids.IndexOf(cardGuid);
        if (existing >= 0)
        {
            localPosition = LocalPositions[existing];
            localRotation = LocalRotations[existing];
            return;
        }

        // A new card always goes on top, so its index is the count before the lists grow.
        int cardIndex = CardGuids.Count;
        // Offsets of up to ±0.001 in x and y and up to ±1 degree of roll, stored so that later
        // layouts reuse them instead of drawing again.
        Vec3 jitterOffset = new Vec3(RandomRange(-0.001f, 0.001f), RandomRange(-0.001f, 0.001f), 0f);
        float jitterZAngle = RandomRange(-1f, 1f);

        Vec3 basePosition = CalculateBaseLocalPosition(cardIndex);
        Vec3 logicalPosition = basePosition + jitterOffset;
        Quat logicalRotation = GetCardRotation(visible, jitterZAngle);

        CardGuids.Add(cardGuid);
        LocalPositions.Add(logicalPosition);
        LocalRotations.Add(logicalRotation);
        CanBeMoved.Add(isMovable);
        IsVisible.Add(visible);
        JitterOffsets.Add(jitterOffset);
        JitterZAngles.Add(jitterZAngle);

        // Only the new slot changed, so only that index is marked.
        MarkDirty(cardIndex);

        localPosition = logicalPosition;
        localRotation = logicalRotation;
    }

    /// <summary>
    /// Moves an existing card to the top but keeps its stored jitter, so it gets no new random
    /// offset; an unknown GUID is simply added.
    /// </summary>
    public void MoveCardToEnd(string cardGuid, bool visible, bool isMovable,
        out Vec3 localPosition, out Quat localRotation)
    {
        int existingIndex = CardGuids.IndexOf(cardGuid);
        if (existingIndex < 0)
        {
            AddCard(cardGuid, visible, isMovable, out localPosition, out localRotation);
            return;
        }

        Vec3 existingJitter = JitterOffsets[existingIndex];
        float existingZAngle = JitterZAngles[existingIndex];

        // Removing first shifts the later cards down. For example, the card at index 1 of 4 is
        // removed, leaving a count of 3, and is re-added at index 3.
        RemoveAtIndex(existingIndex);

        int newIndex = CardGuids.Count;
        Vec3 basePosition = CalculateBaseLocalPosition(newIndex);
        Vec3 logicalPosition = basePosition + existingJitter;
        Quat logicalRotation = GetCardRotation(visible, existingZAngle);

        CardGuids.Add(cardGuid);
        LocalPositions.Add(logicalPosition);
        LocalRotations.Add(logicalRotation);
        CanBeMoved.Add(isMovable);
        IsVisible.Add(visible);
        JitterOffsets.Add(existingJitter);
        JitterZAngles.Add(existingZAngle);

        // Every index after the old slot now names a different card, so the whole set is flagged
        // instead of single indices.
        MarkAllDirty();

        localPosition = logicalPosition;
        localRotation = logicalRotation;
    }

    public bool RemoveCard(string cardGuid)
    {
        // An unknown GUID returns false and changes nothing.
        int index = CardGuids.IndexOf(cardGuid);
        if (index < 0)
        {
            return false;
        }

        RemoveAtIndex(index);
        // Lays out all the remaining cards again so that the slot left by the removed card is
        // closed up.
        RecalculateAllPositions();
        return true;
    }

    /// <summary>
    /// Removes the slot from every parallel list; the jitter lists are guarded because
    /// EnsureJitterForIndex fills them on demand and they can be shorter. Callers mark dirty state,
    /// not this method.
    /// </summary>
    private void RemoveAtIndex(int index)
    {
        CardGuids.RemoveAt(index);
        LocalPositions.RemoveAt(index);
        LocalRotations.RemoveAt(index);
        CanBeMoved.RemoveAt(index);
        IsVisible.RemoveAt(index);
        if (index < JitterOffsets.Count) JitterOffsets.RemoveAt(index);
        if (index < JitterZAngles.Count) JitterZAngles.RemoveAt(index);
        // Selected indices above the removed slot shift down by one; the removed slot leaves the selection.
        if (SelectedIndices.Count > 0)
        {
            // Rebuilds the set instead of changing it in place. Example: with {1, 3, 5} selected,
            // removing index 3 leaves {1, 4}.
            var kept = new List<int>();
            foreach (int s in SelectedIndices)
            {
                if (s < index) kept.Add(s);
                else if (s > index) kept.Add(s - 1);
            }
            SelectedIndices.Clear();
            foreach (int s in kept) SelectedIndices.Add(s);
        }
    }

    // =========================================================
    // Movability / Visibility Updates
    // =========================================================

    public void SetCardMoveState(int index, bool value)
    {
        // An out-of-range index is ignored; nothing is marked dirty because movability does not
        // change the transform.
        if (index >= 0 && index < CanBeMoved.Count)
        {
            CanBeMoved[index] = value;
        }
    }

    public void SetCardVisibleState(int index, bool visible)
    {
        // An out-of-range index is ignored.
        if (index < 0 || index >= IsVisible.Count)
        {
            return;
        }

        IsVisible[index] = visible;

        // In FanSpread mode, skip the flip — the fan placement owns rotation
        if (BehaviorType != (int)SceneTableauLayout.FanSpread || !FanCards)
        {
            // A card with no stored jitter uses a roll of 0 here rather than drawing a new value.
            float jitterZ = index < JitterZAngles.Count ? JitterZAngles[index] : 0f;
            LocalRotations[index] = GetCardRotation(visible, jitterZ);
            MarkDirty(index);
        }
    }

    public void SetMovableToVisible()
    {
        // Pads or trims the lists to the card count first, so both lists cover every card; a
        // movable card is then exactly a face-up one.
        SyncListCounts();
        for (int i = 0; i < IsVisible.Count; i++)
        {
            CanBeMoved[i] = IsVisible[i];
        }
    }

    // =========================================================
    // Layout Behavior Methods
    // =========================================================

    public void MakeTopCardVisible(bool visible = true)
    {
        // An empty receiver has no top card.
        if (CardCount == 0) return;
        int top = CardCount - 1;

        // Returns early when the top card already has the requested face, so nothing is marked
        // dirty.
        if (IsVisible[top] == visible) return;

        SetCardVisibleState(top, visible);
    }

    // =========================================================
    // Position Recalculation (all cards)
    // =========================================================

    public void RecalculateAllPositions()
    {
        int count = CardCount;
        if (count == 0) return;

        // The fan path uses no jitter: the position comes straight from the placement, and the
        // base rotation is built with a roll of 0.
        if (BehaviorType == (int)SceneTableauLayout.FanSpread && FanCards)
        {
            for (int i = 0; i < count; i++)
            {
                var placement = LandingPadLayoutLogic.CalculateCardPlacement(
                    BehaviorType,
                    FanCards,
                    FirstCardPosition,
                    VectorBetweenCards,
                    CardDimensions,
                    FanPivotOffset,
                    FanAnglePerCard,
                    FanCenterAngle,
                    i,
                    count,
                    FanSpreadOffset);

                Quat baseRotation = GetCardRotation(IsVisible[i], 0f);
                // Multiplied on the left of the base rotation, so the fan's z angle is applied
                // after the card's own orientation.
                Quat fanZRotation = Quat.Euler(0f, 0f, placement.AdditionalZRotationDegrees);

                // Grows the transform lists if they fall short, so the writes below cannot go out
                // of range.
                EnsureListSize(LocalPositions, i + 1, Vec3.Zero);
                EnsureListSize(LocalRotations, i + 1, Quat.Identity);

                LocalPositions[i] = placement.CardLocalPosition;
                LocalRotations[i] = fanZRotation * baseRotation;
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                // Jitter is filled in on demand here, so a card whose jitter lists are short gets
                // fresh random values rather than failing.
                EnsureJitterForIndex(i);
                Vec3 basePosition = CalculateBaseLocalPosition(i);
                Vec3 jitterOffset = JitterOffsets[i];
                float jitterZAngle = JitterZAngles[i];
                Vec3 logicalPosition = basePosition + jitterOffset;
                Quat logicalRotation = GetCardRotation(IsVisible[i], jitterZAngle);

                EnsureListSize(LocalPositions, i + 1, Vec3.Zero);
                EnsureListSize(LocalRotations, i + 1, Quat.Identity);

                LocalPositions[i] = logicalPosition;
                LocalRotations[i] = logicalRotation;
            }
        }

        // Every card may have moved, so all are flagged.
        MarkAllDirty();
    }

    // =========================================================
    // Selection for Drag (behavior-dependent)
    // =========================================================

    public List<int> SelectCardsForDrag(int cardIndex)
    {
        var result = new List<int>();
        // An invalid index yields an empty list.
        if (cardIndex < 0 || cardIndex >= CardCount)
        {
            return result;
        }

        // When the pressed card is in the committed selection, the whole selection is dragged in
        // ascending order, whatever SingleCardMoves says.
        if (SelectedIndices.Count > 0 && SelectedIndices.Contains(cardIndex))
        {
            var sorted = new List<int>(SelectedIndices);
            sorted.Sort();
            return sorted;
        }

        // Otherwise the drag takes either the card alone or the card and every card above it;
        // index 2 of 5 gives [2, 3, 4].
        if (SingleCardMoves)
        {
            result.Add(cardIndex);
        }
        else
        {
            for (int i = cardIndex; i < CardCount; i++)
            {
                result.Add(i);
            }
        }
        return result;
    }

    /// <summary>
    /// Same as the stack path of SelectCardsForDrag, but it ignores the selection and
    /// SingleCardMoves.
    /// </summary>
    public List<int> SelectCardsFromIndexToTop(int cardIndex)
    {
        var result = new List<int>();
        if (cardIndex < 0 || cardIndex >= CardCount)
        {
            return result;
        }

        for (int i = cardIndex; i < CardCount; i++)
        {
            result.Add(i);
        }
        return result;
    }

    // =========================================================
    // Card Lookup Methods
    // =========================================================

    public int FindCardIndexByGuid(string cardGuid)
    {
        // A null or empty GUID returns -1 without searching.
        if (string.IsNullOrEmpty(cardGuid))
        {
            return -1;
        }

        return CardGuids.IndexOf(cardGuid);
    }

    public string GetTopCardGuid()
    {
        // Returns null when there are no cards; the top card is the last one in the list.
        if (CardCount <= 0)
        {
            return null;
        }

        return CardGuids[CardCount - 1];
    }

    public string GetBottomCardGuid()
    {
        // Returns null when there are no cards; the bottom card is at index 0.
        if (CardCount <= 0)
        {
            return null;
        }

        return CardGuids[0];
    }

    // =========================================================
    // Local-to-World Helpers
    // =========================================================

    public static Vec3 LocalToWorld(Vec3 localPos, Vec3 receiverWorldPos, Quat receiverWorldRot)
        => receiverWorldPos + (receiverWorldRot * localPos);

    /// <summary>
    /// The receiver rotation is on the left, so the card's local rotation is applied first.
    /// </summary>
    public static Quat LocalToWorldRotation(Quat localRot, Quat receiverWorldRot)
        => receiverWorldRot * localRot;

    // =========================================================
    // Dirty Tracking
    // =========================================================

    public void MarkDirty(int index)
    {
        // While all are dirty, single indices are skipped because the flag already covers them.
        if (!_allDirty)
        {
            _dirtyIndices.Add(index);
        }
    }

    public void MarkAllDirty()
    {
        _allDirty = true;
        // The flag replaces the per-index set, so the set is emptied.
        _dirtyIndices.Clear();
    }

    public void ClearDirty()
    {
        _allDirty = false;
        _dirtyIndices.Clear();
    }

    // =========================================================
    // Utility
    // =========================================================

    public void SyncListCounts()
    {
        // CardGuids sets the target length; the other lists are cut from the end or padded with
        // zero, identity or false values.
        int count = CardGuids.Count;
        TrimOrPadList(LocalPositions, count, Vec3.Zero);
        TrimOrPadList(LocalRotations, count, Quat.Identity);
        TrimOrPadList(CanBeMoved, count, false);
        TrimOrPadList(IsVisible, count, false);
        TrimOrPadList(JitterOffsets, count, Vec3.Zero);
        TrimOrPadList(JitterZAngles, count, 0f);
    }

    private void EnsureJitterForIndex(int index)
    {
        // Only appends new values until the index is covered; existing entries are never redrawn.
        while (JitterOffsets.Count <= index)
        {
            JitterOffsets.Add(new Vec3(
                RandomRange(-0.001f, 0.001f),
                RandomRange(-0.001f, 0.001f),
                0f));
        }
        while (JitterZAngles.Count <= index)
        {
            JitterZAngles.Add(RandomRange(-1f, 1f));
        }
    }

    private static void TrimOrPadList<T>(List<T> list, int targetCount, T defaultValue)
    {
        // Extra entries are dropped from the end, so the entries that are kept stay at their
        // indices.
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
        // Only grows the list; unlike TrimOrPadList, it never removes entries.
        while (list.Count < minCount)
        {
            list.Add(defaultValue);
        }
    }

    public bool ValidateStructure()
    {
        int count = CardGuids.Count;
        // The jitter lists are not checked, because they can be shorter while they are filled on
        // demand.
        return LocalPositions.Count == count &&
               LocalRotations.Count == count &&
               CanBeMoved.Count == count &&
               IsVisible.Count == count;
    }

    public void Clear()
    {
        // The configuration properties stay; only cards, the selection and dirty state are reset.
        CardGuids.Clear();
        LocalPositions.Clear();
        LocalRotations.Clear();
        CanBeMoved.Clear();
        IsVisible.Clear();
        JitterOffsets.Clear();
        JitterZAngles.Clear();

        ClearSelection();
        ClearDirty();
    }

    public void ConfigureFromAttributes(
        Vec3 firstCardPosition,
        Vec3 firstCardRotation,
        Vec3 vectorBetweenCards,
        Vec3 cardDimensions,
        int behaviorType,
        bool fanCards,
        Vec2 fanPivotOffset,
        float fanAnglePerCard,
        float fanCenterAngle,
        bool singleCardMoves,
        float fanSpreadOffset = 0f,
        int pickMode = (int)CardReceiverPickMode.None)
    {
        // Only stores the values; cards already placed keep their transforms until
        // RecalculateAllPositions runs.
        FirstCardPosition = firstCardPosition;
        FirstCardRotation = firstCardRotation;
        VectorBetweenCards = vectorBetweenCards;
        CardDimensions = cardDimensions;
        BehaviorType = behaviorType;
        FanCards = fanCards;
        FanPivotOffset = fanPivotOffset;
        FanAnglePerCard = fanAnglePerCard;
        FanCenterAngle = fanCenterAngle;
        SingleCardMoves = singleCardMoves;
        FanSpreadOffset = fanSpreadOffset;
        PickMode = pickMode;
    }
}

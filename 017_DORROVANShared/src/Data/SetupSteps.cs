using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORROVAN.Shared.Data;

/// <summary>
/// One step of a setup timeline. The on-disk form names its kind in "$type" as the
/// assembly-qualified class name; SetupTimelineMigration and the strict reader match those
/// strings exactly, so class names, this namespace and the assembly name are the format.
/// Steps are classes (reference identity): the compiler keys dictionaries by step.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(AddPlayerStep), "DORROVAN.Shared.Data.AddPlayerStep, WelroTo")]
[JsonDerivedType(typeof(AddZoneStep), "DORROVAN.Shared.Data.AddZoneStep, WelroTo")]
[JsonDerivedType(typeof(AddGridStep), "DORROVAN.Shared.Data.AddGridStep, WelroTo")]
[JsonDerivedType(typeof(RemoveZoneStep), "DORROVAN.Shared.Data.RemoveZoneStep, WelroTo")]
[JsonDerivedType(typeof(PlaceComponentStep), "DORROVAN.Shared.Data.PlaceComponentStep, WelroTo")]
[JsonDerivedType(typeof(PlaceCardStep), "DORROVAN.Shared.Data.PlaceCardStep, WelroTo")]
[JsonDerivedType(typeof(ShuffleStep), "DORROVAN.Shared.Data.ShuffleStep, WelroTo")]
[JsonDerivedType(typeof(CutStep), "DORROVAN.Shared.Data.CutStep, WelroTo")]
[JsonDerivedType(typeof(FlipStep), "DORROVAN.Shared.Data.FlipStep, WelroTo")]
[JsonDerivedType(typeof(DealStep), "DORROVAN.Shared.Data.DealStep, WelroTo")]
[JsonDerivedType(typeof(CollectStep), "DORROVAN.Shared.Data.CollectStep, WelroTo")]
[JsonDerivedType(typeof(SetRuleStep), "DORROVAN.Shared.Data.SetRuleStep, WelroTo")]
[JsonDerivedType(typeof(SetRulesetStep), "DORROVAN.Shared.Data.SetRulesetStep, WelroTo")]
[JsonDerivedType(typeof(SetPhasesStep), "DORROVAN.Shared.Data.SetPhasesStep, WelroTo")]
[JsonDerivedType(typeof(SetGameFlowStep), "DORROVAN.Shared.Data.SetGameFlowStep, WelroTo")]
[JsonDerivedType(typeof(SetScoringStep), "DORROVAN.Shared.Data.SetScoringStep, WelroTo")]
public abstract class SetupStep
{
    /// <summary>A disabled step stays in the recipe and is skipped by the compiler.</summary>
    public bool? Disabled { get; init; }

    /// <summary>The author's label for the step.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Faults between members of one step that the member types cannot express; the strict
    /// reader reports each as a "cross-member" issue.
    /// </summary>
    public virtual IEnumerable<string> CrossMemberIssues() => [];
}

/// <summary>Adds a seat (and its hand pad).</summary>
public sealed class AddPlayerStep : SetupStep
{
    public required int Seat { get; init; }
    /// <summary>The table edge the seat sits at.</summary>
    public string? Edge { get; init; }
    /// <summary>Position along the edge, 0..1.</summary>
    public double? Along { get; init; }
    public List<string>? Plugins { get; init; }
    public bool? FaceLock { get; init; }
}

/// <summary>Adds a zone (a LandingPad) at an address.</summary>
public sealed class AddZoneStep : SetupStep
{
    public required StepAddress Address { get; init; }
    /// <summary>The zone's name; rules compare containers by it.</summary>
    public required string Role { get; init; }
    public required string SubType { get; init; }
    public required double PositionXMm { get; init; }
    public required double PositionYMm { get; init; }
    public required double WidthMm { get; init; }
    public required double HeightMm { get; init; }
    public int? OwnerSeat { get; init; }
    public required ZoneRender Render { get; init; }
}

/// <summary>Adds a grid of cells, or places a board (Render.BoardUid) whose zones and grids expand at compile.</summary>
public sealed class AddGridStep : SetupStep
{
    public required StepAddress Address { get; init; }
    public required int Rows { get; init; }
    public required int Cols { get; init; }
    /// <summary>"GridItem" or "HexGridItem".</summary>
    public string? CellSubType { get; init; }
    public double? PositionXMm { get; init; }
    public double? PositionYMm { get; init; }
    public GridRender? Render { get; init; }
}

/// <summary>Removes a zone; its cards go to the table ("Table") or the box.</summary>
public sealed class RemoveZoneStep : SetupStep
{
    public required StepAddress Address { get; init; }
    public string? Contents { get; init; }
    public List<RemoveZoneSlotPose>? SlotPoses { get; init; }
}

/// <summary>Where one slot's cards land on the table when their zone is removed.</summary>
public sealed class RemoveZoneSlotPose
{
    public required int Slot { get; init; }
    public required double PosXMm { get; init; }
    public required double PosYMm { get; init; }
    public required double PosRotDeg { get; init; }
}

/// <summary>Places a deck, a die or a meeple.</summary>
public sealed class PlaceComponentStep : SetupStep
{
    /// <summary>"Deck", "Dice" or "Meeple"; legacy placements carry none, which means the deck.</summary>
    public string ComponentKind { get; init; } = "Deck";
    /// <summary>The deck's home.</summary>
    public StepAddress? Address { get; init; }
    /// <summary>Where a die or meeple goes; none puts it loose on the table.</summary>
    public StepAddress? To { get; init; }
    public int? ToSlot { get; init; }
    /// <summary>"&lt;project&gt;:&lt;generation group id&gt;" or the bare group id.</summary>
    public string? DeckId { get; init; }
    public bool? FaceUp { get; init; }
    public List<FaceOverride>? FaceOverrides { get; init; }
    public string? DiceUid { get; init; }
    public int? Sides { get; init; }
    public int? Face { get; init; }
    public string? MeepleUid { get; init; }
    public string? Color { get; init; }
    public double? Scale { get; init; }
    public double PositionXMm { get; init; }
    public double PositionYMm { get; init; }
    public double? PosRotDeg { get; init; }
}

/// <summary>Moves cards from one place to another (or onto the table).</summary>
public sealed class PlaceCardStep : SetupStep
{
    public StepAddress? From { get; init; }
    public int? FromSlot { get; init; }
    public List<int>? FromSlots { get; init; }
    public StepAddress? To { get; init; }
    public int? ToSlot { get; init; }
    /// <summary>How many cards from the top when neither guids nor criteria pick them.</summary>
    public int Count { get; init; }
    public List<string> CardGuids { get; init; } = [];
    public List<string>? CardCriteria { get; init; }
    /// <summary>The deck a take is scoped to: every card of that deck, wherever it lies.</summary>
    public StepAddress? AllOfDeck { get; init; }
    public double? PosXMm { get; init; }
    public double? PosYMm { get; init; }
    public double? PosRotDeg { get; init; }
    public bool FaceUp { get; init; }
    public List<bool>? Faces { get; init; }
    public double? FromPosXMm { get; init; }
    public double? FromPosYMm { get; init; }

    /// <summary>A take of a whole deck: it names the deck and no single cards.</summary>
    public bool IsDeckScopedTake() => AllOfDeck is not null && CardGuids.Count == 0;
}

public sealed class ShuffleStep : SetupStep
{
    public StepAddress? ZoneSel { get; init; }
    /// <summary>0 or none shuffles with the run's seed.</summary>
    public int? Seed { get; init; }
    public double? FromPosXMm { get; init; }
    public double? FromPosYMm { get; init; }
}

public sealed class CutStep : SetupStep
{
    public StepAddress? ZoneSel { get; init; }
    public double? FromPosXMm { get; init; }
    public double? FromPosYMm { get; init; }
}

public sealed class FlipStep : SetupStep
{
    public StepAddress? ZoneSel { get; init; }
    public int Count { get; init; }
    public bool FaceUp { get; init; }
    public double? FromPosXMm { get; init; }
    public double? FromPosYMm { get; init; }
}

/// <summary>Deals from a source to listed zones, or to every zone of a sub-type (hands by default).</summary>
public sealed class DealStep : SetupStep
{
    public StepAddress? SrcSel { get; init; }
    public List<StepAddress>? TgtZones { get; init; }
    public string? TgtSubType { get; init; }
    public int? TargetGroupIndex { get; init; }
    public int CardsPerHand { get; init; }
    public bool FaceUp { get; init; }
    public double? FromPosXMm { get; init; }
    public double? FromPosYMm { get; init; }
}

/// <summary>Gathers the cards back to one place (or loose on the table).</summary>
public sealed class CollectStep : SetupStep
{
    public StepAddress? To { get; init; }
    public int? ToSlot { get; init; }
    public double? ToPosXMm { get; init; }
    public double? ToPosYMm { get; init; }
    public bool FaceUp { get; init; }
}

/// <summary>Turns a rule plugin on for a zone (and the board children on it).</summary>
public sealed class SetRuleStep : SetupStep
{
    public StepAddress? ZoneSel { get; init; }
    public required string Plugin { get; init; }
}

/// <summary>The FeltRules ruleset, kept as raw JSON.</summary>
public sealed class SetRulesetStep : SetupStep
{
    public required JsonElement Ruleset { get; init; }
}

/// <summary>The FeltRules phases, kept as raw JSON.</summary>
public sealed class SetPhasesStep : SetupStep
{
    public required JsonElement Phases { get; init; }
}

/// <summary>The FeltRules game flow, kept as raw JSON.</summary>
public sealed class SetGameFlowStep : SetupStep
{
    public required JsonElement GameFlow { get; init; }
}

/// <summary>The FeltRules scoring, kept as raw JSON.</summary>
public sealed class SetScoringStep : SetupStep
{
    public required JsonElement Scoring { get; init; }
}

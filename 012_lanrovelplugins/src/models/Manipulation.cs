using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models;

/// <summary>
/// A request to run a plugin manipulation function with its parameters. <c>ResultMove</c> holds
/// the move built for it and is not serialized.
/// </summary>
public class ManipulationCommand
{
    public string FunctionUID { get; set; } = "";

    public string CommandGuid { get; set; } = "";

    public string UserID { get; set; } = "";

    public BaseManipulationParameters Parameters { get; set; } = new BaseManipulationParameters();

    /// <summary>
    /// Not serialized, so the built move is lost when a command crosses the wire and must be
    /// rebuilt.
    /// </summary>
    [JsonIgnore]
    public Move? ResultMove { get; set; }

    public string Context { get; set; } = "";

    public string Timestamp { get; set; } = "";
}

/// <summary>
/// Describes a manipulation function offered by a plugin.
/// </summary>
public class ManipulationFunction
{
    public string UID { get; set; } = "";

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public bool BuildsMove { get; set; }

    public string ManipulationType { get; set; } = "";

    public List<string> Requirements { get; set; } = new();

    /// <summary>
    /// Context strings this manipulation accepts.
    /// </summary>
    public List<string> AcceptedContexts { get; set; } = new();

    public string PluginName { get; set; } = "";
}

/// <summary>
/// Base of all manipulation parameters; <c>ManipulationType</c> names the concrete kind.
/// </summary>
public class BaseManipulationParameters
{
    public string ManipulationType { get; set; } = "";
}

/// <summary>
/// Generic action parameters: a target address plus free-form named arguments.
/// </summary>
public sealed class ActionParameters : BaseManipulationParameters
{
    /// <summary>
    /// -1 marks an index not given.
    /// </summary>
    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;

    public int targetCardIndex { get; set; } = -1;

    /// <summary>Named arguments other than the target indices.</summary>
    public System.Collections.Generic.Dictionary<string, string> Args { get; set; } = new();

    public ActionParameters()
    {
        ManipulationType = "ActionParameters";
    }

    /// <summary>Return the named argument (ordinal case-insensitive) or null.</summary>
    public string? Arg(string name)
    {
        // Linear scan with a case-insensitive match; if keys differ only by case, the first one
        // enumerated wins.
        foreach (var kv in Args)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }
        return null;
    }

    /// <summary>Return the named argument parsed as int, or fallback when absent/unparseable.</summary>
    public int ArgInt(string name, int fallback = 0)
    {
        var s = Arg(name);
        // Absent, empty or non-integer values, or ones with decimals or group separators, give the
        // fallback.
        return int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    /// <summary>Build from key/value fields: ManipulationType and null values are skipped, index keys set the target indices (-1 when unparseable), the rest go to Args.</summary>
    public static ActionParameters From(IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> fields)
    {
        var result = new ActionParameters();
        foreach (var kv in fields)
        {
            // Null values are dropped before any key is looked at, so a null target index leaves
            // the default -1.
            if (kv.Value == null) continue;
            if (string.Equals(kv.Key, "ManipulationType", StringComparison.OrdinalIgnoreCase)) continue;
            // An unparseable target index becomes -1, the same as not given; for other keys the
            // raw string is kept.
            int iv = int.TryParse(kv.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            if (string.Equals(kv.Key, "targetContainerIndex", StringComparison.OrdinalIgnoreCase))
                result.targetContainerIndex = iv;
            else if (string.Equals(kv.Key, "targetGroupIndex", StringComparison.OrdinalIgnoreCase))
                result.targetGroupIndex = iv;
            else if (string.Equals(kv.Key, "targetSequenceIndex", StringComparison.OrdinalIgnoreCase))
                result.targetSequenceIndex = iv;
            else if (string.Equals(kv.Key, "targetCardIndex", StringComparison.OrdinalIgnoreCase))
                result.targetCardIndex = iv;
            else
                result.Args[kv.Key] = kv.Value;
        }
        return result;
    }
}

/// <summary>
/// Parameters for sorting a hand at the target address (container defaults to 1).
/// </summary>
public sealed class SortHandParameters : BaseManipulationParameters
{
    public SortHandParameters()
    {
        ManipulationType = "SortHandParameters";
        // Container 1 is the default target, unlike the -1 "not given" of the source-address
        // types.
        targetContainerIndex = 1;
    }

    public int targetContainerIndex { get; set; }

    public int targetGroupIndex { get; set; }

    public int targetSequenceIndex { get; set; }
}

/// <summary>Parameters for dealing <c>cardsPerHand</c> cards to <c>playerCount</c> players from a source container.</summary>
public sealed class DealNCardsParameters : BaseManipulationParameters
{
    public DealNCardsParameters()
    {
        ManipulationType = "DealNCardsParameters";
    }

    public int cardsPerHand { get; set; } = 1;

    public int playerCount { get; set; } = 4;

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for dealing cards from a source container.</summary>
public sealed class DealCardsParameters : BaseManipulationParameters
{
    public DealCardsParameters()
    {
        ManipulationType = "DealCardsParameters";
    }

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for a generic deal: source container, target sub-type and group, cards per hand or per round, player count, face-up policy and starting player.</summary>
public sealed class GenericDealParameters : BaseManipulationParameters
{
    public GenericDealParameters()
    {
        ManipulationType = "GenericDealParameters";
    }

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;

    public string targetSubType { get; set; } = "Hand";

    public int targetGroupIndex { get; set; } = -1;

    public int cardsPerHand { get; set; } = 1;

    public int playerCount { get; set; } = 4;

    /// <summary>
    /// Empty means no per-round counts; cardsPerHand then applies.
    /// </summary>
    public int[] cardsPerRound { get; set; } = Array.Empty<int>();

    public bool faceUp { get; set; }

    public int faceUpExtras { get; set; }

    public int startingPlayer { get; set; }
}

/// <summary>Parameters for a generic game setup; <c>program</c> names the setup program to run.</summary>
public sealed class GenericSetupParameters : BaseManipulationParameters
{
    public GenericSetupParameters()
    {
        ManipulationType = "GenericSetupParameters";
    }

    public string program { get; set; } = "";
}

/// <summary>Parameters for taking a trick: the target address (container defaults to 1) and the taking player's seat (<c>playerIndexId</c>).</summary>
public sealed class TrickTakeParameters : BaseManipulationParameters
{
    public TrickTakeParameters()
    {
        ManipulationType = "TrickTakeParameters";
        targetContainerIndex = 1;
    }

    public int targetContainerIndex { get; set; }

    public int targetGroupIndex { get; set; }

    public int targetSequenceIndex { get; set; }

    public int playerIndexId { get; set; }
}

/// <summary>Parameters for collecting the current tricks to the target address (container defaults to 1).</summary>
public sealed class CollectTricksToPadParameters : BaseManipulationParameters
{
    public CollectTricksToPadParameters()
    {
        ManipulationType = "CollectTricksToPadParameters";
        targetContainerIndex = 1;
    }

    public int targetContainerIndex { get; set; }

    public int targetGroupIndex { get; set; }

    public int targetSequenceIndex { get; set; }
}

/// <summary>Parameters for a solitaire-style deal from a source container.</summary>
public sealed class DealSolitaireStyleParameters : BaseManipulationParameters
{
    public DealSolitaireStyleParameters()
    {
        ManipulationType = "DealSolitaireStyleParameters";
    }

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for drawing <c>cardCount</c> cards from a source container to a target container.</summary>
public sealed class DrawNCardsParameters : BaseManipulationParameters
{
    public DrawNCardsParameters()
    {
        ManipulationType = "DrawNCardsParameters";
    }

    public int cardCount { get; set; } = 1;

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;

    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for returning cards from a source container (waste) to a target container (stock).</summary>
public sealed class ReturnToStockParameters : BaseManipulationParameters
{
    public ReturnToStockParameters()
    {
        ManipulationType = "ReturnToStockParameters";
    }

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;

    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for shuffling a source container with a <c>seed</c> (-1 when none is given).</summary>
public sealed class ShuffleCardsParameters : BaseManipulationParameters
{
    public ShuffleCardsParameters()
    {
        ManipulationType = "ShuffleCardsParameters";
    }

    public int sourceContainerIndex { get; set; } = -1;

    public int sourceGroupIndex { get; set; } = -1;

    public int sourceSequenceIndex { get; set; } = -1;

    /// <summary>
    /// -1 means no seed was given.
    /// </summary>
    public int seed { get; set; } = -1;
}

/// <summary>Parameters for collecting the cards played into the tricks-won area at the target address (container defaults to 1).</summary>
public sealed class CollectCardsPlayedToTricksWonAreaParameters : BaseManipulationParameters
{
    public CollectCardsPlayedToTricksWonAreaParameters()
    {
        ManipulationType = "CollectCardsPlayedToTricksWonAreaParameters";
        targetContainerIndex = 1;
    }

    public int targetContainerIndex { get; set; }

    public int targetGroupIndex { get; set; }

    public int targetSequenceIndex { get; set; }
}

/// <summary>Parameters for collecting all cards to the stock at the target address.</summary>
public sealed class CollectAllCardsToStockParameters : BaseManipulationParameters
{
    public CollectAllCardsToStockParameters()
    {
        ManipulationType = "CollectAllCardsToStockParameters";
    }

    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for flipping a card at the target address.</summary>
public sealed class FlipCardParameters : BaseManipulationParameters
{
    public FlipCardParameters()
    {
        ManipulationType = "FlipCardParameters";
    }

    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for moving a card to the foundation at the target address.</summary>
public sealed class MoveToFoundationParameters : BaseManipulationParameters
{
    public MoveToFoundationParameters()
    {
        ManipulationType = "MoveToFoundationParameters";
    }

    public int targetContainerIndex { get; set; } = -1;

    public int targetGroupIndex { get; set; } = -1;

    public int targetSequenceIndex { get; set; } = -1;
}

/// <summary>Parameters for a key press, carrying the pressed <c>Key</c>.</summary>
public sealed class KeyPressParameters : BaseManipulationParameters
{
    public KeyPressParameters()
    {
        ManipulationType = "KeyPressParameters";
    }

    public string Key { get; set; } = "";
}

/// <summary>
/// Builds a concrete typed parameter object from a manipulation-type name plus a
/// container/group/sequence address (and, for input events, a key).
/// </summary>
public static class ManipulationParameterFactory
{
    public static BaseManipulationParameters Create(string manipulationType, int containerIndex, int groupIndex, int sequenceIndex, int cardIndex = -1, string? key = null)
    {
        // Deal, draw, return and shuffle types get the address as their source; sort, flip,
        // foundation, collect and trick types get it as their target. cardIndex is used only for
        // ActionParameters.
        return manipulationType switch
        {
            "ActionParameters" => new ActionParameters
            {
                targetContainerIndex = containerIndex,
                targetGroupIndex = groupIndex,
                targetSequenceIndex = sequenceIndex,
                targetCardIndex = cardIndex
            },
            "DealSolitaireStyleParameters" => new DealSolitaireStyleParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "DealNCardsParameters" => new DealNCardsParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "GenericDealParameters" => new GenericDealParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "DealCardsParameters" => new DealCardsParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "DrawNCardsParameters" => new DrawNCardsParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "ReturnToStockParameters" => new ReturnToStockParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "ShuffleCardsParameters" => new ShuffleCardsParameters { sourceContainerIndex = containerIndex, sourceGroupIndex = groupIndex, sourceSequenceIndex = sequenceIndex },
            "SortHandParameters" => new SortHandParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "FlipCardParameters" => new FlipCardParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "MoveToFoundationParameters" => new MoveToFoundationParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "CollectAllCardsToStockParameters" => new CollectAllCardsToStockParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "TrickTakeParameters" => new TrickTakeParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "CollectTricksToPadParameters" => new CollectTricksToPadParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "CollectCardsPlayedToTricksWonAreaParameters" => new CollectCardsPlayedToTricksWonAreaParameters { targetContainerIndex = containerIndex, targetGroupIndex = groupIndex, targetSequenceIndex = sequenceIndex },
            "KeyPressParameters" => new KeyPressParameters { Key = key ?? "" },
            _ => new BaseManipulationParameters { ManipulationType = manipulationType ?? "" }
        };
    }
}

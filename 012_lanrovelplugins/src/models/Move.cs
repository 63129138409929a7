/*
 * Defines the move records that are appended to StateV2.MovesSinceStart, all derived from MoveBase
 * and tagged with a MoveTypes value. It also defines MoveBudget, a set of node, time and byte
 * limits. InstantiateGridCellMove, AddComponentMove, SetZonePluginsMove, SettingsMove and
 * WidgetOpMove stamp their own MoveType in their constructors. The other subclasses leave MoveType
 * at the enum's default until a caller assigns it. A PlayTurn groups other MoveBase records, so
 * moves can nest.
 */
using lanrovel.plugins.interfaces;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models
{
    public sealed class MoveBudget
    {
        /// <summary>
        /// Each limit defaults to its type's maximum, so a budget without a given limit is in
        /// effect unbounded on that axis.
        /// </summary>
        public int MaxNodes { get; set; } = int.MaxValue;

        public int MaxMillis { get; set; } = int.MaxValue;

        public long MaxBytes { get; set; } = long.MaxValue;

        public bool ForHints { get; set; }

        /// <summary>
        /// Builds a new instance on each call, setting only the node limit and leaving time, bytes
        /// and ForHints at their defaults.
        /// </summary>
        public static MoveBudget Nodes(int maxNodes) => new()
        {
            MaxNodes = maxNodes
        };

        /// <summary>
        /// The getter returns the same instance on every access because the initializer runs once.
        /// Setting a property on Unlimited or Hints therefore changes it for every later user.
        /// </summary>
        public static MoveBudget Unlimited { get; } = new();

        public static MoveBudget Hints { get; } = new()
        {
            ForHints = true
        };
    }

    /// <summary>
    /// Consumers read MoveType to tell which subclass a record is. Subclasses that do not set it in
    /// a constructor carry the default value unless the creator sets it.
    /// </summary>
    public class MoveBase
    {
        public MoveTypes MoveType { get; set; }
    }

    public class SeedMove : MoveBase
    {
        public int SeedValue { get; set; }
    }

    public class GameResetMove : MoveBase
    {
        public int Seed { get; set; }

        public string Mode { get; set; } = "new";
    }

    public class PlayfieldVersionMove : MoveBase
    {
        public int CatalogVersion { get; set; }

        public string PlayfieldEnvelopeId { get; set; } = "";

        public string Fingerprint { get; set; } = "";

        public string Mode { get; set; } = "reset";

        public int Seed { get; set; }

        public bool? Hints { get; set; }
    }

    public class SwitchTableMove : MoveBase
    {
        public string NewTableUid { get; set; } = "";
    }

    /// <summary>
    /// Carries the moved cards with their source and destination locations. Actions and
    /// FaceUpOverride are nullable, so a move can leave them out.
    /// </summary>
    [Serializable]
    public class Move : MoveBase
    {
        public List<Card> Cards { get; set; } = new List<Card>();

        public CardLocation Source { get; set; } = new CardLocation();

        public CardLocation Destination { get; set; } = new CardLocation();

        public AnimationHint Animation { get; set; } = new AnimationHint();

        public bool? FaceUpOverride { get; set; }

        public CardActions? Actions { get; set; }
    }

    [Serializable]
    public class AnimationHint
    {
        public float Gravity { get; set; }

        public string Chain { get; set; } = "Retarget";

        public int DurationMs { get; set; } = -1;
    }

    public class Mutate : MoveBase
    {
        public CardLocation Location { get; set; } = new CardLocation();

        /// <summary>
        /// Before and After hold the card at Location before and after the change. Both default to
        /// fresh Card objects rather than null.
        /// </summary>
        public Card Before { get; set; } = new Card();

        public Card After { get; set; } = new Card();
    }

    /// <summary>
    /// SparseGridHost.EnsureGridCell appends one of these each time it adds a new cell container to
    /// the state. It records only the grid and cell coordinates, not the container.
    /// </summary>
    [Serializable]
    public class InstantiateGridCellMove : MoveBase
    {
        public Guid GridGuid { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public InstantiateGridCellMove()
        {
            MoveType = MoveTypes.InstantiateGridCell;
        }
    }

    [Serializable]
    public class AddComponentMove : MoveBase
    {
        public DorrovanComponentInfo Component { get; set; }

        public AddComponentMove()
        {
            MoveType = MoveTypes.AddComponent;
        }
    }

    [Serializable]
    public class SetZonePluginsMove : MoveBase
    {
        public ContainerAddress Address { get; set; } = new ContainerAddress();

        public List<string> PluginNames { get; set; } = new List<string>();

        public SetZonePluginsMove()
        {
            MoveType = MoveTypes.SetZonePlugins;
        }
    }

    [Serializable]
    public class SettingsMove : MoveBase
    {
        public string DialogId { get; set; } = "";

        public Dictionary<string, string> Selections { get; set; } = new Dictionary<string, string>();

        public SettingsMove()
        {
            MoveType = MoveTypes.SettingsTurn;
        }
    }

    /// <summary>
    /// An operation on a widget: the operation name and its serialized parameters,
    /// stamped with the client's timestamp.
    /// </summary>
    [Serializable]
    public class WidgetOpMove : MoveBase
    {
        public string WidgetId { get; set; } = "";

        public string Op { get; set; } = "";

        public string Params { get; set; } = "";

        public long ClientTimestamp { get; set; }

        public WidgetOpMove()
        {
            MoveType = MoveTypes.WidgetOp;
        }
    }

    /// <summary>
    /// A turn made of several moves, with its auto-complete steps.
    /// </summary>
    public class PlayTurn : MoveBase
    {
        /// <summary>
        /// The moves making up the turn.
        /// </summary>
        public List<MoveBase> Moves { get; set; } = new List<MoveBase>();

        /// <summary>
        /// The auto-complete steps of the turn, in order.
        /// </summary>
        public List<AutoCompleteStep> Steps { get; set; } = new List<AutoCompleteStep>();
    }
}

/*
 * Reads JSON turn payloads that carry a Type tag and a Base64 CommandData string, sorts them into
 * edit and manipulation commands, and unwraps their inner content; it also turns move JSON into
 * typed moves by reading MoveType first and then decoding again into the matching class. The two
 * type checks feed TurnRecordsMatch, which picks how to compare two history records. The decoding
 * methods catch their own failures and return false, an empty string or null. All except the two
 * type checks log a warning through the shared system utilities, tagged with the seat roster's
 * logging name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

/// <summary>
/// Decodes turn payloads, the commands wrapped inside them and the moves
/// they carry. Stateless apart from the <see cref="ISystemUtils"/> and
/// <see cref="SeatRoster"/> used for logging warnings.
/// </summary>
internal sealed class TurnPayloadCodec
{
    /// <summary>
    /// Used only by LogWarning, together with the roster below.
    /// </summary>
    private readonly ISystemUtils _systemUtils;
    private readonly SeatRoster _seats;

    public TurnPayloadCodec(ISystemUtils systemUtils, SeatRoster seats)
    {
        // A missing dependency fails here at construction instead of at the first warning.
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
    }

    private void LogWarning(string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        // The caller attributes are filled in at the call site of LogWarning, so the log names the
        // codec method that failed rather than LogWarning itself.
        _systemUtils.LogConsolePrintWithCaller(message, 2, memberName, filePath, lineNumber, _seats.MyLoggingName());
    }

    /// <summary>
    /// Check if a turn is an EditCommand (used by history recording to filter).
    /// </summary>
    public bool IsEditCommand(IStandaloneTurn turn)
    {
        try
        {
            if (string.IsNullOrEmpty(turn.Payload))
                return false;

            // The anonymous template only gives the shape to read; fields other than Type and
            // CommandData are ignored.
            var typeCheck = JsonConvert.DeserializeAnonymousType(
                turn.Payload, new { Type = "", CommandData = "" });

            // A payload of JSON null gives a null object, and this comparison then yields false.
            // Malformed JSON lands in the catch, which also returns false without logging.
            return typeCheck?.Type == "EditCommand";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extract and decode the inner command from an EditCommand payload.
    /// </summary>
    public string ExtractAndDecodeEditCommand(string payload)
    {
        try
        {
            var payloadObj = JsonConvert.DeserializeAnonymousType(payload, new { Type = "", CommandData = "" });

            // A payload whose Type matches but whose CommandData is empty falls through to the
            // empty-string result without a warning.
            if (payloadObj?.Type == "EditCommand" && !string.IsNullOrEmpty(payloadObj.CommandData))
            {
                // Invalid Base64 throws FormatException, which the catch below logs before
                // returning "". For example, a CommandData of "aGk=" yields "hi".
                var innerBytes = Convert.FromBase64String(payloadObj.CommandData);
                return Encoding.UTF8.GetString(innerBytes);
            }
        }
        catch (Exception ex)
        {
            LogWarning($"[ExtractAndDecodeEditCommand] Failed to decode: {ex.Message}");
        }
        return "";
    }

    /// <summary>
    /// Extract the still-encoded CommandData of an EditCommand payload.
    /// </summary>
    public string ExtractCommandDataFromEditCommand(string payload)
    {
        try
        {
            var payloadObj = JsonConvert.DeserializeAnonymousType(payload, new { Type = "", CommandData = "" });
            if (payloadObj?.Type == "EditCommand")
            {
                // The Base64 text is returned undecoded. A payload that is not an EditCommand also
                // returns "", so callers cannot tell it apart from missing data.
                return payloadObj.CommandData ?? "";
            }
        }
        catch (Exception ex)
        {
            LogWarning($"Failed to extract: {ex.Message}");
        }
        return "";
    }

    /// <summary>
    /// Check if a turn is a ManipulationTurn (used by history recording to
    /// filter).
    /// </summary>
    public bool IsManipulationTurn(IStandaloneTurn turn)
    {
        try
        {
            if (string.IsNullOrEmpty(turn.Payload))
                return false;

            var typeCheck = JsonConvert.DeserializeAnonymousType(
                turn.Payload, new { Type = "", CommandData = "" });

            return typeCheck?.Type == "ManipulationCommand";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extract and decode the ManipulationCommand from a payload.
    /// </summary>
    public ManipulationCommand? ExtractAndDecodeManipulationCommand(string payload)
    {
        try
        {
            var payloadObj = JsonConvert.DeserializeAnonymousType(payload, new { Type = "", CommandData = "" });
            // Same outer envelope as an EditCommand. Here the decoded inner JSON is further
            // deserialized into a ManipulationCommand instead of being returned as text.
            if (payloadObj?.Type == "ManipulationCommand" && !string.IsNullOrEmpty(payloadObj.CommandData))
            {
                var innerBytes = Convert.FromBase64String(payloadObj.CommandData);
                var commandJson = Encoding.UTF8.GetString(innerBytes);

                // TypeNameHandling.Auto honours "$type" hints inside the command, and
                // ModelTypesBinder limits which types those hints may name. DateParseHandling.None
                // keeps date-like strings as plain strings.
                var settings = new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    SerializationBinder = new ModelTypesBinder(),
                    DateParseHandling = DateParseHandling.None,
                    Converters = { new ManipulationParametersConverter() }
                };
                return JsonConvert.DeserializeObject<ManipulationCommand>(commandJson, settings);
            }
        }
        catch (Exception ex)
        {
            LogWarning($"[ExtractAndDecodeManipulationCommand] Failed to decode: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Two history records are "the same command" when they are
    /// interchangeable for redirect/restore: EditCommand vs EditCommand
    /// compares the inner command data; manipulation turns compare their
    /// CommandData; everything else compares payload and author verbatim.
    /// </summary>
    public bool TurnRecordsMatch(Rule_Engine_GameTurn a, Rule_Engine_GameTurn b)
    {
        if (IsEditCommand(a) && IsEditCommand(b))
        {
            // Compares the still-encoded CommandData strings, so the outer payloads may differ in
            // other fields and the author is not checked.
            return ExtractCommandDataFromEditCommand(a.Payload) == ExtractCommandDataFromEditCommand(b.Payload);
        }
        // A mixed pair, such as one edit and one manipulation record, skips both branches and is
        // compared verbatim below.
        if (IsManipulationTurn(a) && IsManipulationTurn(b))
        {
            // Both payloads already parsed inside IsManipulationTurn, so these calls read the same
            // JSON again only to get CommandData.
            var x = JsonConvert.DeserializeAnonymousType(a.Payload, new { Type = "", CommandData = "" });
            var y = JsonConvert.DeserializeAnonymousType(b.Payload, new { Type = "", CommandData = "" });
            return x?.CommandData == y?.CommandData;
        }
        // Plain turns match only when both the payload text and the author are identical.
        return a.Payload == b.Payload && a.Author == b.Author;
    }

    /// <summary>
    /// Decode a compact Meteor move payload into a typed decision move.
    /// </summary>
    public MoveBase? NotationToMove(string movePayload)
    {
        try
        {
            // The first pass reads only the MoveType discriminator; each case below then parses
            // the same text again into its concrete class.
            var moveBase = JsonConvert.DeserializeObject<MoveBase>(movePayload);
            if (moveBase == null)
            {
                LogWarning($"Missing MoveType in payload: {movePayload}");
                return null;
            }

            switch (moveBase.MoveType)
            {
                case MoveTypes.Seed:
                    return JsonConvert.DeserializeObject<SeedMove>(movePayload);
                case MoveTypes.GameReset:
                    return JsonConvert.DeserializeObject<GameResetMove>(movePayload);
                case MoveTypes.PlayfieldVersion:
                    return JsonConvert.DeserializeObject<PlayfieldVersionMove>(movePayload);
                case MoveTypes.SwitchTable:
                    return JsonConvert.DeserializeObject<SwitchTableMove>(movePayload);
                case MoveTypes.Mutate:
                    return JsonConvert.DeserializeObject<Mutate>(movePayload);
                case MoveTypes.PlayTurn:
                    // PlayTurn is built by hand so that each nested move is decoded through this
                    // same method instead of as a bare MoveBase.
                    var data = JObject.Parse(movePayload);
                    var turn = new PlayTurn { MoveType = MoveTypes.PlayTurn };
                    turn.Moves = new List<MoveBase>();
                    var movesArray = data["Moves"] as JArray;
                    if (movesArray != null)
                    {
                        foreach (var mToken in movesArray)
                        {
                            // Recursion handles nested PlayTurns. A sub-move that fails to decode
                            // returns null, is logged, and is left out, so Moves can end up
                            // shorter than the array.
                            var subMove = NotationToMove(mToken.ToString());
                            if (subMove != null)
                            {
                                turn.Moves.Add(subMove);
                            }
                        }
                    }
                    turn.Steps = new List<AutoCompleteStep>();
                    var stepsArray = data["Steps"] as JArray;
                    if (stepsArray != null)
                    {
                        foreach (var sToken in stepsArray)
                        {
                            // Every step is kept. Only steps whose Type is "move" and that carry a
                            // Move token have that move replaced with a recursively decoded, typed
                            // one.
                            var s = sToken.ToObject<AutoCompleteStep>();
                            if (s != null && s.Type == "move" && sToken["Move"] != null)
                            {
                                s.Move = NotationToMove(sToken["Move"]!.ToString());
                            }
                            if (s != null)
                            {
                                turn.Steps.Add(s);
                            }
                        }
                    }
                    return turn;
                case MoveTypes.Shuffle:
                case MoveTypes.SetupTable:
                case MoveTypes.SortBoardLocations:
                case MoveTypes.MoveCardAction:
                case MoveTypes.MultiAction:
                case MoveTypes.CustomAction:
                case MoveTypes.PassTurn:
                case MoveTypes.GameStart:
                case MoveTypes.GameOver:
                // Card moves of every origin (player, other player, autoplay, deal, auto-complete
                // steps, flips and reveals) are plain Moves too.
                case MoveTypes.UserCardMove_Legacy: case MoveTypes.OtherPlayerMove: case MoveTypes.AutoPlayCardMove:
                case MoveTypes.DistributeCardMove: case MoveTypes.UserCardMoveDoubleClick: case MoveTypes.UserCardMove:
                case MoveTypes.ReorderCards: case MoveTypes.AutoComplete: case MoveTypes.AutoCompleteFromPile:
                case MoveTypes.MoveCardsFromPileToPile: case MoveTypes.FlipCard: case MoveTypes.AssignToComponent:
                case MoveTypes.Extended: case MoveTypes.ExecuteRule: case MoveTypes.Core: case MoveTypes.Transfer:
                case MoveTypes.GRAB: case MoveTypes.ACTION_CLIENT: case MoveTypes.ViewFace:
                    // All of these share the general Move shape and have no dedicated class.
                    return JsonConvert.DeserializeObject<Move>(movePayload);
                case MoveTypes.AddComponentMove:
                    return JsonConvert.DeserializeObject<AddComponentMove>(movePayload);
                case MoveTypes.Setting:
                    return JsonConvert.DeserializeObject<SettingsMove>(movePayload);
                case MoveTypes.SetZonePlugins:
                    return JsonConvert.DeserializeObject<SetZonePluginsMove>(movePayload);
                case MoveTypes.WidgetOp:
                    return JsonConvert.DeserializeObject<WidgetOpMove>(movePayload);
                default:
                    // Thrown so that the catch below logs it together with the payload text and
                    // returns null, the same as for malformed JSON.
                    throw new JsonSerializationException($"Unknown MoveType: {moveBase.MoveType}");
            }
        }
        catch (Exception ex)
        {
            LogWarning($"Failed to deserialize move from JSON: {movePayload}. Error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Restricts "$type" resolution to the model and rule engine assemblies.
    /// </summary>
    private sealed class ModelTypesBinder : ISerializationBinder
    {
        /// <summary>
        /// A single shared default binder does the actual name-to-type lookup, and this wrapper
        /// only filters the result.
        /// </summary>
        private static readonly DefaultSerializationBinder Inner = new DefaultSerializationBinder();

        public Type BindToType(string? assemblyName, string typeName)
        {
            var type = Inner.BindToType(assemblyName, typeName);
            // Only types from the assembly declaring ManipulationCommand or from this codec's
            // assembly are accepted. Any other "$type" stops deserialization, which
            // ExtractAndDecodeManipulationCommand then logs and turns into null.
            if (type.Assembly != typeof(ManipulationCommand).Assembly && type.Assembly != typeof(TurnPayloadCodec).Assembly)
                throw new JsonSerializationException($"Type not allowed: {typeName}");
            return type;
        }

        public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
        {
            // Serialization names are passed through unchanged, because the check only matters
            // when reading.
            Inner.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}

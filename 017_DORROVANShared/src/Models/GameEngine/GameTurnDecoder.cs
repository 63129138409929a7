/*
 * Turns rule-engine game turns into display records. Each turn's payload string is first tested as
 * a command (a JSON object text with a "Type" or "CommandType" key) or, failing that, as a card
 * move. It then gets a one-line preview through ParseCommandJson, CreateCommandPreview and the
 * card and location formatters, and an indented JSON body from ProcessGameTurnPayload. Almost
 * every parse sits in a catch that falls back to a plainer string, so malformed payloads give
 * placeholder text instead of exceptions. The class keeps no state of its own, and every method is
 * static and works only on its arguments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;

namespace DORROVAN.Shared.Models.GameEngine
{
    public static class GameTurnDecoder
    {
        /// <summary>
        /// Result of Decode for one turn. The string fields start empty, so the null-turn
        /// placeholder still has a non-null PayloadJson. IsCardMove is only evaluated when
        /// IsCommand is false, and IsComposite only when it is true, so IsCardMove and IsCommand
        /// are never both set.
        /// </summary>
        public class DecodedGameTurn
        {
            /// <summary>
            /// Position passed in by the caller (the list index in DecodeAll), not a value read
            /// from the turn.
            /// </summary>
            public int TurnIndex;
            public string Author = string.Empty;
            public string PayloadPreview = string.Empty;
            public string PayloadJson = string.Empty;
            public bool IsCommand;
            public bool IsComposite;
            public bool IsCardMove;
        }

        /// <summary>
        /// Flags are computed first because the preview needs to know whether the command is
        /// composite, while PayloadJson is built separately from the whole turn.
        /// </summary>
        public static DecodedGameTurn Decode(Rule_Engine_GameTurn turn, int turnIndex)
        {
            // A null turn gets author "?", all flags false and an empty PayloadJson, so a list
            // with null entries still decodes one record per slot.
            if (turn == null)
            {
                return new DecodedGameTurn
                {
                    TurnIndex = turnIndex,
                    Author = "?",
                    PayloadPreview = "null turn",
                };
            }

            bool isCommand = IsCommandPayload(turn.Payload);
            bool isComposite = false;
            bool isCardMove = false;

            if (isCommand)
            {
                try
                {
                    // ParseCommandJson supplies the CommandType that IsCompositeCommandPayload
                    // checks before it does any base64 work.
                    CommandInfo commandInfo = ParseCommandJson(turn.Payload);
                    isComposite = IsCompositeCommandPayload(turn.Payload, commandInfo);
                }
                catch
                {
                    // ignore parse failures
                }
            }
            else
            {
                // The card-move test runs only for payloads that are not commands.
                isCardMove = IsCardMovePayload(turn.Payload);
            }

            return new DecodedGameTurn
            {
                TurnIndex = turnIndex,
                Author = GetCleanUsername(turn.Author),
                PayloadPreview = GetGameTurnPayloadPreview(turn.Payload, isComposite),
                PayloadJson = ProcessGameTurnPayload(turn),
                IsCommand = isCommand,
                IsComposite = isComposite,
                IsCardMove = isCardMove,
            };
        }

        /// <summary>
        /// A null list gives an empty list. Indices are zero-based positions, and null entries
        /// become the placeholder record.
        /// </summary>
        public static List<DecodedGameTurn> DecodeAll(List<Rule_Engine_GameTurn>? turns)
=> turns == null ? new List<DecodedGameTurn>() : turns.Select((t, i) => Decode(t, i)).ToList();

        #region Helpers

        /// <summary>
        /// Command fields filled by ParseCommandJson. Because this is a struct it is copied on
        /// assignment, which is why ExtractCommandDataProperties takes it by ref.
        /// </summary>
        public struct CommandInfo
        {
            public string DisplayName;
            public string ShortInfo;
            public string CommandType;
            public string HumanDescription;
            /// <summary>
            /// Decoded CommandData properties keyed by name, as Json.NET produced them for
            /// Dictionary&lt;string, object&gt;: JSON arrays stay JArray, which the SubCommandsData
            /// and ComponentGuids checks rely on. It holds "RawData" when the data could not be
            /// decoded.
            /// </summary>
            public Dictionary<string, object> CommandData;
            /// <summary>
            /// Stays DateTime.Now when the payload has no Timestamp or it does not parse.
            /// </summary>
            public DateTime Timestamp;
            public string UserID;
            public string CommandGuid;
        }

        /// <summary>
        /// A null or empty author gives "Unknown". The prefix match is case-sensitive and needs the
        /// single space, so "player: abc" becomes "Player-abc" while "Player:abc" is returned
        /// unchanged.
        /// </summary>
        public static string GetCleanUsername(string? author)
        {
            if (string.IsNullOrEmpty(author))
                return "Unknown";

            if (author.StartsWith("player: "))
            {
                var guidPart = author.Substring("player: ".Length);
                return $"Player-{guidPart}";
            }

            return author;
        }

        /// <summary>
        /// A text test only, with no parse: "  {\"Type\":1}" counts as a command after trimming,
        /// and a key named "Type" at any depth also matches. Invalid JSON can therefore pass.
        /// </summary>
        public static bool IsCommandPayload(string? payload)
        {
            if (string.IsNullOrEmpty(payload))
                return false;

            payload = payload.Trim();
            return payload.StartsWith("{") && (payload.Contains("\"Type\"") || payload.Contains("\"CommandType\""));
        }

        /// <summary>
        /// Needs a top-level MoveType that converts to int and is one of 2, 3, 4, 5 or 7. Non-JSON
        /// text, a JSON array or a non-numeric MoveType throws inside the try and gives false.
        /// </summary>
        public static bool IsCardMovePayload(string? payload)
        {
            if (string.IsNullOrEmpty(payload))
                return false;

            try
            {
                dynamic? gameData = JsonConvert.DeserializeObject(payload);
                if (gameData?.MoveType != null)
                {
                    int moveType = (int)gameData.MoveType;
                    return moveType == 7 || moveType == 2 || moveType == 3 || moveType == 4 || moveType == 5;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True when the command type is CompositeCommand directly. For an EditCommand, the outer
        /// CommandData is base64-decoded to UTF-8 JSON and that inner object's CommandType is
        /// checked. Any decode or parse failure gives false.
        /// </summary>
        public static bool IsCompositeCommandPayload(string payload, CommandInfo commandInfo)
        {
            if (commandInfo.CommandType == "CompositeCommand")
                return true;

            if (commandInfo.CommandType == "EditCommand")
            {
                try
                {
                    dynamic? json = JsonConvert.DeserializeObject(payload);
                    if (json?.CommandData != null)
                    {
                        // For a string token this is the raw text. An object token renders as JSON
                        // text, which fails base64 decoding and is caught.
                        string b64 = json.CommandData.ToString();
                        try
                        {
                            var rawBytes = System.Convert.FromBase64String(b64);
                            var actualJson = System.Text.Encoding.UTF8.GetString(rawBytes);
                            dynamic? editObj = JsonConvert.DeserializeObject(actualJson);
                            if (editObj?.CommandType?.ToString() == "CompositeCommand")
                                return true;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the decoded UTF-8 text only when the top-level "Type" is "EditCommand" and
        /// CommandData is a non-empty string. Any other shape, bad base64 or non-JSON input returns
        /// "", which callers treat as "not an edit command".
        /// </summary>
        public static string ExtractAndDecodeEditCommand(string payload)
        {
            try
            {
                var anonymousTemplate = new { Type = "", CommandData = "", Timestamp = "", UserID = "" };
                var deserialized = JsonConvert.DeserializeAnonymousType(payload, anonymousTemplate);

                if (deserialized?.Type == "EditCommand" && !string.IsNullOrEmpty(deserialized.CommandData))
                {
                    var bytes = System.Convert.FromBase64String(deserialized.CommandData);
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Tries, in order: the decoded EditCommand text, a card move reshaped to Type/Data, any
        /// other JSON re-indented, text containing FunctionUID returned as is, and finally a "Raw"
        /// wrapper. A null turn serializes as "null", and an empty payload serializes the whole
        /// turn.
        /// </summary>
        public static string ProcessGameTurnPayload(Rule_Engine_GameTurn? gameTurn)
        {
            if (gameTurn == null || string.IsNullOrEmpty(gameTurn.Payload))
                return JsonConvert.SerializeObject(gameTurn, Formatting.Indented);

            try
            {
                string decodedCommand = ExtractAndDecodeEditCommand(gameTurn.Payload);
                if (!string.IsNullOrEmpty(decodedCommand))
                    return decodedCommand;

                try
                {
                    // Parsed once to confirm the payload is JSON. Non-JSON text throws and drops
                    // to the raw branches below.
                    object? outer = JsonConvert.DeserializeObject(gameTurn.Payload);
                    if (outer != null)
                    {
                        if (IsCardMovePayload(gameTurn.Payload))
                        {
                            var move = JsonConvert.DeserializeObject<Move>(gameTurn.Payload);
                            if (move != null)
                            {
                                // Keeps only MoveType, Cards, Source and Destination of the move
                                // under a "CardMove" type tag.
                                var result = new
                                {
                                    Type = "CardMove",
                                    Data = new
                                    {
                                        MoveType = move.MoveType,
                                        Cards = move.Cards,
                                        Source = move.Source,
                                        Destination = move.Destination,
                                    },
                                };

                                return JsonConvert.SerializeObject(result, Formatting.Indented);
                            }
                        }

                        // Covers JSON that is not a card move, or a card move that deserialized to
                        // null; only the whitespace changes.
                        return JsonConvert.SerializeObject(outer, Formatting.Indented);
                    }
                }
                catch
                {
                }

                // Reached only when the payload failed to parse or parsed to null.
                if (gameTurn.Payload.Contains("FunctionUID"))
                    return gameTurn.Payload;

                // Non-JSON text is wrapped so PayloadJson is always JSON, with the author nested
                // as GuidString.
                var outer2 = new { Author = new { GuidString = gameTurn.Author }, Type = "Raw", Payload = gameTurn.Payload };
                return JsonConvert.SerializeObject(outer2, Formatting.Indented);
            }
            catch
            {
                return JsonConvert.SerializeObject(gameTurn, Formatting.Indented);
            }
        }

        /// <summary>
        /// Composite commands are summarized by their SubCommandsData count: three entries give
        /// "CompositeCommand (3 operations)". Without that array, or on any exception, the result
        /// is plain "CompositeCommand".
        /// </summary>
        public static string GetGameTurnPayloadPreview(string? payload, bool isCompositeCommand)
        {
            if (string.IsNullOrEmpty(payload))
                return "Empty payload";

            if (isCompositeCommand)
            {
                try
                {
                    var commandInfo = ParseCommandJson(payload);
                    // ParseCommandJson always creates the dictionary, so ContainsKey cannot hit a
                    // null here.
                    if (commandInfo.CommandData.ContainsKey("SubCommandsData"))
                    {
                        var subCommandsData = commandInfo.CommandData["SubCommandsData"] as JArray;
                        if (subCommandsData != null)
                            return $"CompositeCommand ({subCommandsData.Count} operations)";
                    }

                    return "CompositeCommand";
                }
                catch
                {
                    return "CompositeCommand";
                }
            }

            return GetEnhancedPayloadPreview(payload);
        }

        /// <summary>
        /// Looks for a base64 EditCommand either inside a wrapper's Payload property or in the
        /// payload itself. When one decodes, that inner command is previewed. Otherwise
        /// GetPayloadPreview gives the card-move text or truncated raw text.
        /// </summary>
        private static string GetEnhancedPayloadPreview(string? payload)
        {
            if (string.IsNullOrEmpty(payload))
                return "Empty payload";

            try
            {
                var processedPayload = ProcessPayloadForPreview(payload);
                if (!string.IsNullOrEmpty(processedPayload))
                {
                    var commandInfo = ParseCommandJson(processedPayload);
                    return CreateCommandPreview(commandInfo);
                }
            }
            catch
            {
            }

            return GetPayloadPreview(payload);
        }

        private static string? ProcessPayloadForPreview(string? payload)
        {
            try
            {
                // Non-JSON text, or JSON that is not an object, makes the dynamic member access
                // throw, and the method returns null.
                dynamic? outer = JsonConvert.DeserializeObject(payload);
                // When a Payload property exists, only it is searched; the outer text is not tried
                // as an edit command.
                if (outer?.Payload != null)
                    return ExtractAndDecodeEditCommand((string)outer.Payload.ToString());

                return ExtractAndDecodeEditCommand(payload);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Card moves are detected by text before parsing. Any other payload longer than 100
        /// characters is cut to its first 97 plus "...", giving exactly 100; one of 100 characters
        /// or fewer is returned whole.
        /// </summary>
        public static string GetPayloadPreview(string? payload)
        {
            if (string.IsNullOrEmpty(payload))
                return "Empty payload";

            try
            {
                // The keys may appear anywhere in the text, but the lookups below read only
                // top-level properties. If one is missing, or the text is not a JSON object, the
                // code falls through to truncation.
                if (payload.Contains("\"Cards\"") && payload.Contains("\"Source\"") && payload.Contains("\"Destination\""))
                {
                    var gameObj = JsonConvert.DeserializeObject<JObject>(payload);
                    var cards = gameObj?["Cards"];
                    var source = gameObj?["Source"];
                    var destination = gameObj?["Destination"];

                    if (cards != null && source != null && destination != null)
                    {
                        var cardInfo = FormatCardInfoFromJson(cards);
                        var sourceStr = FormatLocationFromJson(source);
                        var destStr = FormatLocationFromJson(destination);
                        return $"Card Move: {cardInfo} from {sourceStr} -> {destStr}";
                    }
                }
            }
            catch
            {
            }

            return payload.Length > 100 ? payload.Substring(0, 97) + "..." : payload;
        }

        /// <summary>
        /// Starts from defaults and fills in what the JSON provides. "CommandType" wins over "Type"
        /// when both exist. An object with neither key becomes "Legacy Command". A parse failure
        /// keeps CommandType "Unknown" and marks the display as "Parse Error".
        /// </summary>
        public static CommandInfo ParseCommandJson(string jsonData)
        {
            var info = new CommandInfo
            {
                DisplayName = "JSON Command",
                ShortInfo = "Network Command",
                CommandType = "Unknown",
                HumanDescription = "",
                CommandData = new Dictionary<string, object>(),
                Timestamp = DateTime.Now,
                UserID = "",
                CommandGuid = "",
            };

            try
            {
                var jsonObj = JsonConvert.DeserializeObject<JObject>(jsonData);
                if (jsonObj == null)
                {
                    info.CommandType = "Legacy Command";
                    info.DisplayName = "Legacy Command";
                    info.ShortInfo = "Legacy Format";
                    return info;
                }

                var commandTypeToken = jsonObj["CommandType"] ?? jsonObj["Type"];
                if (commandTypeToken != null)
                {
                    info.CommandType = commandTypeToken.ToString();
                    info.HumanDescription = jsonObj["HumanDescription"]?.ToString() ?? "";
                    info.CommandGuid = jsonObj["CommandGuid"]?.ToString() ?? "";
                    info.UserID = jsonObj["UserID"]?.ToString() ?? "";

                    var timestampToken = jsonObj["Timestamp"];
                    // An unparsable timestamp is ignored, leaving the DateTime.Now default.
                    if (timestampToken != null && DateTime.TryParse(timestampToken.ToString(), out DateTime timestamp))
                        info.Timestamp = timestamp;

                    var commandDataToken = jsonObj["CommandData"];
                    if (commandDataToken != null)
                    {
                        // String-valued CommandData may be JSON text or base64, so it is decoded
                        // below. An object or array token is copied directly.
                        object rawData = commandDataToken.Type == JTokenType.String ? commandDataToken.ToString() : commandDataToken;

                        if (rawData is string strData)
                        {
                            try
                            {
                                // First read the string as JSON text. If that throws, read it as
                                // base64 of UTF-8 JSON. If both fail, store the text under
                                // "RawData".
                                dynamic? parsed = JsonConvert.DeserializeObject(strData);
                                ExtractCommandDataProperties(parsed, ref info);
                            }
                            catch
                            {
                                try
                                {
                                    var decodedBytes = System.Convert.FromBase64String(strData);
                                    dynamic? decoded = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(decodedBytes));
                                    ExtractCommandDataProperties(decoded, ref info);
                                }
                                catch
                                {
                                    info.CommandData["RawData"] = strData;
                                }
                            }
                        }
                        else
                        {
                            ExtractCommandDataProperties(rawData, ref info);
                        }
                    }

                    // Runs after CommandData is filled because the display name reads NewValue and
                    // SubCommandsData from it.
                    info.DisplayName = CreateFallbackDisplayName(info);
                    info.ShortInfo = !string.IsNullOrEmpty(info.HumanDescription) ? info.HumanDescription : info.CommandType;
                }
                else
                {
                    info.CommandType = "Legacy Command";
                    info.DisplayName = "Legacy Command";
                    info.ShortInfo = "Legacy Format";
                }
            }
            catch
            {
                // CommandType stays "Unknown", CommandData stays empty and Timestamp stays
                // DateTime.Now.
                info.DisplayName = "Parse Error";
                info.ShortInfo = "Error";
            }

            return info;
        }

        /// <summary>
        /// Round-trips the value through JSON text so a JObject, a JToken or a plain object all
        /// become string-keyed entries. An array or scalar cannot convert to a dictionary and is
        /// silently ignored. Existing keys are overwritten.
        /// </summary>
        private static void ExtractCommandDataProperties(dynamic? commandData, ref CommandInfo info)
        {
            if (commandData == null)
                return;

            try
            {
                dynamic dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(commandData));
                foreach (var item in dict)
                {
                    info.CommandData[item.Key] = item.Value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A HumanDescription of up to 50 characters is used verbatim. Otherwise the type's display
        /// name is joined with its key detail: UpdateDeckCardCount with NewValue 12 gives "Change
        /// Card Count - -&gt; 12 cards".
        /// </summary>
        public static string CreateCommandPreview(CommandInfo info)
        {
            if (string.IsNullOrEmpty(info.CommandType))
                return "Unknown command";

            if (!string.IsNullOrEmpty(info.HumanDescription) && info.HumanDescription.Length <= 50)
                return info.HumanDescription;

            string commandType = GetCommandTypeDisplayName(info.CommandType);
            string keyDetails = GetCommandKeyDetails(info);

            if (!string.IsNullOrEmpty(keyDetails))
                commandType = commandType + " - " + keyDetails;

            return commandType;
        }

        /// <summary>
        /// HumanDescription wins. A pad rename with NewValue "Alpha" gives "Rename Pad: \"Alpha\"",
        /// and a CompositeCommand with a SubCommandsData array of 4 gives "Composite (4
        /// operations)". Other types return the raw type string.
        /// </summary>
        public static string CreateFallbackDisplayName(CommandInfo info)
        {
            if (!string.IsNullOrEmpty(info.HumanDescription))
                return info.HumanDescription;

            switch (info.CommandType)
            {
                case "UpdateLandingPadName":
                    if (info.CommandData.ContainsKey("NewValue"))
                        return $"Rename Pad: {FormatValue(info.CommandData["NewValue"])}";
                    return "Rename Landing Pad";
                case "CompositeCommand":
                    if (info.CommandData.ContainsKey("SubCommandsData"))
                    {
                        var subCommandsData = info.CommandData["SubCommandsData"] as JArray;
                        if (subCommandsData != null)
                            return $"Composite ({subCommandsData.Count} operations)";
                    }
                    return "Composite Command";
                default:
                    return info.CommandType;
            }
        }

        /// <summary>
        /// Unlisted types have every "Update", "Component" and "_" removed case-sensitively, so
        /// "UpdateComponentScale" becomes "Scale".
        /// </summary>
        public static string GetCommandTypeDisplayName(string? commandType)
        {
            if (string.IsNullOrEmpty(commandType))
                return "Unknown";

            return commandType switch
            {
                "Reshape_Component_Pad" => "Reshape Pad",
                "AddComponent" => "Add Component",
                "UpdateComponentName" => "Rename Component",
                "UpdateProjectName" => "Rename Project",
                "UpdateCardsRotation" => "Rotate Cards",
                "UpdateVectorBetweenCardsX" or "UpdateVectorBetweenCardsY" => "Adjust Card Spacing",
                "UpdateFirstCardPosition" => "Move First Card",
                "UpdateDeckCardCount" => "Change Card Count",
                "GameManipulation" => "Game Action",
                "CardMove" => "Card Move",
                _ => commandType.Replace("Update", "").Replace("Component", "").Replace("_", " "),
            };
        }

        /// <summary>
        /// Type-specific details come first, and the CardMove case returns its preview directly. A
        /// case whose keys are missing, or an unlisted type, falls through to the ComponentGuids
        /// count. When nothing applies the result is "".
        /// </summary>
        public static string GetCommandKeyDetails(CommandInfo info)
        {
            try
            {
                switch (info.CommandType)
                {
                    case "Reshape_Component_Pad":
                        if (info.CommandData.ContainsKey("NewValue") && info.CommandData.ContainsKey("PreviousValue"))
                            return "Pad bounds";
                        break;
                    case "AddComponent":
                        if (info.CommandData.ContainsKey("ComponentName"))
                            return $"'{info.CommandData["ComponentName"]}'";
                        if (info.CommandData.ContainsKey("PrefabName"))
                            return $"'{info.CommandData["PrefabName"]}'";
                        break;
                    case "UpdateComponentName":
                    case "UpdateProjectName":
                        if (info.CommandData.ContainsKey("NewValue"))
                        {
                            string? newName = info.CommandData["NewValue"]?.ToString();
                            // Names longer than 20 characters give no detail and fall through to
                            // the ComponentGuids check.
                            if (!string.IsNullOrEmpty(newName) && newName.Length <= 20)
                                return "-> '" + newName + "'";
                        }
                        break;
                    case "UpdateCardsRotation":
                        if (info.CommandData.ContainsKey("NewValue"))
                        {
                            // NewValue 90 gives "-> 90.0 deg"; a non-numeric value gives no
                            // detail.
                            if (float.TryParse(info.CommandData["NewValue"]?.ToString(), out float rotation))
                                return $"-> {rotation:F1} deg";
                        }
                        break;
                    case "UpdateDeckCardCount":
                        if (info.CommandData.ContainsKey("NewValue"))
                        {
                            if (int.TryParse(info.CommandData["NewValue"]?.ToString(), out int count))
                                return $"-> {count} cards";
                        }
                        break;
                    case "GameManipulation":
                        if (info.CommandData.ContainsKey("FunctionUID"))
                        {
                            string? functionUID = info.CommandData["FunctionUID"]?.ToString();
                            if (!string.IsNullOrEmpty(functionUID))
                                return functionUID;
                        }
                        break;
                    case "CardMove":
                        return FormatCardMovePreview(info);
                }

                if (info.CommandData.ContainsKey("ComponentGuids"))
                {
                    var guidsArray = info.CommandData["ComponentGuids"] as JArray;
                    if (guidsArray != null)
                        return $"{guidsArray.Count} component(s)";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Only 1, 11, 12 and 13 become letters; any other rank, including 0 or 10, is printed as
        /// its number.
        /// </summary>
        public static string GetCardRankName(int rank)
        {
            return rank switch
            {
                1 => "A",
                11 => "J",
                12 => "Q",
                13 => "K",
                _ => rank.ToString(),
            };
        }

        public static string GetCardSuitSymbol(int suit) => CardSuit.ToLetter(suit);

        /// <summary>
        /// Any MoveTypes value not listed shows as the generic "Card Move".
        /// </summary>
        public static string GetMoveTypeDisplayName(MoveTypes moveType)
        {
            return moveType switch
            {
                MoveTypes.MOVETYPE_USER => "User Card Move",
                MoveTypes.MOVETYPE_OTHER => "Other Player Move",
                MoveTypes.MOVETYPE_AUTO => "Auto Play Move",
                MoveTypes.MOVETYPE_DEAL => "Distribute Cards",
                MoveTypes.MOVETYPE_DBLCLICK => "Double-Click Move",
                _ => "Card Move",
            };
        }

        /// <summary>
        /// DisplayName wins. A card whose OtherAttributes is set and not "{}" shows a numeric
        /// "(rank,suit)" pair. Otherwise it shows the rank name followed by the suit text, so rank
        /// 12 begins with "Q".
        /// </summary>
        public static string FormatSingleCard(Card card)
        {
            if (!string.IsNullOrEmpty(card.DisplayName))
                return card.DisplayName;

            if (!string.IsNullOrEmpty(card.OtherAttributes) && card.OtherAttributes != "{}")
                return $"({CardIdentity.RankOf(card)},{CardIdentity.SuitOf(card)})";

            return GetCardRankName(CardIdentity.RankOf(card)) + GetCardSuitSymbol(CardIdentity.SuitOf(card));
        }

        /// <summary>
        /// One to three cards are listed in full. Four or more give the count with the first and
        /// last card: five cards give "5 cards (X to Y)".
        /// </summary>
        public static string FormatCardInfo(List<Card>? cards)
        {
            if (cards == null || cards.Count == 0)
                return "No cards";

            if (cards.Count == 1)
                return FormatSingleCard(cards[0]);
            if (cards.Count <= 3)
                return string.Join(", ", cards.Select(c => FormatSingleCard(c)));

            return $"{cards.Count} cards ({FormatSingleCard(cards[0])} to {FormatSingleCard(cards[cards.Count - 1])})";
        }

        /// <summary>
        /// Mirrors FormatSingleCard on raw JSON. A missing Rank or Suit counts as 0, and a
        /// non-integer value throws, which FormatCardInfoFromJson turns into "Cards".
        /// </summary>
        private static string FormatSingleCardFromJson(JToken card)
        {
            string? displayName = card["DisplayName"]?.ToString();
            if (!string.IsNullOrEmpty(displayName))
                return displayName;

            var otherAttributes = card["OtherAttributes"]?.ToString();
            int rank = (int)(card["Rank"] ?? (JToken)0);
            int suit = (int)(card["Suit"] ?? (JToken)0);

            if (!string.IsNullOrEmpty(otherAttributes) && otherAttributes != "{}")
                return $"({rank},{suit})";

            return GetCardRankName(rank) + GetCardSuitSymbol(suit);
        }

        /// <summary>
        /// Takes object because CommandData values are untyped. Anything other than a non-empty
        /// JArray gives "No cards". Four or more cards list the first three and then the count: six
        /// cards give "a, b, c ... (6 cards)".
        /// </summary>
        public static string FormatCardInfoFromJson(object? cardsJson)
        {
            if (cardsJson == null)
                return "No cards";

            try
            {
                var cardsArray = cardsJson as JArray;
                if (cardsArray == null || cardsArray.Count == 0)
                    return "No cards";

                if (cardsArray.Count == 1)
                    return FormatSingleCardFromJson(cardsArray[0]);
                if (cardsArray.Count <= 3)
                    return string.Join(", ", cardsArray.Select(c => FormatSingleCardFromJson(c)));

                var firstThree = cardsArray.Take(3).Select(c => FormatSingleCardFromJson(c)).ToList();
                return $"{string.Join(", ", firstThree)} ... ({cardsArray.Count} cards)";
            }
            catch
            {
                return "Cards";
            }
        }

        /// <summary>
        /// SequenceIndex is shown one-based and GroupIndex as is. A non-zero container is appended:
        /// container 2, group 1, sequence 0 gives "Group 1 1 (Site 2)".
        /// </summary>
        public static string FormatLocationReadable(CardLocation location)
        {
            string friendlyIndex = $"Group {location.GroupIndex} {location.SequenceIndex + 1}";
            if (location.ContainerIndex != 0)
                return $"{friendlyIndex} (Site {location.ContainerIndex})";

            return friendlyIndex;
        }

        /// <summary>
        /// Anything but a JObject gives "Unknown". Missing indices count as 0, and a non-integer
        /// index throws and also gives "Unknown".
        /// </summary>
        public static string FormatLocationFromJson(object? locationJson)
        {
            if (locationJson == null)
                return "Unknown";

            try
            {
                var locationObj = locationJson as JObject;
                if (locationObj == null)
                    return "Unknown";

                int container = (int)(locationObj["ContainerIndex"] ?? (JToken)0);
                int group = (int)(locationObj["GroupIndex"] ?? (JToken)0);
                int sequence = (int)(locationObj["SequenceIndex"] ?? (JToken)0);

                var location = new CardLocation { ContainerIndex = container, GroupIndex = group, SequenceIndex = sequence };
                return FormatLocationReadable(location);
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Combines readable strings with the raw Source and Destination locations. Null Cards give
        /// CardCount 0, a null CardDetails and "No cards" in the summary.
        /// </summary>
        public static string FormatCardMoveAsJson(Move move)
        {
            string result = GetMoveTypeDisplayName(move.MoveType);
            string cardDescription = FormatCardInfo(move.Cards);
            string readableSource = FormatLocationReadable(move.Source);
            string readableDest = FormatLocationReadable(move.Destination);

            var jsonObj = new
            {
                MoveType = result,
                Cards = cardDescription,
                From = readableSource,
                To = readableDest,
                Summary = $"{cardDescription} from {readableSource} to {readableDest}",
                Details = new
                {
                    CardCount = move.Cards?.Count ?? 0,
                    Source = move.Source,
                    Destination = move.Destination,
                    CardDetails = move.Cards?.Select(c => FormatSingleCard(c) + " (" + (c.IsFaceUp ? "Face Up" : "Face Down") + ")").ToList(),
                },
            };

            return JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
        }

        /// <summary>
        /// A missing key passes null on, so the text reads "No cards" or "Unknown" for that part
        /// instead of failing.
        /// </summary>
        private static string FormatCardMovePreview(CommandInfo info)
        {
            try
            {
                var cards = info.CommandData.ContainsKey("Cards") ? info.CommandData["Cards"] : null;
                var source = info.CommandData.ContainsKey("Source") ? info.CommandData["Source"] : null;
                var destination = info.CommandData.ContainsKey("Destination") ? info.CommandData["Destination"] : null;

                var cardStr = FormatCardInfoFromJson(cards);
                var sourceStr = FormatLocationFromJson(source);
                var destStr = FormatLocationFromJson(destination);

                return $"{cardStr} from {sourceStr} -> {destStr}";
            }
            catch
            {
                return "Card move";
            }
        }

        /// <summary>
        /// Strings are wrapped in double quotes so rename previews show the exact new value. Null
        /// becomes the text "null".
        /// </summary>
        private static string FormatValue(object? value)
        {
            if (value == null)
                return "null";

            if (value is string str)
                return $"\"{str}\"";

            return value.ToString() ?? "null";
        }

        #endregion
    }
}

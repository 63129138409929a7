/*
 * Converts server turn and player lists into rule engine records, one output per input in the same
 * order. Index, uid, player and timestamp fields are copied across unchanged.
 */
using System.Collections.Generic;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Models;
using Newtonsoft.Json;

namespace lanrovel.lib.GameEngine;

internal static class ServerToRules
{
    public static List<Rule_Engine_GameTurn> Turns(List<IValidTurn> turns)
    {
        var dest = new List<Rule_Engine_GameTurn>(turns.Count);
        foreach (var turn in turns)
        {
            // Uses default Newtonsoft settings, so null members of the payload are written as
            // explicit nulls.
            string payload = JsonConvert.SerializeObject(turn.Payload);
            dest.Add(new Rule_Engine_GameTurn(turn.TurnIndex, turn.TurnUid, payload, turn.PlayerUid, turn.Timestamp));
        }
        return dest;
    }

    public static List<Rule_Engine_Player> Players(List<GamePlayer> players)
    {
        var dest = new List<Rule_Engine_Player>(players.Count);
        foreach (var player in players)
        {
            dest.Add(new Rule_Engine_Player(player.Index, player.Username, player.Uid));
        }
        return dest;
    }
}

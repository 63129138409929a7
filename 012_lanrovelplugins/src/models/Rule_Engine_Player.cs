using System;

namespace lanrovel.plugins.models;

[Serializable]
/// <summary>
/// Represents a player
/// </summary>
public sealed class Rule_Engine_Player
{
    public Rule_Engine_Player()
    { 
        // An index of -1 with empty strings marks a player that has not been given a seat yet.
        PlayerIndex = -1;
        Name = "";
        PlayerUid = "";
    }

    public Rule_Engine_Player(int playerIndex, string name, string playerUid)
    {
        // No check is made here, so any index, including a negative one, is accepted.
        PlayerIndex = playerIndex;
        Name = name;
        PlayerUid = playerUid;
    }

    // Player index (site number)
    public int PlayerIndex { get;  
         set ; }

    // player name
    public string Name {get;  
         set ; }

    // player UID 
    public string PlayerUid { get; 
         set ; }
}

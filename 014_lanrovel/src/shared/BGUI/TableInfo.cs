using System;
using System.Collections.Generic;

namespace lanrovel.shared.BGUI
{
    /// <summary>
    /// Table read model; only PlayfieldName and PlayfieldUid have defaults, and ClientActivated and
    /// CreatorControlledJoins are the only settable members.
    /// </summary>
    public interface ITableInfo
    {
        /// <summary>
        /// The name of the playfield the game was launched on. Default
        /// implementation returns an empty string.
        /// </summary>
        string PlayfieldName { get => ""; }

        /// <summary>
        /// The catalog uid of the playfield the game was launched on. Default
        /// implementation returns an empty string.
        /// </summary>
        string PlayfieldUid { get => ""; }

        string Name { get; }
        string Uid { get; }
        string CreatorId { get; }
        string GameUid { get; }
        string RuleEngineName { get; }
        string RuleEngineId { get; }
        string RootVersionId { get; }
        int NbPlayers { get; }
        List<UserInfo> Users { get; }
        string Status { get; }
        long CreatedAt { get; }


        /// <summary>
        /// Seed and FirstPlayer are plain values here; nothing in this interface derives them.
        /// </summary>
        ulong Seed { get; }
        int FirstPlayer { get; }
        bool ClientActivated { get; set; }
        bool CreatorControlledJoins { get; set; }
        /// <summary>True when this game's host is anonymous.</summary>
        bool AnonymousHosted { get; }

        /// <summary>
        /// Option values are untyped objects, so readers must cast them.
        /// </summary>
        Dictionary<string, object> GameOptions { get; }
    }


    /// <summary>
    /// Immutable after construction: the setters are private.
    /// </summary>
    public class UserInfo
    {
        public UserInfo(string name, string id)
        {
            Username = name;
            Id = id;
        }
        public string Username { get; private set; }
        public string Id { get; private set; }
    }

    /// <summary>Unified table model.</summary>
    public class TableInfo : ITableInfo
    {
        /// <summary>
        /// Private setter; set only through the two-argument constructor, otherwise it stays empty.
        /// </summary>
        public string Uid { get; private set; } = "";
        public string CreatorId { get; set; } = "";
        public string GameUid { get; set; } = "";
        public string RuleEngineName { get; set; } = "";
        public string RuleEngineId { get; set; } = "";
        public string RootVersionId { get; set; } = "";
        public List<UserInfo> Users { get; set; } = new List<UserInfo>();
        public string Status { get; set; } = "";

        // Override ITableInfo's PlayfieldName / PlayfieldUid default implementations.
        public string PlayfieldName { get; set; } = "";
        /// <summary>
        /// These public members take the place of the interface defaults, so they are empty until
        /// assigned.
        /// </summary>
        public string PlayfieldUid { get; set; } = "";


        /// <summary>
        /// CreatedAt is stamped in Unix seconds at construction, and Uid stays empty.
        /// </summary>
        public TableInfo(string name)
        {
            Name = name;
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            GameOptions = new Dictionary<string, object>();
        }
        /// <summary>
        /// Same as the one-argument form but fixes Uid, which cannot change afterwards.
        /// </summary>
        public TableInfo(string name, string uid)
        {
            Name = name;
            Uid = uid;
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            GameOptions = new Dictionary<string, object>();
        }

        public string Name { get; private set; }
        public int NbPlayers { get; set; }
        public long CreatedAt { get; set; }
        public ulong Seed { get; set; }
        public int FirstPlayer { get; set; }
        public bool ClientActivated { get; set; }
        public bool CreatorControlledJoins { get; set; }

        /// <summary>
        /// True when this table's host is anonymous.
        /// </summary>
        public bool AnonymousHosted { get; set; }

        /// <summary>
        /// The constructors set a fresh empty dictionary, but the public setter allows null to be
        /// assigned later.
        /// </summary>
        public Dictionary<string, object> GameOptions { get; set; }
    }
}

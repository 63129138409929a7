using System;

namespace lanrovel.shared.TablesMgr
{
    /// <summary>
    /// Thrown when a seat is assigned past the footprint of its table — e.g. a
    /// preset seat at player index 2 on a two-player table, whether preset at
    /// creation or claimed afterwards. Maps to 409 Conflict over HTTP.
    /// </summary>
    public class TableFullException : Exception
    {
        public string TableUid { get; }
        public int AssignedIndex { get; }
        public int NbPlayers { get; }

        /// <summary>
        /// For example, index 2 on a 2-player table fails, because valid indices run from 0 to
        /// NbPlayers - 1.
        /// </summary>
        public TableFullException(string tableUid, int assignedIndex, int nbPlayers) :
                base($"Table {tableUid} is full: assigned player index {assignedIndex} exceeds the {nbPlayers}-player table.")
        {
            TableUid = tableUid;
            AssignedIndex = assignedIndex;
            NbPlayers = nbPlayers;
        }
    }
}

/*
 * Moves trick cards to a container, group and sequence address, for one player, collected to a
 * specific pad, or as an asynchronous second contract phase with trump suit defaulting to -1.
 */
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.manipulators
{
    internal interface ITakeTrick
    {
        bool TakeTrick(int playerContainerIndex, int targetGroupIndex, int targetSequenceIndex, int playerIndexId = 0);

        bool CollectTricksToSpecificPad(int targetContainerIndex, int targetGroupIndex, int targetSequenceIndex);

        Task<bool> TakeContractPhase2(int targetContainerIndex, int targetGroupIndex, int targetSequenceIndex, int playerIndexId, int trumpSuit = -1);
    }
}

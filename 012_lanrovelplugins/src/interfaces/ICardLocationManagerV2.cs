using lanrovel.plugins.models;
using System.Collections.Generic;
namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// This interface addresses piles by container, group and sequence indexes, one name for each
    /// of the three coordinates.
    /// </summary>
    public interface ICardLocationManagerV2
    {
        List<Card> GetPileByAddress(int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex);
        List<Card> GetPileByAddress(ContainerAddress address);

        List<Card> GetPile(CardLocation location);

        /// <summary>
        /// Finds a container by its exact (site, group, sequence) address.
        /// </summary>
        ContainerDto? FindContainerByAddress(ContainerAddress address);

        /// <summary>
        /// Here the order is sequence, group, container, the reverse of GetPileByAddress, and only
        /// the container index has a default of 0.
        /// </summary>
        int GetCountCards(int seqId, int groupIndex, int containerIndex = 0);
        /// <summary>
        /// After this call, components that materialize later are added one by one through
        /// AddContainerFromDorrovanComponent.
        /// </summary>
        void InitializeContainersFromDorrovanComponents(List<DorrovanComponentInfo> dorrovanComponents);

        /// <summary>
        /// Adds a container for a DORROVAN component that finished materializing after
        /// <see cref="InitializeContainersFromDorrovanComponents"/> ran.
        /// </summary>
        bool AddContainerFromDorrovanComponent(DorrovanComponentInfo dorrovanComponent);
        void UpdateAllCardStates();
        /// <summary>
        /// The bool result reports whether the move succeeded, so callers should check it.
        /// </summary>
        bool RuleEngine_Internal_MoveCards(
            List<Card> cardsToMove,
            models.CardLocation source,
            models.CardLocation dest);

        /// <summary>
        /// Replace a single card in place: locate <paramref name="before"/> at
        /// <paramref name="location"/>, then overwrite its data with <paramref name="after"/>.
        /// </summary>
        bool RuleEngine_Internal_MutateCard(
            Card before,
            Card after,
            CardLocation location);
        /// <summary>
        /// As in GetCountCards, the container index defaults to 0.
        /// </summary>
        int GetGroupPileCount(int groupIndex, int containerIndex = 0);
        bool IsSameLocation(CardLocation a, CardLocation b);

        /// <summary>
        /// Checks whether a CardLocation points to a real, materialized container.
        /// </summary>
        bool IsValidLocation(CardLocation location);

        /// <summary>
        /// Replaces the cards in an existing container with the provided collection.
        /// </summary>
        bool UpdateContainerCards(ContainerAddress address, List<Card> cards);
        /// <summary>
        /// The name indicates this runs after the containers are initialized.
        /// </summary>
        void PerformCardStateSanityCheckAfterInitialize();
    }
}

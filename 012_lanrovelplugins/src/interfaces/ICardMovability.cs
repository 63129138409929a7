using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// Reports which cards in a pile the current player may move.
    /// </summary>
    public interface ICardMovability : IPlugin
    {
        /// <summary>
        /// Returns the index from which every card in <paramref name="container"/> can move.
        /// Cards before this index are not movable.
        /// Return <c>cards.Count</c> for "none movable" and <c>0</c> for "all movable".
        /// </summary>
        public int MovableFromIndex(ContainerDto container);
    }
}

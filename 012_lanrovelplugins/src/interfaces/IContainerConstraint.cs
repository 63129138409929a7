using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// Determines whether a given container can accept cards.
    /// </summary>
    public interface IContainerConstraint : IPlugin
    {
        /// <summary>
        /// Returns true if the container can accept cards (i.e., it is a valid destination).
        /// </summary>
        public bool IsValidContainer(ContainerDto container);

        /// <summary>
        /// Context-aware overload. The default ignores the context.
        /// </summary>
        public bool IsValidContainer(ContainerDto container, BoardContextForMove context)
            => IsValidContainer(container);

        /// <summary>
        /// True when this rule covers a kind of container that can exist only once per
        /// board. Default false.
        /// </summary>
        public bool IsSingleton => false;

        /// <summary>
        /// Enumeration of every (site, group, sequence) address this rule considers a valid
        /// destination. The default <c>null</c> signals "this rule cannot enumerate destinations".
        /// </summary>
        public System.Collections.Generic.List<ContainerAddress>? GetAllValidDestinations(BoardContextForMove context)
            => null;

        /// <summary>
        /// Optional human-readable reason a container is not a legal destination right now.
        /// Return null when the container is legal or this rule has no opinion about it.
        /// The default is null.
        /// </summary>
        public string? InvalidReason(ContainerDto container) => null;
    }
}

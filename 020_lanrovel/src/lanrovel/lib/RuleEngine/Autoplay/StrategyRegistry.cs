using System;
using System.Collections.Generic;
using lanrovel.plugins.interfaces;

namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>
    /// Strategy lookup by name (case-insensitive). Unknown names fall back to <see cref="RandomStrategy"/>.
    /// Register() adds a strategy under its own name.
    /// </summary>
    internal static class StrategyRegistry
    {
        /// <summary>
        /// Case-insensitive keys, so "Random" and "random" collide; a later Register replaces the
        /// earlier strategy.
        /// </summary>
        private static readonly Dictionary<string, IAutoplayStrategy> _byName = new(StringComparer.OrdinalIgnoreCase);

        static StrategyRegistry()
        {
            foreach (var strategy in new IAutoplayStrategy[] { new RandomStrategy(), new FirstLegalStrategy(), new LowestScoreStrategy(), new HighestScoreStrategy() })
                _byName[strategy.Name] = strategy;
        }

        /// <summary>
        /// Relies on RandomStrategy.Name being "random"; otherwise this throws on first use.
        /// </summary>
        public static IAutoplayStrategy Default => _byName["random"];

        /// <summary>Unknown name → <see cref="Default"/> (random).</summary>
        public static IAutoplayStrategy Get(string? name)
            => !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out var s) ? s : Default;

        /// <summary>
        /// Not synchronized, so registering while other threads call Get is unsafe.
        /// </summary>
        public static void Register(IAutoplayStrategy strategy) => _byName[strategy.Name] = strategy;

        /// <summary>
        /// A live view of the keys, so it grows as strategies are registered.
        /// </summary>
        public static IReadOnlyCollection<string> Names => _byName.Keys;
    }
}

/*
 * Pairs a game-logic component definition, a game-logic group definition and a UI definition, any
 * of which may be absent, and checks that the ones present describe the same slot. Instances come
 * only from ComponentConfigBuilder. Its With methods just record values, and Build hands them to
 * the private constructor. That constructor throws ArgumentException when the game-logic
 * definition disagrees with the group on GroupIndex, or with the UI definition on GroupIndex or
 * SequenceIndex.
 */
using System;

namespace DORROVAN.Core.Component;

internal class ComponentConfig
{
    public ComponentDefinition? GameLogicDefinition { get; private set; }
    public ComponentGroupDefinition? GameLogicGroupDefinition { get; private set; }
    
    public UIComponentDefinition? UIDefinition { get; private set; }

    /// <summary>
    /// The group definition and UI definition are never compared with each other directly, only
    /// through the game-logic definition. With that one absent, any pairing of the other two is
    /// accepted.
    /// </summary>
    private ComponentConfig(
        ComponentDefinition? gameLogicDefinition = null, 
        ComponentGroupDefinition? gameLogicGroupDefinition = null,
        UIComponentDefinition? uiDefinition = null)
    {
        GameLogicDefinition = gameLogicDefinition;
        GameLogicGroupDefinition = gameLogicGroupDefinition;
        UIDefinition = uiDefinition;

        // Validate that group indices match if both are provided
        if (gameLogicDefinition != null && gameLogicGroupDefinition != null)
        {
            if (gameLogicDefinition.GroupIndex != gameLogicGroupDefinition.GroupIndex)
                throw new ArgumentException("ComponentConfig Game logic and gameLogicGroupDefinition definitions must have matching group ids");
        }

        // Validate that group and sequence indices match if both are provided
        if (gameLogicDefinition != null && uiDefinition != null)
        {
            if (gameLogicDefinition.GroupIndex != uiDefinition.GroupIndex || gameLogicDefinition.SequenceIndex != uiDefinition.SequenceIndex)
                throw new ArgumentException("ComponentConfig Game logic and UI definitions must have matching group and sequence indices");
        }
    }

    public static ComponentConfig.ComponentConfigBuilder CreateBuilder() => new();

    public class ComponentConfigBuilder
    {
        private ComponentDefinition? _gameLogicDefinition;
        private ComponentGroupDefinition? _gameLogicGroupDefinition;
        private UIComponentDefinition? _uiDefinition;

        public ComponentConfig.ComponentConfigBuilder WithGameLogicDefinition(ComponentDefinition gameLogicDefinition)
        {
            this._gameLogicDefinition = gameLogicDefinition;
            return this;
        }

        public ComponentConfig.ComponentConfigBuilder WithGameLogicGroupDefinition(ComponentGroupDefinition gameLogicGroupDefinition)
        {
            this._gameLogicGroupDefinition = gameLogicGroupDefinition;
            return this;
        }

        public ComponentConfig.ComponentConfigBuilder WithUIDefinition(UIComponentDefinition uiDefinition)
        {
            this._uiDefinition = uiDefinition;
            return this;
        }

        /// <summary>
        /// Nothing is validated before this call. An empty builder gives a config with all three
        /// definitions null, and mismatched indices surface here as ArgumentException.
        /// </summary>
        public ComponentConfig Build()
        {
            return new ComponentConfig(_gameLogicDefinition, _gameLogicGroupDefinition, _uiDefinition);
        }
    }
}

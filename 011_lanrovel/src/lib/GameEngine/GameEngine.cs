/*
 * Adapters that let a directly hosted rule engine reach the host. DirectSystemUtils routes plugin
 * console output into an ILogger, converting the plugin's integer log level.
 * DirectRuleEngineUpdates answers rule-engine callbacks: server messages (moves, game over) go to
 * GameEngineImpl, and board, random and UI operations are forwarded to the IGameSurface.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.GameEngine;


#region DirectRuleEngineUpdates

internal class DirectSystemUtils : ISystemUtils
{
    private readonly ILogger _logger;

    public DirectSystemUtils(ILogger logger)
    {
        _logger = logger;
    }

    public void consolePrint(string output, int loglevel = 2)
    {
        // The default level 2 is logged as Warning.
        _logger.Log(PluginToLogLevel(loglevel), "Plugin: {Output}", output);
    }

    public void LogConsolePrintWithCaller(string output, int loglevel, string memberName, string filePath, int lineNumber, string playerName)
    {
        // The event id is always 0; the caller's member name travels as the EventId name.
        _logger.Log(PluginToLogLevel(loglevel), new EventId(0, memberName), "Plugin: {PlayerName}: {Output} (at {FilePath}:{LineNumber})",
                    playerName, output, filePath, lineNumber);
    }

    /// <summary>
    /// Example: 3 maps to Information; 0, 5 or any negative value falls through to Critical.
    /// </summary>
    private static LogLevel PluginToLogLevel(int pluginLogLevel) => pluginLogLevel switch
    {
        1 => LogLevel.Error,
        2 => LogLevel.Warning,
        3 => LogLevel.Information,
        4 => LogLevel.Debug,
        _ => LogLevel.Critical,
    };
}
internal sealed class DirectRuleEngineUpdates : IRuleEngineUpdates
{
    private readonly GameEngineImpl _gameEngine;
    private readonly IGameSurface _surface;

    public DirectRuleEngineUpdates(GameEngineImpl gameEngine, IGameSurface surface)
    {
        _gameEngine = gameEngine;
        _surface = surface;
    }

    public void AddComponent(string componentType, string jsonSettings)
    {
    }

    public void ExecuteCommand(string command, bool isUndo)
    {
        _surface.ExecuteCommand(command, isUndo);
    }

    public void LoadPrefabComponents()
    {
    }

    /// <summary>
    /// Always sends ledger-backed (the rule engine records each turn before sending it); as the
    /// name says, the engine call can throw, and that fault surfaces through the returned task.
    /// </summary>
    public Task SendServerMove(IStandaloneTurn standAloneTurn)
    {
        return _gameEngine.SendServerMoveOrThrow(standAloneTurn, ledgerBacked: true);
    }

    public Task SendServerGameOver() => _gameEngine.SendServerGameOver();

    /// <summary>
    /// When the surface keeps IGameSurface's defaults, queries like this return 0, false or an
    /// empty list.
    /// </summary>
    public int GetNumLandingPads(int siteIndex, int groupIndex) => _surface.GetNumLandingPads(siteIndex, groupIndex);

    public List<DeckInfo> GetDecksInformation() => _surface.GetDecksInformation();
    public void UpdateCardState(Card card, CardLocation source)
    {
    }
    public void UpdateScene(StateV2 state) => _surface.UpdateScene(state);
    public void DebugScene(StateV2 state) => _surface.DebugScene(state);
    public void ResetGameToInitialState(StateV2 originalState) => _surface.ResetGameToInitialState(originalState);
    public void SetOrderOfCardsInDeck(int deckGroupIndex, List<Card> cards)
    {
    }
    public bool MoveCard(Move move)
    {
        // Setting a new source and destination for a card
        return _surface.MoveCard(move);
    }
    /// <summary>
    /// Randomness comes from the surface, so ResetSeed and GetNextRandomNumber both act on its
    /// generator.
    /// </summary>
    public int GetNextRandomNumber() => _surface.GetNextRandomNumber();
    public void ResetSeed(int seed) => _surface.ResetSeed(seed);
    public void UpdateUIState(UIUpdate update) => _surface.UpdateUIState(update);
    /// <summary>
    /// The rule engine's V2 name maps onto the surface's unversioned method.
    /// </summary>
    public List<DorrovanComponentInfo> GetDorrovanComponentsInfoV2() => _surface.GetDorrovanComponentsInfo();
    public void SyncGameState_v2(lanrovel.plugins.models.StateV2 stateV2) => _surface.SyncGameState(stateV2);
    public void UpdateCardStateV2(lanrovel.plugins.models.Card card, lanrovel.plugins.models.ContainerAddress containerAddress)
        => _surface.UpdateCardState(card, containerAddress);


}
#endregion DirectRuleEngineUpdates

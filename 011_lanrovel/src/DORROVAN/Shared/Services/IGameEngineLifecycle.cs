/*
 * Contract for creating, exposing and shutting down a game engine, with an event for engine
 * replacement.
 */
namespace DORROVAN.Shared.Services;

public interface IGameEngineLifecycle
{
    lanrovel.shared.BGUI.IGameEngine CurrentEngine { get; }

    bool IsShuttingDown { get; }

    Task<lanrovel.shared.BGUI.IGameEngine> CreateEngineAsync();

    Task ShutdownAsync();

    bool HasConnectedPlayers();

    event Action OnEngineChanged;

    /// <summary>
    /// The default ignores sendQuit and forwards to the parameterless ShutdownAsync.
    /// </summary>
    Task ShutdownAsync(bool sendQuit) => ShutdownAsync();
}

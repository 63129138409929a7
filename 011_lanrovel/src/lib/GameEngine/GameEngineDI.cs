using Microsoft.Extensions.DependencyInjection;
using lanrovel.shared.BGUI;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// Options for the GameEngine library. Consumers (Play.TS, Play.Native) construct one of these
/// at DI registration time and register it as Singleton; the engine resolves it via IOptions at
/// construction time. Zero magic constants in the library.
/// </summary>
public class GameEngineOptions
{
    /// <summary>Command word to apply first when JSON arrives with no replay log (e.g. <c>Win</c>, <c>NewGame</c>).</summary>
    public string? InitCommand { get; set; }

    /// <summary>
    /// Headless / test mode. Library callers (test adapters, native embedding where the engine
    /// is one of several consumers) set this true to skip Avalonia-bound side effects: producing
    /// UIUpdate strings that would never be drained, etc. Avalonia clients leave it false (production).
    /// </summary>
    public bool IsTestMode { get; set; } = false;
}

/// <summary>
/// Extension methods for registering GameEngine with a host's DI container.
/// There is no renderer wiring here. Hosts install the simulation tap externally (e.g.
/// <c>ForkedListObservable&lt;StateV2&gt;.Subscribe(game.ObserveState)</c>) after
/// registering IGameEngine.
/// </summary>
public static class GameEngineServiceExtensions
{
    /// <summary>
    /// Registers a <c>IGameEngine</c> implementation with the given lifetime (singleton by default). Consumers inject
    /// <c>IGameEngine</c> (narrow surface) rather than <c>GameEngineImpl</c> (internal Avalonia-bound plumbing).
    /// Option properties (<see cref="GameEngineOptions"/>) must be registered separately.
    /// Users of the library can substitute their own <c>IGameEngine</c> by calling
    /// <c>TryAdd</c> / <c>Replace</c> after this returns.
    /// </summary>
    public static IServiceCollection AddGameEngine(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // Uses Add rather than TryAdd, so a second call registers a second descriptor; resolving
        // IGameEngine then yields the last one registered.
        services.Add(new ServiceDescriptor(
            typeof(IGameEngine),
            typeof(GameEngineImpl),
            lifetime));
        // Returns the same collection so registrations can be chained.
        return services;
    }
}

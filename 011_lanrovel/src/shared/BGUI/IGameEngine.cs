namespace lanrovel.shared.BGUI;

/// <summary>
/// One game engine session: every capability interface together, as the host registers it.
/// </summary>
public interface IGameEngine : IGameSession, IGameSetup, IGamePlay, IGameReadModel, IGameAuthoring, IGameStream
{
}

namespace DORROVAN.Shared.Services;

/// <summary>
/// Runs an action on the host's main (UI) thread.
/// </summary>
public interface IMainThreadDispatcher
{
    void Enqueue(Action action);
}

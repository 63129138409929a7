namespace lanrovel.app.BotRun;

using System.Text.Json;

// Events of one browser-started run, held in memory for the viewer to poll (oldest first; polled by
// index).

internal sealed class UiRun
{
    private readonly List<(string Name, string PayloadJson)> _events = [];
    private readonly object _lock = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();

    public UiRun(int id) => Id = id;

    public int Id { get; }

    public bool Done { get; private set; }

    public CancellationToken Stopping => _stop.Token;

    public void Stop() => _stop.Cancel();

    // Records an event. It only appends to this in-memory list — no I/O, no awaiting.
    public void Add(string name, object data)
    {
        // Serialized outside the lock so slow serialization doesn't block readers.
        string json = JsonSerializer.Serialize(data, GameReport.Json);
        lock (_lock)
        {
            _events.Add((name, json));
            // Completing the current task wakes every waiting Read, and the fresh one lets later
            // reads wait for the next event; without the swap, readers would keep getting an
            // already-completed task.
            _changed.TrySetResult();
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Finish()
    {
        lock (_lock)
        {
            Done = true;
            // The task is completed but not replaced, so after Finish every Read returns a
            // finished task.
            _changed.TrySetResult();
        }
    }

    // Events recorded since the caller last read, whether the run has finished, and a task that
    // completes when more arrive.

    public (IReadOnlyList<(string Name, string PayloadJson)> Events, bool Done, Task When) Read(int from)
    {
        lock (_lock)
            return (_events.Skip(from).ToList(), Done, _changed.Task);
    }
}

namespace DORROVAN.Shared.Data.Storage;

/// <summary>
/// Keyed store of loaded entities: AcquireAsync loads once and holds, MutateAsync changes the
/// cached instance and arms a debounced write-behind, FlushAsync writes now (DataStore&lt;T&gt;).
/// </summary>
public interface IDataStore<T> where T : class
{
    event Action<string, T, string?>? OnChanged;

    Task<T> AcquireAsync(string key);
    void Release(string key);
    Task MutateAsync(string key, Action<T> mutator, string? reason = null, TimeSpan? debounce = null);
    Task<TResult> MutateAsync<TResult>(string key, Func<T, TResult> mutator, string? reason = null, TimeSpan? debounce = null);
    T? Peek(string key);
    bool IsDirty(string key);
    bool IsCached(string key);
    Task FlushAsync(string key);
}

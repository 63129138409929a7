using System.Collections.Concurrent;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Data.Storage;
using DORROVAN.Shared.Data.Subscription;
using lanrovel.Tests;

[Collection("stand-ins")]
public class LibraryCacheTests(StandInsFixture stubs)
{
    /// <summary>
    /// Polls up to 100 more times, 50 ms apart (about 5 s), and returns the last value even if done
    /// never held, so the caller must still assert on it.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        var value = await probe();
        for (int i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(50);
            value = await probe();
        }
        return value;
    }

    [Fact]
    public async Task DiskCache_StoresReadsBackAndDropsExpiredAndStaleEntries()
    {
        var root = CatalogTestHost.TempDir();
        var fresh = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "cards/ace.json");
        var expired = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "cards/old.json");
        using (var disk = new DiskCacheManager(root))
        {
            // One-hour TTL, asset version 2 and manifest version 7, as the reopened record shows
            // below.
            Assert.True(await disk.StoreAsync(fresh, [1, 2, 3], TimeSpan.FromHours(1), 2, 7));
            // A zero TTL stores an entry that is already expired on its first read.
            Assert.True(await disk.StoreAsync(expired, [9], TimeSpan.Zero));
            Assert.Equal([1, 2, 3], await disk.GetAsync(fresh));
            // An asset version newer than the cached one makes the entry a miss.
            Assert.Null(await disk.GetAsync(fresh, requiredAssetVersion: 3));
            // A required version equal to the cached one is still a hit.
            Assert.Equal([1, 2, 3], await disk.GetAsync(fresh, requiredAssetVersion: 2));
        }

        // A manager opened on the same folder reads the records back and removes the expired entry.
        using var reopened = new DiskCacheManager(root);
        Assert.True(reopened.TryGetRecord(fresh, out var record));
        Assert.Equal(2, record!.AssetVersion);
        Assert.Equal(7, record.ManifestVersion);
        // Removal of the expired entry may finish after the constructor returns, so the records
        // are polled until it is gone.
        var records = await Eventually(reopened.GetAllRecordsAsync, all => all.All(r => r.MD5Key != expired.MD5));
        Assert.DoesNotContain(records, r => r.MD5Key == expired.MD5);
        Assert.Null(await reopened.GetAsync(expired));
        Assert.Equal([1, 2, 3], await reopened.GetAsync(fresh));

        // A change of signed-in user wipes the cache.
        await reopened.EnsureCacheContextAsync("user-a", "http://server", 1);
        // The same user, server and version need no update; only a different user triggers the
        // wipe checked below.
        Assert.False(reopened.NeedsCacheContextUpdate("user-a", "http://server", 1));
        Assert.True(reopened.NeedsCacheContextUpdate("user-b", "http://server", 1));
        await reopened.EnsureCacheContextAsync("user-b", "http://server", 1);
        Assert.Null(await reopened.GetAsync(fresh));
    }

    [Fact]
    public async Task DiskCache_AnExpiredEntryOlderThanTheRequiredVersionIsAMiss()
    {
        using var disk = new DiskCacheManager(CatalogTestHost.TempDir());
        var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "cards/ace.json");
        // Zero TTL with asset version 2: the entry is both expired and older than the required 3.
        Assert.True(await disk.StoreAsync(key, [1, 2, 3], TimeSpan.Zero, 2, 0));
        Assert.Null(await disk.GetAsync(key, requiredAssetVersion: 3));
    }

    [Fact]
    public async Task MemoryCache_IsClearedWhenTheSignedInUserChangesAfterTheFirstContext()
    {
        using var memory = new MemoryCacheStorage();
        var key = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "a");
        // The first context only sets the user; the switch to user-b is what clears the stored
        // entry.
        await memory.EnsureCacheContextAsync("user-a", "http://server", 1);
        await memory.StoreAsync(key, new byte[4], TimeSpan.FromMinutes(5));
        await memory.EnsureCacheContextAsync("user-b", "http://server", 1);
        Assert.Null(await memory.GetAsync(key));
    }

    [Fact]
    public async Task MemoryCache_ExpiresByTtlAndEvictsLeastRecentlyUsedFirst()
    {
        using var memory = new MemoryCacheStorage();
        var live = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "a");
        var dead = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "b");
        await memory.StoreAsync(live, new byte[4], TimeSpan.FromMinutes(5));
        await memory.StoreAsync(dead, new byte[4], TimeSpan.Zero);

        Assert.NotNull(await memory.GetAsync(live));
        Assert.Null(await memory.GetAsync(dead));
        // Reading an expired entry also drops its record, not just the bytes.
        Assert.False(memory.TryGetRecord(dead, out _));

        // Eviction takes the oldest access first until the total fits the target.
        var older = LibraryRequestKey.CreateAddressBased(RequestType.RawBytes, "cat", "c");
        await memory.StoreAsync(older, new byte[4]);
        Assert.True(memory.TryGetRecord(older, out var olderRecord));
        // Pushing the last access 60 units back makes this entry the least recently used one.
        olderRecord!.LastAccessed -= 60;
        // With two 4-byte entries held, a target of 8 still evicts exactly one, the one with the
        // oldest access.
        Assert.Equal(1, await memory.EvictLRUAsync(8));
        Assert.False(memory.TryGetRecord(older, out _));
        Assert.NotNull(await memory.GetAsync(live));
    }

    [Fact]
    public async Task DataStore_CoalescesMutationsIntoOneDebouncedWrite()
    {
        var writes = new ConcurrentQueue<string>();
        // The loader returns an empty list; the writer records each saved value as a comma-joined
        // string.
        var store = new DataStore<List<string>>(
            key => Task.FromResult(new List<string>()),
            (key, value) => { writes.Enqueue(string.Join(",", value)); return Task.CompletedTask; },
            TimeSpan.FromMilliseconds(200));

        await store.AcquireAsync("deck");
        await store.MutateAsync("deck", l => l.Add("a"));
        await store.MutateAsync("deck", l => l.Add("b"));
        Assert.True(store.IsDirty("deck"));
        // Mutations only mark the entry dirty; nothing is written before the 200 ms debounce
        // elapses.
        Assert.Empty(writes);

        await Eventually(() => Task.FromResult(writes.Count), n => n > 0);
        // Waiting past another debounce window shows the two mutations produced a single write,
        // "a,b".
        await Task.Delay(300);
        Assert.Equal(["a,b"], writes);
        Assert.False(store.IsDirty("deck"));

        // A failed write keeps the entry dirty; a flush writes it.
        bool fail = true;
        var flaky = new DataStore<List<string>>(
            key => Task.FromResult(new List<string>()),
            (key, value) => fail ? throw new IOException("disk full") : Task.CompletedTask,
            TimeSpan.FromMilliseconds(20));
        await flaky.AcquireAsync("deck");
        await flaky.MutateAsync("deck", l => l.Add("x"));
        // Ten times the 20 ms debounce, so the debounced write has been tried and has thrown.
        await Task.Delay(200);
        Assert.True(flaky.IsDirty("deck"));
        fail = false;
        // Flushing writes at once rather than waiting for the debounce.
        await flaky.FlushAsync("deck");
        Assert.False(flaky.IsDirty("deck"));
    }

    [Fact]
    public async Task RequestManager_DisposeCancelsTheRequestsStillQueued()
    {
        var manager = new LibraryRequestManager();
        // The request is not awaited, so it is still queued when the manager is disposed.
        var queued = manager.RequestAsync("late", RequestPriority.Low, _ => Task.FromResult(1));

        manager.Dispose();

        // The 5 s timeout makes a request that is never cancelled fail the test instead of hanging
        // it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task LibraryDataManager_ReadsFolderManifestAndAssetFromCatalogs_SecondReadFromCache()
    {
        var project = CatalogTestHost.NewProject("Cache");
        CatalogTestHost.Write(project, "_folders.json",
            """{"version":1,"folders":[{"folderUid":"f1","name":"Cards"}],"folderAssets":[{"folderUid":"f1","assetPath":"cards/ace.json","displayName":"Ace"}]}""");
        CatalogTestHost.Write(project, "cards/ace.json", """{"rank":"A"}""");

        using var catalogs = await CatalogTestHost.OpenCatalogsAsync(stubs.Designer);
        using var ldm = await CatalogTestHost.OpenLibraryAsync(catalogs, stubs.Designer);
        Assert.Equal("gameproject", ldm.TryGetCatalogTypeFromHeaders(project));

        var folders = await ldm.RequestFolderManifestAndWaitAsync(project);
        Assert.NotNull(folders);
        Assert.Equal("Cards", Assert.Single(folders.folders).name);
        Assert.Equal("cards/ace.json", Assert.Single(folders.folderAssets).assetPath);

        var first = await ldm.RequestBytesAndWaitAsync(project, "cards/ace.json");
        Assert.Equal("""{"rank":"A"}""", Encoding.UTF8.GetString(first));
        // The first read records the asset's version as 1.
        Assert.Equal(1, ldm.GetAssetVersion(project, "cards/ace.json"));

        // The second read comes from the cache: the project is gone from the server.
        Directory.Delete(Path.Combine(StandInsFixture.Projects, project), true);
        Assert.Equal(first, await ldm.RequestBytesAndWaitAsync(project, "cards/ace.json"));
    }
}

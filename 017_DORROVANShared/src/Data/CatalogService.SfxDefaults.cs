using System;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.SFX;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data;

/// <summary>
/// <c>_sfxDefaults.json</c> sidecar: one project's baseline sound effect per type
/// (see <see cref="SfxProjectDefaults"/>). Lazily read, cached per catalog, and
/// written through the autosave path.
/// </summary>
public partial class CatalogService
{
    /// <summary>
    /// Bytes-first read of <see cref="SfxDefaultsFileName"/>. A missing or empty
    /// file is normal (not a failure) and yields an empty set. The result is
    /// cached per catalog.
    /// </summary>
    public async Task<Result<SfxProjectDefaults>> RequestSfxProjectDefaultsAsync(
        string catalogUid,
        RequestPriority priority = RequestPriority.Medium)
    {
        if (string.IsNullOrEmpty(catalogUid))
        {
            return Result<SfxProjectDefaults>.Failure("catalogUid is null or empty");
        }

        // Cached values are returned as the same instance, so a caller that changes them changes
        // what every later read sees.
        if (_sfxDefaultsCache.TryGetValue(catalogUid, out var cached))
        {
            return Result<SfxProjectDefaults>.Success(cached);
        }

        if (m_DataManager == null)
        {
            return Result<SfxProjectDefaults>.Failure("LibraryDataManager not available");
        }

        try
        {
            byte[] bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, SfxDefaultsFileName, priority);
            // A missing or empty file is the normal state for a new project and yields empty
            // defaults, not a failure.
            SfxProjectDefaults defaults = bytes != null && bytes.Length > 0
                ? SfxProjectDefaults.FromJson(Encoding.UTF8.GetString(bytes))
                : new SfxProjectDefaults();
            // Only successful reads are cached; failures are retried on the next call.
            _sfxDefaultsCache[catalogUid] = defaults;
            return Result<SfxProjectDefaults>.Success(defaults);
        }
        catch (Exception ex)
        {
            return Result<SfxProjectDefaults>.Failure($"Exception loading SfxProjectDefaults: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the file via the autosave path. Updates the cache up front so a
    /// read between save and propagation keeps showing the saved value.
    /// </summary>
    public async Task<Result<bool>> SaveSfxProjectDefaultsAsync(string catalogUid, SfxProjectDefaults defaults)
    {
        if (string.IsNullOrEmpty(catalogUid))
        {
            return Result<bool>.Failure("catalogUid is null or empty");
        }

        if (defaults == null)
        {
            return Result<bool>.Failure("defaults is null");
        }

        if (m_DataManager == null)
        {
            return Result<bool>.Failure("LibraryDataManager not available");
        }

        try
        {
            // The cache is set before the write and is not rolled back when the save fails, so
            // later reads keep showing the unsaved value.
            _sfxDefaultsCache[catalogUid] = defaults;
            byte[] bytes = Encoding.UTF8.GetBytes(defaults.ToJson());
            bool ok = await m_DataManager.AutoSaveBytesAsync(
                catalogUid,
                "gameproject",
                SfxDefaultsFileName,
                bytes);
            if (!ok)
            {
                return Result<bool>.Failure("AutoSaveBytesAsync failed for SfxProjectDefaults");
            }

            DLogger.Log(this, $"[CatalogService] Saved SFX project defaults for {catalogUid} ({defaults.Effects.Count} type(s))");
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Exception saving SfxProjectDefaults: {ex.Message}");
        }
    }

    /// <summary>
    /// Cache-only query for synchronous callers. Null when the file has never
    /// been read or saved for this project.
    /// </summary>
    public SfxProjectDefaults GetCachedSfxProjectDefaults(string catalogUid)
    {
        if (string.IsNullOrEmpty(catalogUid))
        {
            return null;
        }

        // Never triggers a load; null means no read or save has cached this project yet.
        _sfxDefaultsCache.TryGetValue(catalogUid, out var defaults);
        return defaults;
    }
}

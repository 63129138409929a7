/*
 * Holds request shapes: one creates a catalog entry with a UID prefix and an optional preset UID,
 * the other carries a cleanup cutoff.
 */
using lanrovel.shared.CatalogsMgr;
using System.Text.Json;
using lanrovel.shared.CatalogsMgr.Models;
using System.IO.Compression;

namespace lanrovel.client.CatalogsMgr;

public class CatalogCreateRequest<T> where T : class, ICatalogEntry
{
    public string UidPrefix { get; set; } = "";
    public string? PresetUid { get; set; }
    /// <summary>
    /// Starts null despite its non-nullable type, so callers must set it before the request is
    /// used.
    /// </summary>
    public T Entry { get; set; } = default!;
}

public class CleanupRequest
{
    public long BeforeDate { get; set; }
}

/*
 * Streams every entry of a catalog API by following page cursors. Each page is requested only once
 * the consumer has enumerated the previous one.
 */
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.client.CatalogsMgr;

public static class CatalogPaging
{
    public static async IAsyncEnumerable<T> AllEntries<T>(
        this ICatalogApi<T> api,
        bool testEntries = false,
        int pageSize = 30,
        Action<int, string>? onPage = null)
        where T : class, ICatalogEntry
    {
        string? cursor = null;
        do
        {
            CursorPagedList<T> page = testEntries
                ? await api.GetAllTest(cursor: cursor, pageSize: pageSize)
                : await api.GetAll(cursor: cursor, pageSize: pageSize);

            // The callback sees each page's item count and next cursor before any of that page's
            // items are yielded.
            onPage?.Invoke(page.Items.Count, page.NextCursor);

            foreach (var item in page.Items)
            {
                yield return item;
            }

            cursor = page.NextCursor;
        }
        while (!string.IsNullOrEmpty(cursor));
    }
}

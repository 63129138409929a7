/*
 * Holds one page of items plus the cursor for continuing the listing.
 */
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.Common {
    public class CursorPagedList<T> {
        public string NextCursor { get; set; }
        public List<T> Items { get; set; } = new List<T>();
    }
}

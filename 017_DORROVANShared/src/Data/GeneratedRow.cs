using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Snapshot of one generated grid row.
    /// </summary>
    public class GeneratedRow
    {
        /// <summary>
        /// The value is written by the caller; this class never sets it.
        /// </summary>
        public int CartesianBlockIndex;
        public string RowKey;
        /// <summary>Column name → cell value. Owned by this row.</summary>
        public Dictionary<string, CellValue> Cells = new();
    }
}

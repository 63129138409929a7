namespace DORROVAN.Shared.Data;

/// <summary>
/// A formula attached to a row, identified by row index and row key.
/// </summary>
public struct CellFormulaEntry
{
    /// <summary>
    /// A default instance has null Formula and RowKey.
    /// </summary>
    public int RowIndex;
    public string Formula;
    public string RowKey;
}

namespace DORROVAN.Shared.Models;

/// <summary>
/// Where one display cell falls in a deck formula (see <see cref="FormulaDisplayIndexer"/>):
/// the attribute value it shows and whether it is hidden or a cycled repeat.
/// </summary>
public struct CellIndexResult
{
    public int ValueIndex;
    public int GroupIndex;
    public bool IsAdditiveTerm;
    public bool IsHidden;
    public bool IsCycled;
}

/*
 * Column and row pair; the parameterless constructor leaves both zero.
 */
namespace DORROVAN.Shared.Models {
public class AtlasCell

{

    public int Col;

    public int Row;

    public AtlasCell() {}

    public AtlasCell(int col, int row) { Col = col; Row = row; }

}

}

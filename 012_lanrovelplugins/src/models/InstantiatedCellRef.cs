namespace lanrovel.plugins.models;

/// <summary>
/// A cell's coordinates and guid as they travel inside the two
/// instantiation moves (InstantiateGridCell, ReplaceGridCells). Plain
/// record, not an EventData handshake — the engine wraps it in
/// InstantiateEventData/ReplaceGridEventData when it records the move.
/// </summary>
[Serializable]
public struct InstantiatedCellRef
{
  /// <summary>
  /// Grid coordinates of the cell; Guid identifies the cell itself, not the grid.
  /// </summary>
  public int X;
  public int Y;
  public Guid Guid;
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace lanrovel.plugins.models;

/// <summary>
/// One per-cell override in a <see cref="GridDescriptor.Overrides"/> list: the cell's own
/// plugin list, or its deletion.
/// </summary>
[Serializable]
public struct CellOverride
{
    /// <summary>
    /// An entry may carry Plugins or Deleted; Contains checks only Deleted, and PreviewCell uses
    /// Plugins.
    /// </summary>
    public int X, Y;
    public List<string>? Plugins;
    public bool Deleted;
    public CellOverride(int x, int y, List<string> plugins)
    {
        X = x; Y = y; Plugins = plugins; Deleted = false;
    }
    public CellOverride(int x, int y, bool deleted)
    {
        X = x; Y = y; Plugins = null; Deleted = deleted;
    }
}

/// <summary>2D vector (X, Y).</summary>
[Serializable]
public struct GridVec2
{
    public float X, Y;
    public GridVec2(float x, float y) { X = x; Y = y; }
}

/// <summary>
/// Grid descriptor: size, placement, addressing and per-cell plugin defaults of one grid.
/// </summary>
[Serializable]
public sealed class GridDescriptor
{
    public Guid GridGuid { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public GridVec2 Origin { get; set; }
    public float CellSize { get; set; }
    public int SiteIndex { get; set; }
    // Address-space discriminator (ContainerAddress.GroupIndex): 12 = rectangular grid
    // (the default), 13 = hex grid.
    public int CellGroupIndex { get; set; } = 12;
    // This grid's slot in its parent's registry; cells carry the index at address bits
    // 0..4 + 25..30 — see Pack.
    public int GridIndex { get; set; }
    // Hex footprint variant: on a hex grid, every row at an odd distance from the last row
    // is one cell shorter.
    public bool HexOddRowsShorter { get; set; }
    public List<string> DefaultPlugins { get; set; } = new(); // plugins for cells without an override; written to the cell's EnabledPlugins prop
    public List<CellOverride> Overrides { get; set; } = new(); // per-cell plugin lists and deletions
    public bool PreInstantiateAll { get; set; } = true;
    public Dictionary<string, string> CellProperties { get; set; } = new(); // copied to every cell's props

    public int VisibleRows { get; set; }
    public int VisibleCols { get; set; }
    public int ActiveRows { get; set; }
    public int ActiveCols { get; set; }

    /// <summary>A cell is in-grid iff it lies inside the grid's rect and footprint and no
    ///  override deletes it.</summary>
    public bool Contains(int x, int y)
    {
        // Rejects coordinates Pack cannot encode, so every cell that passes can be given an
        // address.
        if (x < 0 || y < 0 || x > 0x3FF || y > 0x3FF) return false;
        // A negative Cols or Rows skips that edge's bound, leaving only the 10-bit limit.
        if ((Cols >= 0 && x >= Cols) || (Rows >= 0 && y >= Rows)) return false;
        // hex variant shape: rows at an odd distance from the last row drop their last cell.
        if (CellGroupIndex == 13 && HexOddRowsShorter && (((Rows - 1 - y) & 1) == 1) && x == Cols - 1)
            return false;
        // Any matching override with Deleted set removes the cell, even if another entry for the
        // same cell carries plugins.
        return !Overrides.Any(o => o.X == x && o.Y == y && o.Deleted);
    }

    /// <summary>
    /// ComponentType 1 together with this grid's site, group and index must match Owns, or cells
    /// would not be recognised as this grid's own.
    /// </summary>
    public ContainerAddress AddressFor(int x, int y)
        => new(1, SiteIndex, CellGroupIndex, GridCellAddressing.Pack(x, y, GridIndex));

    /// <summary>Is the address inside this grid's address space?</summary>
    public bool Owns(ContainerAddress address)
        => address.ComponentType == 1 && address.SiteIndex == SiteIndex
            && address.GroupIndex == CellGroupIndex
            && GridCellAddressing.GridIndexOf(address.SequenceIndex) == GridIndex;

    /// <summary>A cell's container descriptor as it would be created for a vacant but in-grid
    ///  cell.</summary>
    public ContainerDto PreviewCell(int x, int y)
    {
        // PreviewCell checks Contains first, so a deleted or out-of-footprint cell throws instead
        // of getting a preview.
        if (!Contains(x, y))
            throw new ArgumentOutOfRangeException(nameof(x), "Cell is outside the grid or deleted.");
        var probs = new Dictionary<string, string>(CellProperties);
        // An override carries its own plugin list; the other cells use DefaultPlugins.
        var list = Overrides.FirstOrDefault(o => o.X == x && o.Y == y).Plugins ?? DefaultPlugins;
        // An empty list writes no EnabledPlugins key, so a value copied from CellProperties under
        // that key is kept.
        if (list.Count > 0) probs["EnabledPlugins"] = System.Text.Json.JsonSerializer.Serialize(list);
        return new ContainerDto(
            GridCellAddressing.DeriveGridCellGuid(GridGuid, x, y).ToString(),
            "LandingPad",
            CellGroupIndex == 13 ? "HexGridItem" : "GridItem",
            AddressFor(x, y),
            new List<Card>(),
            probs);
    }
}

/// <summary>
/// Runtime index of a grid's instantiated cells, keyed by their (x, y) coordinate.
/// </summary>
[Serializable]
public sealed class GridRuntime
{
    public Guid GridGuid { get; set; }                   // the grid container
    public GridDescriptor Descriptor { get; set; }
    public List<InstantiatedCellRef> Instantiated { get; set; } = new();

    /// <summary>
    /// Not serialized state: it is rebuilt from Instantiated on demand by EnsureIndex.
    /// </summary>
    private Dictionary<(int x, int y), Guid>? _index = new();

    public GridRuntime() { GridGuid = Guid.Empty; Descriptor = new GridDescriptor(); }
    public GridRuntime(Guid gridGuid, GridDescriptor descriptor)
    {
        GridGuid = gridGuid; Descriptor = descriptor;
    }

    public Guid? TryGet(int x, int y)
    {
        EnsureIndex();
        return _index!.TryGetValue((x, y), out var g) ? g : (Guid?)null;
    }

    public void Add(int x, int y, Guid cellGuid)
    {
        EnsureIndex();
        // The first GUID added for a coordinate wins; later adds for the same cell are ignored.
        if (_index!.ContainsKey((x, y))) return;
        Instantiated.Add(new InstantiatedCellRef { X = x, Y = y, Guid = cellGuid });
        _index![(x, y)] = cellGuid;
    }

    /// <summary>The index is a lazily rebuilt mirror of Instantiated, also after the list was
    ///  replaced (for example by deserialization). Rebuild whenever the mirrored list changed
    ///  length.</summary>
    private void EnsureIndex()
    {
        // The check compares counts only, so a list replaced by another of the same length would
        // keep the old index.
        if (_index is not null && _index.Count == Instantiated.Count) return;
        _index = new Dictionary<(int x, int y), Guid>(Instantiated.Count);
        // If the list holds one coordinate twice, the later entry wins in the index.
        foreach (var c in Instantiated) _index[(c.X, c.Y)] = c.Guid;
    }
}

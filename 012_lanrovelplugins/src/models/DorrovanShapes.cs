using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models;

/// <summary>
/// Builds line shape cards: a line between two anchor addresses. The card's OtherAttributes carry a
/// JSON payload:
/// {"type":"line","from":"&lt;addr&gt;","to":"&lt;addr&gt;","color":"#RRGGBBAA","width":1.5,
///  "stroke":"solid","zOrder":0,"endCap":"round","dashPattern":"4 2"}
/// <c>dashPattern</c> is only written when given. Line cards are face up and not movable.
/// </summary>
public static class LineCard
{
    /// <summary>
    /// Null addresses, colour, stroke and end cap fall back to an empty string or the defaults, so
    /// the payload always carries every key but dashPattern.
    /// </summary>
    public static Card Make(string fromAddr, string toAddr, string color = "#ffffffff", float widthMm = 1.5f, string stroke = "solid", int zOrder = 0, string endCap = "round", string? dashPattern = null)
    {
        var attributes = new Dictionary<string, object>
        {
            ["type"] = "line",
            ["from"] = fromAddr ?? "",
            ["to"] = toAddr ?? "",
            ["color"] = color ?? "#ffffffff",
            ["width"] = widthMm,
            ["stroke"] = stroke ?? "solid",
            ["zOrder"] = zOrder,
            ["endCap"] = endCap ?? "round"
        };
        // An empty or null dash pattern leaves the key out, so readers cannot tell "no dash" from
        // a solid line by the key alone.
        if (!string.IsNullOrEmpty(dashPattern))
            attributes["dashPattern"] = dashPattern;

        return new Card
        {
            CardGuid = Guid.NewGuid().ToString(),
            OtherAttributes = JsonSerializer.Serialize(attributes),
            IsFaceUp = true,
            IsMovable = false,
            DisplayName = "Line " + fromAddr + "→" + toAddr
        };
    }

    /// <summary>
    /// Anchors are written in their ToString form; the string overload is what stores and names the
    /// line.
    /// </summary>
    public static Card Make(AnchorAddress from, AnchorAddress to, string color = "#ffffffff", float widthMm = 1.5f, string stroke = "solid", int zOrder = 0, string endCap = "round", string? dashPattern = null)
        => Make(from.ToString(), to.ToString(), color, widthMm, stroke, zOrder, endCap, dashPattern);

    /// <summary>Reads the line payload of a card.</summary>
    public static LineCardData Parse(Card card) => LineCardData.TryParse(card);

    /// <summary>Formats colour channels in the 0..1 range as #RRGGBBAA.</summary>
    public static string Rgba(float r, float g, float b, float a = 1f)
    {
        // Each channel is scaled to 0..255, rounded and clamped, so out-of-range input saturates:
        // r = 0.5 gives 128 (0x80), r = 1.2 gives 255.
        int red = (int)Math.Clamp(Math.Round(r * 255f), 0d, 255d);
        int green = (int)Math.Clamp(Math.Round(g * 255f), 0d, 255d);
        int blue = (int)Math.Clamp(Math.Round(b * 255f), 0d, 255d);
        int alpha = (int)Math.Clamp(Math.Round(a * 255f), 0d, 255d);
        // Invariant culture keeps the hex digits fixed whatever the thread culture is; 1, 0.5, 0,
        // 1 formats as #FF8000FF.
        return string.Create(CultureInfo.InvariantCulture, $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}");
    }
}

/// <remarks>Immutable view over the plugin's decoded configuration map.</remarks>
public sealed class PluginConfig
{
    /// <summary>
    /// One shared empty instance; since the view is read-only, callers should not cast Config back
    /// to a mutable dictionary and change it.
    /// </summary>
    public static readonly PluginConfig Empty = new(new Dictionary<string, object>());

    /// <param name="config">Decoded configuration values.</param>
    public PluginConfig(IReadOnlyDictionary<string, object> config)
    {
        // The map is stored as given, not copied, so later changes by whoever owns it show
        // through.
        Config = config;
    }

    /// <summary>Raw configuration values keyed by the plugin's opaque keys.</summary>
    public IReadOnlyDictionary<string, object> Config { get; }
}

/// <summary>
/// Describes one scalar plugin configuration input.
/// </summary>
/// <remarks>
/// The Key is an opaque UI/configuration identifier chosen by the plugin. General hosts should
/// preserve it without interpreting game-specific meaning.
/// </remarks>
[Serializable]
public sealed class PluginConfigField
{
    /// <summary>
    /// The parameterless constructor leaves every string non-null and Choices empty so a serializer
    /// can fill fields in any order.
    /// </summary>
    public PluginConfigField()
    {
        Key = string.Empty;
        Label = string.Empty;
        Description = string.Empty;
        FieldType = PluginConfigFieldType.String;
        DefaultValue = string.Empty;
        Choices = Array.Empty<string>();
        LinkedFieldKey = string.Empty;
    }

    public PluginConfigField(
        string key,
        string label,
        PluginConfigFieldType fieldType,
        string? defaultValue = null,
        string? description = null,
        string[]? choices = null,
        string? linkedFieldKey = null,
        bool required = false)
    {
        // Key and label are stored as given and are not null-checked; only the optional arguments
        // are normalised to empty.
        Key = key;
        Label = label;
        Description = description ?? string.Empty;
        FieldType = fieldType;
        DefaultValue = defaultValue ?? string.Empty;
        Choices = choices ?? Array.Empty<string>();
        LinkedFieldKey = linkedFieldKey ?? string.Empty;
        Required = required;
    }

    /// <summary>Opaque stable key under which the user's value is sent to the plugin.</summary>
    public string Key;

    /// <summary>Short human-readable label.</summary>
    public string Label;

    /// <summary>Optional user-facing explanation or constraints.</summary>
    public string Description;

    /// <summary>Primitive scalar type expected by the plugin.</summary>
    public PluginConfigFieldType FieldType;

    /// <summary>Default serialized value; an empty string when no default is given.</summary>
    public string DefaultValue;

    /// <summary>Legal choices for selected-enum string fields. Empty means not applicable.</summary>
    public string[] Choices;

    /// <summary>Optional companion key.</summary>
    public string LinkedFieldKey;

    /// <summary>Whether a non-empty value is required.</summary>
    public bool Required;
}

/// <summary>
/// Marks the Surface admitted by a plugin class.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class PluginSurfaceAttribute : Attribute
{
    /// <summary>The Surface the plugin admits.</summary>
    public Surface Surface { get; }

    public PluginSurfaceAttribute(Surface surface)
    {
        Surface = surface;
    }
}

/// <summary>
/// Hides face-down cards from a seat: in containers owned by another seat (site 0 is shared),
/// face-down cards lose their OtherAttributes and DisplayName. Mutates and returns
/// <c>context</c>.
/// </summary>
public static class SeatView
{
    public static BoardContextForMove Redact(BoardContextForMove context, int seat)
    {
        // A null context or container list is returned unchanged rather than rejected.
        if (context == null || context.AllContainers == null)
            return context;

        foreach (var container in context.AllContainers)
        {
            if (container == null || container.Cards == null) continue;
            // A container with no address counts as site 0 and so stays visible to every seat.
            var owner = container.Address != null ? container.Address.SiteIndex : 0;
            // The seat's own containers and shared site 0 are left untouched; only other seats'
            // containers are redacted.
            if (owner != seat && owner != 0)
            {
                foreach (var card in container.Cards)
                {
                    // Face-up cards keep their data in every container, and only the identifying
                    // payload and name are blanked, not the card itself.
                    if (card != null && !card.IsFaceUp)
                    {
                        card.OtherAttributes = "";
                        card.DisplayName = "";
                    }
                }
            }
        }
        // The same object is returned after in-place changes, so pass a copy if the unredacted
        // view is still needed.
        return context;
    }
}

/// <summary>
/// Creates sparse grid cells in a StateV2 on demand. Cells are only created inside a
/// move-execution scope; each new cell is recorded as an InstantiateGridCellMove.
/// </summary>
public sealed class SparseGridHost : IGridCellHost
{
    private readonly StateV2 _state;
    private bool _isExecutingMove;

    public SparseGridHost(StateV2 state)
    {
        // Both lists are created here so later code can index them without null checks.
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _state.GridRuntimes ??= new List<GridRuntime>();
        _state.MovesSinceStart ??= new List<MoveBase>();
    }

    public static GridRuntime? RuntimeAt(StateV2 state, ContainerAddress address)
    {
        var runtimes = state.GridRuntimes;
        // The first runtime whose descriptor owns the address wins; overlapping grids resolve by
        // registration order.
        return runtimes?.FirstOrDefault(g => g.Descriptor.Owns(address));
    }

    public static ContainerDto? PreviewAt(StateV2 state, ContainerAddress address)
    {
        var runtime = RuntimeAt(state, address);
        // Cell coordinates are unpacked from the sequence index: y in bits 5..14, x in bits
        // 15..24, each 0..1023. A sequence of (3 << 15) | (7 << 5) gives x = 3, y = 7.
        int x = (address.SequenceIndex >> 15) & 1023;
        int y = (address.SequenceIndex >> 5) & 1023;
        // Preview builds a cell without adding it to state or recording a move, so it is usable
        // outside a move scope.
        return runtime != null && runtime.Descriptor.Contains(x, y)
            ? runtime.Descriptor.PreviewCell(x, y)
            : null;
    }

    public void RegisterGrid(GridRuntime runtime)
    {
        if (runtime == null) throw new ArgumentNullException(nameof(runtime));
        // Registering a grid guid that is already present is a no-op; the first runtime kept for
        // that guid stays.
        for (int i = 0; i < _state.GridRuntimes!.Count; i++)
            if (_state.GridRuntimes[i].GridGuid == runtime.GridGuid) return;
        _state.GridRuntimes!.Add(runtime);
    }

    public IDisposable BeginMoveExecutionScope() => new Scope(this);

    /// <summary>
    /// Opens its own scope so it can create a cell from outside move execution; the cell is still
    /// recorded as a move.
    /// </summary>
    public ContainerDto? MaterialiseCellUnguarded(Guid gridGuid, int x, int y)
    {
        using var _ = BeginMoveExecutionScope();
        return ((IGridCellHost)this).EnsureGridCell(gridGuid, x, y);
    }

    bool IGridCellHost.IsExecutingMove => _isExecutingMove;

    ContainerDto? IGridCellHost.EnsureGridCell(Guid gridGuid, int x, int y)
    {
        // Cells may only be created while a move runs, so every creation is in the move log and
        // replays the same way.
        if (!_isExecutingMove)
            throw new InvalidOperationException("SparseGridHost.EnsureGridCell called outside a move-execution scope. BoardContextForMove.EnsureGridCell guards against this — reaching here is a programming error.");

        GridRuntime? runtime = null;
        for (int i = 0; i < _state.GridRuntimes!.Count; i++)
            if (_state.GridRuntimes[i].GridGuid == gridGuid)
            {
                runtime = _state.GridRuntimes[i];
                break;
            }
        if (runtime == null)
            throw new InvalidOperationException($"EnsureGridCell: no GridRuntime registered for grid {gridGuid}.");

        if (!runtime.Descriptor.Contains(x, y))
            throw new ArgumentOutOfRangeException(nameof(x), "Cell is outside the grid or deleted.");

        // First reuse the container the runtime already maps to this cell, found by its container
        // id.
        Guid? registered = runtime.TryGet(x, y);
        if (registered != null)
        {
            string registeredId = registered.Value.ToString();
            for (int i = 0; i < _state.Containers.Count; i++)
                if (_state.Containers[i].ContainerId == registeredId)
                    return _state.Containers[i];
        }

        // The cell guid is derived from grid and coordinates, so the same cell gets the same id on
        // every replay.
        Guid cellGuid = GridCellAddressing.DeriveGridCellGuid(gridGuid, x, y);
        string cellId = cellGuid.ToString();
        // A container with the derived id but no runtime entry is re-linked instead of being added
        // twice.
        for (int i = 0; i < _state.Containers.Count; i++)
            if (_state.Containers[i].ContainerId == cellId)
            {
                runtime.Add(x, y, cellGuid);
                return _state.Containers[i];
            }

        var container = runtime.Descriptor.PreviewCell(x, y);
        // Refuses to add the cell if any container already has the same component, site, group and
        // sequence, since addresses must stay unique.
        if (_state.Containers.Any(c =>
            c.Address.ComponentType == container.Address.ComponentType
            && c.Address.SiteIndex == container.Address.SiteIndex
            && c.Address.GroupIndex == container.Address.GroupIndex
            && c.Address.SequenceIndex == container.Address.SequenceIndex))
            throw new InvalidOperationException("Grid address collides with another container.");

        // Container, runtime entry and move are added together; the move lets a replay rebuild the
        // cell.
        _state.Containers.Add(container);
        runtime.Add(x, y, cellGuid);
        _state.MovesSinceStart!.Add(new InstantiateGridCellMove
        {
            GridGuid = gridGuid,
            X = x,
            Y = y,
        });
        return container;
    }

    /// <summary>
    /// The scope saves and restores the previous flag, so nested scopes leave the host inside a
    /// move until the outermost one ends.
    /// </summary>
    private readonly struct Scope : IDisposable
    {
        private readonly SparseGridHost _host;
        private readonly bool _previous;

        internal Scope(SparseGridHost host)
        {
            _host = host;
            _previous = host._isExecutingMove;
            host._isExecutingMove = true;
        }

        public void Dispose() => _host._isExecutingMove = _previous;
    }
}

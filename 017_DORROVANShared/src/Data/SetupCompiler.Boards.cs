namespace DORROVAN.Shared.Data;

public static partial class SetupCompiler
{
    // A placed board stands for its own addressed children, each parented to the placement: a
    // container pad (one whose felt config names a board container kind) becomes a zone, a grid
    // element a grid, every score-track space a zone. Slots on the board number the children in
    // element order: a container takes its slots, a grid one slot per cell, a track one per space.
    private static List<SetupStep> ExpandBoard(AddGridStep grid, GridRender render, PlaymatDefinition board,
        Dictionary<SetupStep, BoardMeta> meta)
    {
        var at = grid.Address;
        var parent = new Addr(at.ComponentType, at.SiteIndex, at.GroupIndex, at.SequenceIndex);
        var children = new List<SetupStep>();
        var nextSeq = new Dictionary<int, int>();
        var slot = 0;
        var trackSequence = 0;
        // Container seqs start at the placement's seq × 256, so boards placed at one site keep
        // apart; grid seqs are only preferred indices, GridIndices settles clashes.
        int NextSeq(int group, int start)
        {
            var seq = nextSeq.TryGetValue(group, out var n) ? n : start;
            nextSeq[group] = seq + 1;
            return seq;
        }
        StepAddress Address(int group, int seq) => new()
        {
            ComponentType = CtLandingPad,
            SiteIndex = at.SiteIndex,
            GroupIndex = group,
            SequenceIndex = seq,
        };
        foreach (var element in board.EnumerateAllElements())
        {
            switch (element)
            {
            case LandingPadElementData pad when BoardPadConfig(pad.FeltConfigJson) is { } config:
            {
                var group = BoardContainerPreset.Group(BoardContainerPreset.Kind(pad));
                var zone = PadZone(pad.ElementName, Address(group, NextSeq(group, parent.Seq * 256)),
                    LandingPadElementData.GetBehaviorTypeForGroupIndex(group).ToString(),
                    config.Slots, config.SlotMax ?? -1, config.FaceLock ?? render.FaceLock ?? false,
                    config.FaceMode ?? render.FaceMode ?? "keep", render.Rules,
                    config.EnabledPlugins ?? render.EnabledPlugins ?? new List<string>());
                meta[zone] = new BoardMeta { Parent = parent, SlotStart = slot, ContainerId = pad.ElementId };
                slot += config.Slots;
                children.Add(zone);
                break;
            }
            case GridElementData g:
            {
                var layer = Layer(g);
                var group = layer.Hex ? HexGridItemGroup : GridItemGroup;
                var child = new AddGridStep
                {
                    Description = g.ElementName ?? "",
                    Address = Address(group, NextSeq(group, 0)),
                    Rows = layer.Rows,
                    Cols = layer.Cols,
                    CellSubType = layer.Hex ? "HexGridItem" : "GridItem",
                    Render = new GridRender
                    {
                        Name = g.ElementName,
                        EnabledPlugins = render.EnabledPlugins,
                        Rules = render.Rules,
                        FaceLock = render.FaceLock,
                        FaceMode = render.FaceMode,
                    },
                };
                meta[child] = new BoardMeta { Parent = parent, SlotStart = slot, Layer = layer };
                slot += layer.Rows * layer.Cols;
                children.Add(child);
                break;
            }
            case TrackElementData track:
            {
                var cells = track.Track.Resolve();
                foreach (var cell in cells)
                {
                    if (cell.Deleted) continue;
                    var zone = PadZone(null, Address(TrackGroup, PackTrackCell(cell.Index, trackSequence)), "TrackSpace",
                        1, track.Track.MaxMarkers, false, "keep", null, new List<string>());
                    meta[zone] = new BoardMeta
                    {
                        Parent = parent,
                        SlotStart = slot + cell.Index,
                        TrackIndex = cell.Index,
                        TrackId = track.ElementId,
                    };
                    children.Add(zone);
                }
                slot += cells.Count;
                trackSequence++;
                break;
            }
            }
        }
        return children;
    }
}

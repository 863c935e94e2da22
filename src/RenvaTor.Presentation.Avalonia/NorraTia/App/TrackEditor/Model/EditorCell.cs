using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.Topology;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>Single grid cell as the Avalonia shell stores it. Immutable: edits produce a new cell
/// through a <c>with</c> expression rather than mutating this one.</summary>
public readonly record struct EditorCell(
    Guid CellId,
    int Row,
    int Col,
    SwitchboardBand Band,
    string Code,
    byte Orientation = 0)
{
    /// <summary>Orientation is an octant (0=0°,1=45°,…,7=315°); <see cref="RotationDegrees"/> =
    /// Orientation × 45.</summary>
    public double RotationDegrees => Orientation * 45.0;

    /// <summary>
    /// Record equality compares every member, CellId included, so two cells with identical content
    /// but different ids are unequal.
    /// </summary>
    public int ElementTypeId { get; init; }
    public short Elevation { get; init; }

    public short ZIndex { get; init; }

    /// <summary>Layout span in cells; defaults to a single cell.</summary>
    public int SpanWidth { get; init; } = 1;

    /// <summary>
    /// Initializers run only through the constructor; default(EditorCell) gives spans of 0,
    /// BlockExits at its zero value and BlockEnd1First false.
    /// </summary>
    public int SpanHeight { get; init; } = 1;

    /// <summary>True for a block-band cell that is one segment of a multi-cell block.</summary>
    public bool IsBlockSegment { get; init; }

    public string? Name { get; init; }
    public int? DccAddress { get; init; }

    public OperationalTrackClass? TrackClass { get; init; }

    /// <summary>The track class resolved for this cell, if any.</summary>
    public OperationalTrackClass? ResolvedTrackClass { get; init; }

    /// <summary>Set when the cell's track class is taken from its block rather than its own setting.</summary>
    public string? TrackClassFromBlock { get; init; }

    public bool IsUnclassifiedBlock { get; init; }
    public OperationalTrackClass? BlockResolvedTrackClass { get; init; }
    public Guid? GraphNodeId { get; init; }
    public Guid? GraphEdgeId { get; init; }

    /// <summary>
    /// Kept as raw text, and record equality compares it character by character, so reformatted
    /// JSON makes cells unequal.
    /// </summary>
    public string? ConfigJson { get; init; }

    /// <summary>Per-cell edit lock.</summary>
    public bool IsLocked { get; init; }
    public bool IsDarkBlock { get; init; }
    public bool IsOutOfServiceBlock { get; init; }
    public string? OutOfServiceColorHex { get; init; }
    /// <summary>
    /// These colours are stored as text, so hex values that differ only in letter case make
    /// otherwise equal cells unequal.
    /// </summary>
    public string? OccupiedColorHex { get; init; }
    public string? ReservedColorHex { get; init; }
    public string? UnoccupiedColorHex { get; init; }
    public int? SignalHeadOrdinal { get; init; }
    public bool SignalSingleHeadOnly { get; init; }
    /// <summary>
    /// These angles are in degrees, unlike Orientation, which counts 45° octants.
    /// </summary>
    public float? SignalStackJoinDeg { get; init; }
    public float? SignalStackContinuesDeg { get; init; }
    public float? SignalFacingAngleDeg { get; init; }
    public string? LampColor { get; init; }
    public string? LampOffColor { get; init; }
    public string? LampFlashColor { get; init; }
    public bool LampFlash { get; init; }
    public bool HasLamp { get; init; }

    /// <summary>Per-end block-exit flags for this cell's block render. Defaults to
    /// <see cref="BlockExitEnds.Both"/>.</summary>
    public BlockExitEnds BlockExits { get; init; } = BlockExitEnds.Both;

    /// <summary>Which block end is treated as first when the cell straddles two blocks;
    /// defaults to <c>true</c>.</summary>
    public bool BlockEnd1First { get; init; } = true;

    /// <summary>True for a signal synthesized at runtime rather than placed by the user.</summary>
    public bool IsVirtualSignal { get; init; }

    /// <summary>For a switch: how many block cells it drives as slaves.</summary>
    public int SlaveCount { get; init; }

    /// <summary>For a switch: the blocks whose footprint it lies in.</summary>
    public IReadOnlyList<Guid>? CoveredBlockIds { get; init; }
}

using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>
/// Everything a switchboard cell is drawn from besides the cell itself: the cell size and span,
/// edit or live mode, and the live state (turnout, signal, occupancy, lamps, controls) of the
/// object the cell shows. Callers derive variants with <c>with</c>.
/// </summary>
public sealed record CellRenderContext
{
    public int CellSize { get; init; }
    public int SpanWidth { get; init; } = 1;
    public int SpanHeight { get; init; } = 1;
    public SwitchboardDisplayMode Mode { get; init; }

    /// <summary>True when drawn for live operation rather than editing.</summary>
    public bool IsOperateMode => Mode == SwitchboardDisplayMode.Live;

    public float CellRotationDeg { get; init; }
    public bool IsSelected { get; init; }
    public string? BlockName { get; init; }
    public string? DisplayValue { get; init; }
    public string? ConnectorPeer { get; init; }
    public bool TextLabelPlate { get; init; }
    public bool FlagmenEditModeOnly { get; init; }

    public TurnoutPosition? TurnoutState { get; init; }
    public GatePosition? GatePosition { get; init; }
    public ControlState? ControlState { get; init; }

    public SignalAspect? SignalAspect { get; init; }
    public int? SignalHeadOrdinal { get; init; }
    public bool SignalSingleHeadOnly { get; init; }
    public float? SignalFacingAngleDeg { get; init; }
    public float? SignalStackJoinDeg { get; init; }
    public float? SignalStackContinuesDeg { get; init; }
    public bool CompactSignalGlyphs { get; init; }
    public bool IsVirtualSignal { get; init; }
    public bool HideVirtualSignals { get; init; }

    public BlockOccupancy? BlockOccupancy { get; init; }
    public string? OccupyingTrainName { get; init; }
    public bool BlockReserved { get; init; }
    public bool BlockUnclassified { get; init; }
    public bool TrackAndTime { get; init; }
    public bool DtcTrail { get; init; }
    public bool IsDarkTerritory { get; init; }
    public bool IsOutOfService { get; init; }
    public string? OutOfServiceColor { get; init; }
    public string? OccupiedColor { get; init; }
    public string? ReservedColor { get; init; }
    public string? ReservedTrainColor { get; init; }
    public string? FreeColor { get; init; }

    /// <summary>
    /// The block's live state, in priority order: out of service, occupied, unknown occupancy
    /// with a reported train, reserved, unknown, clear.
    /// </summary>
    public BlockDisplayState DisplayState =>
        IsOutOfService ? BlockDisplayState.OutOfService
        : BlockOccupancy == Domain.Enums.RenvaTor.BlockOccupancy.Occupied ? BlockDisplayState.Confirmed
        : BlockOccupancy == Domain.Enums.RenvaTor.BlockOccupancy.Unknown && OccupyingTrainName is not null ? BlockDisplayState.GhostOccupied
        : BlockReserved ? BlockDisplayState.Reserved
        : BlockOccupancy == Domain.Enums.RenvaTor.BlockOccupancy.Unknown ? BlockDisplayState.Unknown
        : BlockDisplayState.Clear;

    public BlockExitEnds BlockExits { get; init; } = BlockExitEnds.Both;
    public bool BlockEnd1First { get; init; } = true;
    public BlockEndIndication? End1Indication { get; init; }
    public BlockEndIndication? End2Indication { get; init; }
    public BlockEndLockMarks End1Locks { get; init; }
    public BlockEndLockMarks End2Locks { get; init; }

    public bool HasLamp { get; init; }
    public LampState? Lamp { get; init; }
    public string? LampLiveColor { get; init; }
    public string? LampColor { get; init; }
    public string? LampOffColor { get; init; }
    public string? LampFlashColor { get; init; }
    public bool LampFlash { get; init; }

    public IReadOnlyList<float> TurntableExitAngles { get; init; } = Array.Empty<float>();
    public float? TurntableBridgeAngleDeg { get; init; }
    public bool TurntableShowThumbnail { get; init; } = true;
    public bool TurntableShowBlockState { get; init; } = true;
    public float? TurntableArcFromDeg { get; init; }
    public float? TurntableArcToDeg { get; init; }
    public bool TurntableHasHouse { get; init; }
    public IReadOnlyDictionary<GeometryRole, string>? TurntableColorOverrides { get; init; }

    /// <summary>The editing context for a cell of the given size: edit mode, a 1x1 span, no live state.</summary>
    public static CellRenderContext EditDefault(int cellSize) => new()
    {
        CellSize = cellSize,
        Mode = SwitchboardDisplayMode.Edit,
    };
}

namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;

// One discovery entry: a physical track device that failed, with the reason.
public sealed record PhysicalStartupDeviceFailure(string DeviceName, string Reason);

// One discovery entry: a locomotive's identity and DCC address.
// Available = false comes with a Reason.
public sealed record PhysicalStartupLocomotive(
    Guid Id,
    string Name,
    string RoadName,
    string RoadNumber,
    int DccAddress,
    bool Available,
    string? Reason);

// One discovery entry: a physical network output connection.
public sealed record PhysicalStartupConnection(Guid Id, string Name);

// The request that starts a mounted layout on physical hardware, checked against the
// expected catalog and definition revisions, runtime id and, optionally, session id.
public sealed record PhysicalStartupRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    Guid ExpectedRuntimeId,
    Guid? ExpectedSessionId = null)
{
    // The operator's clock command carried by the start command.
    public SimulationClockCommand ClockCommand { get; init; }

    // Optional episode-start era code; null means no era.
    public string? EpisodeEraCode { get; init; }

    // The mounted train's rolling-stock id; null where there is none.
    public Guid? RollingStockId { get; init; }

    // The discovered network output connection the layout's output uses; null where none is discovered.
    public Guid? OutputConnectionId { get; init; }

    // The physical train's roster id.
    public Guid? TrainId { get; init; }

    // The physical start block the train is at; null when none is given.
    public Guid? CurrentBlockId { get; init; }

    // The occupied blocks at start; empty by default.
    public ImmutableArray<Guid> OccupiedBlockIds { get; init; } = ImmutableArray<Guid>.Empty;

    // The train's heading within its start block. Meaningful only with a CurrentBlockId.
    public bool FacingForward { get; init; } = true;

    // The adjacency edge the train faces from its start block; null when not bound.
    public Guid? FacingEdgeId { get; init; }

    // Whether the train starts forward-commanded; true by default.
    public bool ForwardCommanded { get; init; } = true;

    // Whether the mount uses the quick start.
    public bool QuickStart { get; init; }

    // Whether the operator confirmed the track power off/on sequence.
    public bool TrackPowerOffConfirmed { get; init; }
}

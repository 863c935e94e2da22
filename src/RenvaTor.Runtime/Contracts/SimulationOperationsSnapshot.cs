using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Typed, read-only operations surface projected from committed simulation records.</summary>
public sealed record SimulationOperationsSnapshot(
    long Revision,
    ImmutableArray<SimulationEngineerJobObservation> Jobs,
    string? Reason = null)
{
    /// <summary>Revision of the save that supplied the restored operational state, when one existed.</summary>
    public long SavedRevision { get; init; }

    /// <summary>Local dispatcher facts for the session's current persisted dispatcher desk.</summary>
    public SimulationDispatcherStaffing? Dispatcher { get; init; }

    /// <summary>Dispatcher-queued passenger, freight, and transfer requests still awaiting consequence.</summary>
    public ImmutableArray<SimulationDispatcherRequest> DispatcherRequests { get; init; } =
        ImmutableArray<SimulationDispatcherRequest>.Empty;

    /// <summary>Conductor personal assignments realised from committed crew rosters.</summary>
    public ImmutableArray<SimulationConductorJobObservation> ConductorJobs { get; init; } =
        ImmutableArray<SimulationConductorJobObservation>.Empty;

    /// <summary>Yard-serving assignments committed by the operations state.</summary>
    public ImmutableArray<SimulationYardmasterJobObservation> YardmasterJobs { get; init; } =
        ImmutableArray<SimulationYardmasterJobObservation>.Empty;

    /// <summary>Hostler assignments committed by the operations state.</summary>
    public ImmutableArray<SimulationHostlerJobObservation> HostlerJobs { get; init; } =
        ImmutableArray<SimulationHostlerJobObservation>.Empty;
}

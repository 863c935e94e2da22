using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Deterministic native train runtime for one session. Time is passed in by the caller so
/// the same transitions can be replayed.
/// </summary>
internal sealed partial class OrganizationSimulationDispatchRuntime
{
	/// <summary>
	/// Each segment is cleared either under a route or under a hold, and covers its blocks in
	/// order.
	/// </summary>
	private sealed record ClearanceSegment(Guid? RouteId, Guid? HoldId, ImmutableArray<Guid> Blocks);

	private sealed class SimulationClearance(Guid id, Guid origin, Guid trainId)
	{
		internal Guid Id { get; } = id;
		internal Guid Origin { get; } = origin;
		internal Guid TrainId { get; } = trainId;
		/// <summary>
		/// Settable, unlike the other members, so an existing clearance can be pointed at a new
		/// destination after it is created.
		/// </summary>
		internal Guid Destination { get; set; }
		internal List<ClearanceSegment> Segments { get; } = [];
	}

	/// <summary>
	/// Holds are keyed by guid under one owner lease, so all of a train's holds share that owner.
	/// </summary>
	private sealed class NpcHolds(SignalHoldOwnerLease owner)
	{
		internal SignalHoldOwnerLease Owner { get; } = owner;
		internal Dictionary<Guid, SignalHoldToken> Tokens { get; } = [];
	}

	private sealed record RestoredNpcProtection(
		OrganizationSimulationDispatchState.NpcSignalHold State,
		SignalHoldOwnerLease Owner,
		ImmutableArray<SignalHoldToken> Tokens);
	/// <summary>
	/// Unlike RestoredNpcProtection, this carries no owner lease.
	/// </summary>
	private sealed record InheritedNpcProtection(
		OrganizationSimulationDispatchState.NpcSignalHold State,
		ImmutableArray<SignalHoldToken> Tokens);
}

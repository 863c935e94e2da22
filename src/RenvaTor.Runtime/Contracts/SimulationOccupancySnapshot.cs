/*
 * Immutable record of the block and edge observations after a completed tick, with optional sensor
 * and block-exit observations added by initializer.
 */
namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

public sealed record SimulationOccupancySnapshot(
	long CompletedTick,
	ImmutableArray<SimulationBlockObservation> Blocks,
	ImmutableArray<SimulationEdgeObservation> Edges)
{
	/// <summary>
	/// Defaulting to Empty rather than a default ImmutableArray lets callers enumerate these
	/// without an IsDefault check when the initializer omits them.
	/// </summary>
	public ImmutableArray<FeedbackSensorObservation> Sensors { get; init; } = ImmutableArray<FeedbackSensorObservation>.Empty;
	public ImmutableArray<BlockExitObservation> BlockExits { get; init; } = ImmutableArray<BlockExitObservation>.Empty;
}

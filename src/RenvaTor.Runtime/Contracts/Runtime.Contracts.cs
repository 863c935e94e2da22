/*
 * Immutable records describe a schedule, one run of a schedule and the progress of a shuttling
 * run, shaped for System.Text.Json serialization. The positional parameters carry no ignore
 * condition. Several init-only properties carry conditions that drop them from the JSON when null
 * or at their default value.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationScheduleObservation(
	Guid ScheduleId,
	string Name,
	int LegCount,
	string? RefusalReason = null)
{
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public SimulationSchedulePatternObservation? Pattern { get; init; }

	/// <summary>
	/// WhenWritingDefault leaves this out at zero, so a schedule with no queued starts has no such
	/// field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int QueuedStarts { get; init; }

	/// <summary>
	/// Written only when true.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool PathGraph { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public SimulationScheduleStartRetryObservation? StartRetry { get; init; }
}

public sealed record SimulationSchedulePatternObservation(
	string Type,
	int RepeatCount);

public sealed record SimulationScheduleRunObservation(
	Guid RunId,
	Guid ScheduleId,
	Guid TrainId,
	string Status,
	int LegIndex,
	int LegCount,
	int RemainingDelayMs,
	double? RemainingDistanceMm,
	string? Reason = null)
{
	/// <summary>
	/// Unlike the schedule's StartRetry, this has no ignore condition, so a null value is still
	/// written.
	/// </summary>
	public SimulationScheduleStartRetryObservation? StartRetry { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public SimulationScheduleCycleObservation? Cycle { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public SimulationScheduleShuttleObservation? Shuttle { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Guid? DestinationBlockId { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Guid? StopsAtBlockId { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ScheduleSuccessorObservation? Successor { get; init; }

	/// <summary>
	/// Appears in the JSON only when true.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool BrakeReached { get; init; }
}

public sealed record SimulationScheduleShuttleObservation(
	long PlannedTrips,
	long CompletedTrips,
	long CurrentTrip,
	int RemainingRestarts,
	bool Reversed);

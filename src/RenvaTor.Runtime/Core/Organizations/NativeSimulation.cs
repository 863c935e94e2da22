/*
 * Holds two immutable records: a snapshot of one train's simulated state, and a train formation
 * read from JSON. The state record takes its core fields through the constructor, and its optional
 * observations through init-only properties, so copies are made with `with`.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;
internal sealed record NativeSimulationTrain(
	Guid TrainId,
	string Name,
	Guid LeadLocomotiveId,
	int DccAddress,
	double LengthMm,
	bool IsPlaced,
	Guid? EdgeId,
	double OffsetMm,
	bool FacingAlongEdge,
	int RequestedStep,
	int EffectiveStep,
	bool RequestedForward,
	bool Forward,
	double SpeedMmPerSecond,
	ImmutableArray<Guid> OccupiedBlockIds,
	string HoldReason)
{
	internal double? SimulatedVisibleDistanceMm { get; init; }
	internal CivilSpeedObservation? CivilSpeed { get; init; }
	internal TurnoutSpeedObservation? TurnoutSpeed { get; init; }
	/// <summary>
	/// Starts as an empty array rather than a default ImmutableArray, which would throw when
	/// enumerated if an initializer left it unset.
	/// </summary>
	internal ImmutableArray<SimulationRestrictedObservation> RestrictedMovements { get; init; } = [];
	internal string Symbol { get; init; }
	internal TrainTagObservation Tag { get; init; }
	internal TrainCouplingObservation Coupling { get; init; }
	internal string DriveRefusal { get; init; }
	internal ImmutableDictionary<Guid, ImmutableSortedDictionary<int, bool>> DecoderFunctions { get; init; } =
		ImmutableDictionary<Guid, ImmutableSortedDictionary<int, bool>>.Empty;
}

/// <summary>
/// System.Text.Json rejects any JSON member not on this record, and each JsonRequired property must
/// be present, or deserialization throws.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTrainFormation(
	[property: JsonRequired]
	Guid TrainId,

	[property: JsonRequired]
	ImmutableArray<Guid> CarIds,

	[property: JsonRequired]
	double LengthMm);

using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One consist's verdict on the routed train head's current final-bearing
/// zone. This deliberately carries no legal route, movement occupancy, dwell
/// or punctuality language from the route coordinator.
/// </summary>
internal sealed record NativePhysicalRouteMovementEvaluation(
	Guid RequestingTrainId,
	NativeRouteOperatingRuleDecision Decision)
{
	internal bool Allowed => Decision.Allowed;
	internal string Reason => Decision.Reason;
	/// <summary>
	/// An empty id never matches, even when RequestingTrainId is itself empty.
	/// </summary>
	internal bool AppliesTo(Guid trainId)
		=> trainId != Guid.Empty && RequestingTrainId == trainId;
}

/// <summary>
/// A route authority names at most one consist. <see cref="Unbound"/> is for
/// the route's authored preoperational purpose only; absent or unsaved
/// operational binding is represented separately and cannot be confused with it.
/// </summary>
internal readonly struct NativePhysicalRouteSubject : IEquatable<NativePhysicalRouteSubject>
{
	/// <summary>
	/// Unspecified is first, so a default struct value is Unspecified and reports IsSpecified as
	/// false.
	/// </summary>
	private enum Kind : byte
	{
		Unspecified,
		Unbound,
		Bound,
		UnresolvedBound
	}

	internal static NativePhysicalRouteSubject Unbound { get; }
		= new(Kind.Unbound, null, null);
	internal static NativePhysicalRouteSubject UnresolvedBound { get; }
		= new(Kind.UnresolvedBound, null, null);

	private readonly Kind kind;

	private NativePhysicalRouteSubject(
		Kind kind,
		Guid? trainId,
		Guid? consistId)
	{
		// Unbound and UnresolvedBound carry no ids. Bound needs a non-empty train id, and its
		// consist may be absent but never Guid.Empty.
		var valid = kind switch
		{
			Kind.Unbound or Kind.UnresolvedBound
				=> trainId is null && consistId is null,
			Kind.Bound
				=> trainId is { } train && train != Guid.Empty
					&& consistId != Guid.Empty,
			_ => false
		};
		if (!valid)
			throw new InvalidDataException("route_subject_invalid");
		this.kind = kind;
		TrainId = trainId;
		ConsistId = consistId;
	}

	internal bool IsSpecified => kind is Kind.Unbound or Kind.Bound
		or Kind.UnresolvedBound;
	internal bool IsUnbound => kind == Kind.Unbound;
	internal bool IsUnresolvedBound => kind == Kind.UnresolvedBound;
	internal bool IsBound => kind == Kind.Bound;
	internal Guid? TrainId { get; }
	internal Guid? ConsistId { get; }
	/// <summary>
	/// Empty when no consist is bound, so callers cannot tell "no consist" from the text alone.
	/// </summary>
	internal string ConsistTrainId
		=> ConsistId is { } consistId ? consistId.ToString("D") : "";

	internal static NativePhysicalRouteSubject Bound(
		Guid trainId,
		Guid? consistId = null)
		=> new(Kind.Bound, trainId, consistId);

	/// <summary>
	/// The kind is compared too, so Unbound and UnresolvedBound stay unequal even though both hold
	/// null ids.
	/// </summary>
	public bool Equals(NativePhysicalRouteSubject other)
		=> kind == other.kind
			&& TrainId == other.TrainId
			&& ConsistId == other.ConsistId;

	public override bool Equals(object? obj)
		=> obj is NativePhysicalRouteSubject subject && Equals(subject);

	public override int GetHashCode()
		=> HashCode.Combine(kind, TrainId, ConsistId);
}

/// <summary>
/// The next signal at which the active train head may request and hold motion.
/// This is deliberately independent of proceed authority and of any speed
/// response; the evaluator must still supply a normal forward/course offer.
/// </summary>
internal sealed record NativePhysicalSignalHold(
	Guid SignalNodeId, Guid OperatorId);

/// <summary>
/// Governing signal for one train. For a one-rear-traversal signal the
/// route may be one segment before and/or after the position snapshot.
/// For a two-rear-traversal signal the position intentionally means the
/// route's committed pending switch and active-block interval: the train
/// starts once it crosses the committed switch block's downstream
/// boundary. The target proceed block may remain fully occupied by that
/// same train; any incomplete occupant or committed movement
/// authority blocks. The old simple rule remains the one-required-
/// segment case.
/// The physical train still needs normal motion authority ahead of it.
/// Direction and occupied-segment passage remain in the route evaluator.
/// </summary>
internal sealed record NativePhysicalSignalAuthority(
	Guid SignalNodeId, Guid IncomingEdgeId, Guid OutgoingEdgeId,
	NativeSignalSpeedDecision Decision,
	Guid? PreparedStopSignalNodeId = null,
	Guid? PreparedStopIncomingEdgeId = null,
	Guid? PreparedStopOutgoingEdgeId = null,
	ImmutableArray<NativeSignalTurnoutTraversal> TurnoutPath = default,
	int LastEnteredTurnoutPathIndex = -1,
	bool HeadExitedFinalTurnoutPath = false, string? Reason = null)
{
	/// <summary>
	/// The rear may still foul unless the head has left the final turnout, the body is known, the
	/// train is not ahead, and the body lies on none of the turnout path edges.
	/// </summary>
	internal bool RearMayStillFoul(NativePhysicalFreightBody? body, bool aheadOfTrain)
		=> !HeadExitedFinalTurnoutPath || body is null || aheadOfTrain
			|| body.LiesOn(TurnoutPath.Select(row => row.EdgeId));
}

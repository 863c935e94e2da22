/*
 * Tracks one braking-capture run for a single-locomotive formation through a status machine. It
 * starts running-bound. An operator mark moves it to service-requested. The acknowledged service
 * stop moves it to awaiting-rest, and a recorded rest observation moves it to completed.
 * Invalidate and Cancel end the run early. The constructor validates its inputs and fixes
 * identity, zone, load and the one running receipt, so later calls only advance state in the order
 * MarkServiceRequest, BindExpectedGeneration, CompleteServiceStop, CompleteRest. Each transition
 * raises revision and returns Snapshot, and Export bundles the receipts, load and current snapshot
 * for recording.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class
NativeBrakingCapture
{
	/// <summary>
	/// IsTerminal and RequireMutable compare status against these literal values, so changing one
	/// changes which states end or block the run.
	/// </summary>
	internal const string RunningBoundStatus =
		"running-bound";
	internal const string ServiceRequestedStatus =
		"service-requested";
	internal const string AwaitingRestStatus =
		"awaiting-rest";
	internal const string CompletedStatus =
		"completed";
	internal const string InvalidatedStatus =
		"invalidated";
	internal const string CancelledStatus =
		"cancelled";
	private readonly
	NativeBrakingLoadEvidence load;
	private readonly string referenceLabel;
	private readonly string zoneGrade;
	private readonly string zoneKey;
	private readonly
	ImmutableArray<Guid>
	zoneEdgeIds;
	private readonly
	ImmutableArray<Guid>
	zoneNodeIds;
	/// <summary>
	/// Set only in the constructor, to exactly one receipt; RunningGeneration and
	/// LastRunningAcknowledgedAtUtc read index 0.
	/// </summary>
	private
	ImmutableArray<
		NativeBrakingUnitReceipt
	> runningReceipts;
	/// <summary>
	/// Guid.Empty means no request is pending; MarkServiceRequest sets it, CompleteServiceStop and
	/// RetireExpected clear it.
	/// </summary>
	private Guid expectedToken;
	/// <summary>
	/// Null until BindExpectedGeneration; CompleteServiceStop compares it with the acknowledged
	/// generation, and null never equals a value, so an unbound request rejects every
	/// acknowledgement.
	/// </summary>
	private long? expectedGeneration;
	/// <summary>
	/// Kept after the service stop completes because CompleteRest uses it as the reference time.
	/// </summary>
	private DateTimeOffset? markedAtUtc;
	private
	NativeLocomotiveBrakingObservation?
	observation;
	private string? reason;
	private bool cancelled;
	/// <summary>
	/// Starts Empty; ServiceGeneration and LastServiceAcknowledgedAtUtc treat empty as no service
	/// stop yet.
	/// </summary>
	private
	ImmutableArray<
		NativeBrakingUnitReceipt
	>
	serviceStopReceipts =
		ImmutableArray<
			NativeBrakingUnitReceipt
		>.Empty;
	/// <summary>
	/// Starts at 1 and rises by one per state transition; BindExpectedGeneration and RetireExpected
	/// leave it unchanged.
	/// </summary>
	private long revision = 1;
	private string status =
		RunningBoundStatus;

	internal NativeBrakingCapture(
		Guid runId,
		NativeSessionScope scope,
		Guid sessionId,
		Guid trainId,
		Guid operatorId,
		Guid sourceVariantId,
		NativeLocomotiveSpeedBinding
			binding,
		NativeDynamicCalibrationFormation
			formation,
		string baselineIdentity,
		bool trainForward,
		NativeBrakingUnitReceipt
			runningReceipt,
		NativeDynamicCalibrationZone
			zone,
		string? referenceLabel,
		NativeBrakingLoadEvidence load,
		DateTimeOffset startedAtUtc
	)
	{
		ArgumentNullException.ThrowIfNull(
			scope
		);
		ArgumentNullException.ThrowIfNull(
			binding
		);
		ArgumentNullException.ThrowIfNull(
			formation
		);
		ArgumentNullException.ThrowIfNull(
			runningReceipt
		);
		ArgumentNullException.ThrowIfNull(
			zone
		);
		ArgumentNullException.ThrowIfNull(
			load
		);
		// Every identifier must be non-empty; scope fields below share the same error code.
		if (
			runId == Guid.Empty ||
			sessionId == Guid.Empty ||
			trainId == Guid.Empty ||
			operatorId == Guid.Empty ||
			sourceVariantId ==
				Guid.Empty
		)
			throw new InvalidDataException(
				"braking_capture_scope_invalid"
			);
		if (
			scope.MountId ==
				Guid.Empty ||
			scope.OrganizationId ==
				Guid.Empty ||
			scope.LayoutId ==
				Guid.Empty ||
			scope.RuntimeId ==
				Guid.Empty ||
			scope.CatalogRevision < 0 ||
			scope.DefinitionRevision < 0
		)
			throw new InvalidDataException(
				"braking_capture_scope_invalid"
			);
		binding.Validate(
			binding.LocomotiveId
		);
		if (binding.UnavailableReason !=
			null)
			throw new InvalidDataException(
				"braking_capture_binding_unavailable"
			);
		// Only a single-unit formation is accepted: exactly one member, which must also be the
		// sole powered locomotive and match the binding.
		if (
			formation.Members.IsDefault ||
			formation.Members.Length != 1 ||
			formation.PoweredLocomotiveIds
				.IsDefault ||
			formation
				.PoweredLocomotiveIds
				.Length != 1
		)
			throw new InvalidDataException(
				"braking_capture_formation_invalid"
			);
		var member = formation.Members[0];
		if (
			!member.IsLocomotive ||
			member.RollingStockId !=
				binding.LocomotiveId ||
			formation
				.PoweredLocomotiveIds[0] !=
				member.RollingStockId ||
			member.DecoderAddress is
				not >= 0 ||
			member.ConnectionId is null ||
			member.ConnectionId == Guid.Empty
		)
			throw new InvalidDataException(
				"braking_capture_formation_invalid"
			);
		if (
			!NativeCalibrationBaselineIdentity
				.IsBound(
					baselineIdentity
				)
		)
			throw new InvalidDataException(
				"braking_capture_source_invalid"
			);
		runningReceipt.Validate(
			running: true
		);
		// The running receipt must target this exact unit in its effective direction; e.g. a
		// member not facing forward on a forward train must have been commanded with Forward
		// false.
		if (
			runningReceipt.Command
				.LocomotiveId !=
				member.RollingStockId ||
			runningReceipt.Command
				.ConnectionId !=
				member.ConnectionId ||
			runningReceipt.Command
				.Address !=
				member.DecoderAddress ||
			runningReceipt.Command
				.Forward !=
				UnitForward(
					member,
					trainForward
				)
		)
			throw new InvalidDataException(
				"braking_capture_command_invalid"
			);
		// The zone must carry no diagnostic, have a positive length and non-empty edge and node
		// lists, since those fields are copied and later reused in the physical reference.
		if (
			zone.Diagnostic !=
				null ||
			zone.DistanceMm <= 0 ||
			zone.EdgeIds
				.IsDefaultOrEmpty ||
			zone.NodeIds
				.IsDefaultOrEmpty ||
			!NativeCalibrationGradePath
				.MatchesRetained(
					zone.Grade,
					zone.Key,
					zone.EdgeIds,
					zone.NodeIds,
					128
				)
		)
			throw new InvalidDataException(
				"braking_capture_zone_unavailable"
			);
		// The label must already be trimmed, 1 to 100 characters, with no control characters; e.g.
		// " Signal 4" fails because Trim changes it.
		if (
			referenceLabel is null ||
			referenceLabel !=
				referenceLabel.Trim() ||
			referenceLabel.Length is <= 0
				or > 100 ||
			referenceLabel.Any(
				char.IsControl
			)
		)
			throw new InvalidDataException(
				"braking_capture_reference_invalid"
			);
		load.Validate();
		// Times must have a zero offset and positive ticks; MarkServiceRequest applies the same
		// rule to its mark time.
		if (
			startedAtUtc.Offset !=
				TimeSpan.Zero ||
			startedAtUtc.UtcTicks <= 0
		)
			throw new InvalidDataException(
				"braking_capture_clock_invalid"
			);
		RunId = runId;
		Scope = scope;
		SessionId = sessionId;
		TrainId = trainId;
		OperatorId = operatorId;
		SourceVariantId =
			sourceVariantId;
		OriginalBinding = binding;
		OriginalFormation =
			formation;
		BaselineIdentity =
			baselineIdentity;
		TrainForward =
			trainForward;
		runningReceipts =
			[runningReceipt];
		zoneGrade = zone.Grade;
		zoneKey = zone.Key;
		zoneEdgeIds = zone.EdgeIds;
		zoneNodeIds = zone.NodeIds;
		this.referenceLabel =
			referenceLabel;
		this.load = load;
		StartedAtUtc = startedAtUtc;
	}

	internal Guid RunId { get; }
	internal
	NativeSessionScope Scope
	{
		get;
	}
	internal Guid SessionId
	{
		get;
	}
	internal Guid TrainId { get; }
	internal Guid OperatorId
	{
		get;
	}
	internal Guid
		SourceVariantId
	{
		get;
	}
	internal
	NativeLocomotiveSpeedBinding
		OriginalBinding
	{
		get;
	}
	internal
	NativeDynamicCalibrationFormation
		OriginalFormation
	{
		get;
	}
	internal string
		BaselineIdentity
	{
		get;
	}
	internal bool TrainForward
	{
		get;
	}
	internal
	DateTimeOffset
		StartedAtUtc
	{
		get;
	}
	/// <summary>
	/// Null until CompleteRest succeeds.
	/// </summary>
	internal
	NativeLocomotiveBrakingObservation?
		CompletedObservation =>
		observation;
	internal
	ImmutableArray<
		NativeBrakingUnitReceipt
	> RunningReceipts =>
		runningReceipts;
	internal long RunningGeneration =>
		runningReceipts[0]
			.ControlGeneration;
	/// <summary>
	/// Null until CompleteServiceStop stores a receipt.
	/// </summary>
	internal long?
		ServiceGeneration =>
		serviceStopReceipts
				.IsDefaultOrEmpty
			? null
			: serviceStopReceipts[0]
				.ControlGeneration;
	internal
	DateTimeOffset
		LastRunningAcknowledgedAtUtc =>
		runningReceipts[0]
			.AcknowledgedAtUtc;
	/// <summary>
	/// Throws until MarkServiceRequest has run.
	/// </summary>
	internal
	DateTimeOffset
		MarkedAtUtc =>
		markedAtUtc ??
		throw new InvalidDataException(
			"braking_capture_command_unavailable"
		);
	internal
	DateTimeOffset
		LastServiceAcknowledgedAtUtc =>
		serviceStopReceipts
				.IsDefaultOrEmpty
			? throw new InvalidDataException(
				"braking_capture_command_unavailable"
			)
			: serviceStopReceipts[0]
				.AcknowledgedAtUtc;
	internal string ZoneKey =>
		zoneKey;
	internal string ZoneGrade =>
		zoneGrade;
	internal ImmutableArray<Guid>
		ZoneEdgeIds =>
		zoneEdgeIds;
	internal string Status =>
		status;
	internal bool IsCompleted =>
		observation != null;
	internal bool IsCancelled =>
		cancelled;
	/// <summary>
	/// Once true, Invalidate returns the snapshot unchanged.
	/// </summary>
	internal bool IsTerminal =>
		observation != null ||
		cancelled ||
		status is
			InvalidatedStatus or
			CancelledStatus;
	internal Guid ExpectedToken =>
		expectedToken;
	internal bool HasPendingExpected =>
		status is
			ServiceRequestedStatus &&
		expectedToken != Guid.Empty;
	/// <summary>
	/// A 32-digit hyphenless variant Guid, a pipe, then the binding's metadata digest.
	/// </summary>
	internal string
		SelectedConfigurationIdentity =>
		SourceVariantId.ToString(
			"N"
		) +
		"|" +
		OriginalBinding
			.MetadataDigest;

	internal
	NativeBrakingCaptureSnapshot
		Snapshot()
	{
		return new NativeBrakingCaptureSnapshot(
			RunId,
			revision,
			status,
			reason,
			Scope,
			SessionId,
			TrainId,
			OperatorId,
			SourceVariantId,
			OriginalBinding,
			OriginalFormation,
			BaselineIdentity,
			observation
		);
	}

	/// <summary>
	/// A default service-receipt array is exported as Empty.
	/// </summary>
	internal
	NativeBrakingCaptureRecording
		Export()
	{
		return new NativeBrakingCaptureRecording(
			RunId,
			Scope,
			SessionId,
			TrainId,
			OperatorId,
			SourceVariantId,
			OriginalBinding,
			OriginalFormation,
			BaselineIdentity,
			TrainForward,
			StartedAtUtc,
			load,
			referenceLabel,
			runningReceipts,
			serviceStopReceipts
					.IsDefault
				? ImmutableArray<
					NativeBrakingUnitReceipt
				>.Empty
				: serviceStopReceipts,
			Snapshot()
		);
	}

	/// <summary>
	/// Matches only a non-empty token equal to the stored one while the request is pending; after
	/// CompleteServiceStop clears the token, a replayed token no longer matches.
	/// </summary>
	internal bool
	MatchesExpectedToken(
		Guid token
	)
	{
		return
			token !=
				Guid.Empty &&
			expectedToken == token &&
			status is
				ServiceRequestedStatus;
	}

	internal
	NativeBrakingCaptureSnapshot
	MarkServiceRequest(
		Guid token,
		DateTimeOffset markedAtUtc
	)
	{
		RequireMutable();
		// Only from running-bound, so a second mark cannot replace a pending token.
		if (status !=
			RunningBoundStatus)
			throw new InvalidDataException(
				"braking_capture_command_unavailable"
			);
		if (token == Guid.Empty)
			throw new InvalidDataException(
				"braking_capture_command_invalid"
			);
		// The mark must not precede the start and must come strictly after the running
		// acknowledgement; e.g. acknowledged at t=5 s and marked at t=5 s fails.
		if (
			markedAtUtc.Offset !=
				TimeSpan.Zero ||
			markedAtUtc.UtcTicks <= 0 ||
			StartedAtUtc >
				markedAtUtc ||
			runningReceipts[0]
					.AcknowledgedAtUtc >=
				markedAtUtc
		)
			throw new InvalidDataException(
				"braking_capture_clock_invalid"
			);
		expectedToken = token;
		// A new request starts unbound and needs its own generation.
		expectedGeneration = null;
		this.markedAtUtc =
			markedAtUtc;
		status = ServiceRequestedStatus;
		reason = null;
		revision++;
		return Snapshot();
	}

	/// <summary>
	/// No RequireMutable or revision bump here; the status check alone limits it to a pending
	/// request, and a later call replaces the bound generation.
	/// </summary>
	internal void
	BindExpectedGeneration(
		long generation
	)
	{
		if (
			status !=
				ServiceRequestedStatus ||
			expectedToken == Guid.Empty
		)
			throw new InvalidDataException(
				"braking_capture_command_unavailable"
			);
		// E.g. with running generation 7, 8 is accepted and 7 is rejected.
		if (
			generation <=
				RunningGeneration
		)
			throw new InvalidDataException(
				"braking_capture_command_invalid"
			);
		expectedGeneration =
			generation;
	}

	/// <summary>
	/// Returns false while no generation is bound, because a null expectedGeneration never equals a
	/// value.
	/// </summary>
	internal bool
	MatchesExpectedTransition(
		Guid token,
		long generation
	)
	{
		return
			MatchesExpectedToken(
				token
			) &&
			expectedGeneration ==
				generation &&
			generation >
				RunningGeneration;
	}

	internal
	NativeBrakingCaptureSnapshot
	CompleteServiceStop(
		NativeManualControlResult
			aggregate,
		NativeManualUnitResult unit,
		Guid acknowledgementId,
		long controlGeneration,
		DateTimeOffset acknowledgedAtUtc
	)
	{
		RequireMutable();
		if (
			status !=
				ServiceRequestedStatus ||
			expectedToken == Guid.Empty ||
			expectedGeneration !=
				controlGeneration
		)
			throw new InvalidDataException(
				"braking_capture_command_unavailable"
			);
		var receipt =
			NativeBrakingUnitReceipt
				.FromAcknowledged(
					aggregate,
					unit,
					acknowledgementId,
					controlGeneration,
					acknowledgedAtUtc,
					running:
						false
				);
		var running =
			runningReceipts[0];
		// The stop receipt must address the same locomotive, connection, address and direction as
		// the running receipt, and carry a newer generation.
		if (
			receipt.Command
					.LocomotiveId !=
				running.Command
					.LocomotiveId ||
			receipt.Command
					.ConnectionId !=
				running.Command
					.ConnectionId ||
			receipt.Command
					.Address !=
				running.Command.Address ||
			receipt.Command
					.Forward !=
				running.Command
					.Forward ||
			controlGeneration <=
				running
					.ControlGeneration
		)
			throw new InvalidDataException(
				"braking_capture_command_invalid"
			);
		// The acknowledgement must come strictly after the operator mark.
		if (
			markedAtUtc is not { } markedAt ||
			markedAt >=
				acknowledgedAtUtc
		)
			throw new InvalidDataException(
				"braking_capture_clock_invalid"
			);
		// State changes only after every check passes, so a rejected acknowledgement leaves the
		// request pending for another attempt.
		serviceStopReceipts =
			[receipt];
		expectedToken = Guid.Empty;
		expectedGeneration = null;
		status = AwaitingRestStatus;
		reason = null;
		revision++;
		return Snapshot();
	}

	internal
	NativeBrakingCaptureSnapshot
	CompleteRest(
		double
			distanceFromReferenceMm,
		string origin,
		DateTimeOffset observedAtUtc,
		DateTimeOffset completedAtUtc
	)
	{
		// A repeat call after completion returns the current snapshot instead of throwing.
		if (observation != null)
			return Snapshot();
		RequireMutable();
		if (
			status !=
				AwaitingRestStatus ||
			serviceStopReceipts
				.IsDefaultOrEmpty ||
			markedAtUtc is not { } markedAt
		)
			throw new InvalidDataException(
				"braking_capture_command_unavailable"
			);
		var rest =
			new NativeBrakingRestObservation(
				distanceFromReferenceMm,
				observedAtUtc,
				origin
			);
		rest.Validate();
		// The reference time is the operator mark, not the stop acknowledgement.
		var reference =
			new NativeBrakingPhysicalReference(
				zoneGrade,
				zoneKey,
				zoneEdgeIds,
				zoneNodeIds,
				Scope.LayoutId,
				referenceLabel,
				"operator-marked-service-request",
				markedAt
			);
		// Each observation gets a fresh Guid and is stored only after Validate passes; a failure
		// leaves the capture awaiting rest.
		var completed =
			new NativeLocomotiveBrakingObservation(
				Guid.NewGuid(),
				SourceVariantId,
				Scope,
				SessionId,
				TrainId,
				OperatorId,
				OriginalBinding,
				OriginalFormation,
				BaselineIdentity,
				TrainForward,
				StartedAtUtc,
				completedAtUtc,
				runningReceipts,
				serviceStopReceipts,
				reference,
				rest,
				load
			);
		completed.Validate();
		observation = completed;
		cancelled = false;
		status = CompletedStatus;
		reason = null;
		revision++;
		return Snapshot();
	}

	internal
	NativeBrakingCaptureSnapshot
	Invalidate(string failure)
	{
		ArgumentException.ThrowIfNullOrEmpty(
			failure
		);
		// Terminal captures are left as they are, so the first failure reason is kept.
		if (IsTerminal)
			return Snapshot();
		RetireExpected();
		cancelled = false;
		status =
			InvalidatedStatus;
		reason = failure;
		revision++;
		return Snapshot();
	}

	internal
	NativeBrakingCaptureSnapshot
	Cancel()
	{
		// Only completion blocks this, so it overrides an invalidated capture, and each repeat
		// raises revision again.
		if (observation != null)
			return Snapshot();
		RetireExpected();
		cancelled = true;
		status =
			CancelledStatus;
		reason =
			"braking_capture_cancelled";
		revision++;
		return Snapshot();
	}

	/// <summary>
	/// Drops the pending token without changing status; a service-requested capture with an empty
	/// token then reports no pending request in HasPendingExpected and MatchesExpectedToken.
	/// </summary>
	internal void RetireExpected()
	{
		expectedToken = Guid.Empty;
		expectedGeneration = null;
	}

	/// <summary>
	/// Uses separate error codes for a finished run and a cancelled or invalidated one.
	/// </summary>
	private void RequireMutable()
	{
		if (observation != null)
			throw new InvalidDataException(
				"braking_capture_finished"
			);
		if (
			cancelled ||
			status is
				InvalidatedStatus or
				CancelledStatus
		)
			throw new InvalidDataException(
				"braking_capture_cancelled"
			);
	}

	/// <summary>
	/// A member whose FacingForward is anything but true runs opposite to the train; e.g.
	/// trainForward true gives false for such a member.
	/// </summary>
	private static bool UnitForward(
		NativeDynamicCalibrationUnit
			member,
		bool trainForward
	)
	{
		var memberReversed =
			member.FacingForward is
				not true;
		return memberReversed
			? !trainForward
			: trainForward;
	}
}

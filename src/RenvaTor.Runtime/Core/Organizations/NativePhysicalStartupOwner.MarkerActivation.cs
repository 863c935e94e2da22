using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Ports;
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private void ObserveMarkerActivationsLocked(BlockOccupancyTick tick, DateTimeOffset now)
    {
        IEnumerable<PhysicalAutomaticRun> markerStopped = scheduleRuns.Values
            .Where(row => (row.Status is "moving" or "arriving") && row.Braking?.MarkerStop is not null);
        foreach (PhysicalAutomaticRun run in markerStopped)
        {
            var contact = ContactSpotLocked(run, tick);
            if (contact is null)
            {
                // Dropping the markers also skips the way-on decision for this run.
                run.Braking!.WithoutMarkers("organization_stop_geometry_marker_contact_unknown"); scheduleDirty = true; continue;
            }
            var refusal = MarkerAlignmentRefusalLocked(run, tick, now);
            if (refusal is not null)
            {
                run.Braking!.WithoutMarkers(refusal); scheduleDirty = true;
            }
            else if (!run.Braking!.WayOnDecided)
            {
                // The way on is decided once, from the running speed, before the first sensor arrives.
                if (!run.Braking.SearchDecided)
                {
                    // The search is decided before the way on, because WayOnClearLocked reads
                    // SearchMm.
                    run.Braking.DecideSearch(RunStopContactSearchLocked(run));
                }
                // After this, WayOnDecided keeps later passes from deciding again.
                var clear = WayOnClearLocked(run); run.Braking.DecideWayOn(clear.Clear, clear.Mm);
            }
        }
        // Which sensors have only just come on this pass.
        IReadOnlySet<Guid> sensors = ActivatedSensors(tick);
        // The first loop still runs on every pass, so refusals and way-on decisions do not wait
        // for a sensor to fire.
        if (sensors.Count == 0)
        {
            return;
        }
        foreach (PhysicalAutomaticRun run in scheduleRuns.Values.Where(row =>
            (row.Status is "moving" or "arriving") && (row.Detector is not null || (row.Braking?.HasEntry ?? false))
            && row.Braking?.MarkerStop is not null))
        {
            var braking = run.Braking!;
            var composed = ComposedBlock(run.Leg.DestinationBlockId);
            var circular = !braking.MarkerStop!.IsBlockMeasured;
            // A composed destination is skipped unless a detector is present and no entry is held.
            if (composed && (run.Detector is null || braking.HasEntry))
            {
                // A composed block is only worked here for a train whose detector answered with no entry told.
                continue;
            }
            double? estimate = null;
            OrganizationBlockEventMarker? stopAt = null;
            foreach (var marker in braking.MarkerStop.Markers.Where(row =>
                sensors.Contains(row.ReferenceId) && !braking.Activated(row)
                // On a composed last block only a boundary mark counts, and only one placed up the block.
                && (!composed || (row.TravelEnd is not null && row.DistanceMm > 0))))
            {
                var contact = ContactSpotLocked(run, tick);
                // Here an unknown contact only marks this marker as not run and moves to the next
                // one. The first loop instead drops the whole marker stop.
                if (contact is not double leading) { braking.NotRun("organization_stop_geometry_marker_contact_unknown"); scheduleDirty = true; continue; }
                var offset = MarkerAlignmentOffsetLocked(run, marker, tick, out var offsetRefusal);
                // A missing offset always carries a refusal from MarkerAlignmentOffsetLocked, so
                // the null-forgiving read holds.
                if (offset is not double alignmentOffset) { braking.NotRun(offsetRefusal!); scheduleDirty = true; continue; }
                var residual = NativePhysicalPositionEstimator.MarkerResidual(marker.DistanceMm, leading, NativePhysicalPositionEstimator.FeedbackSourceFactor);
                var alignedResidual = NativePhysicalPositionEstimator.MarkerResidual(marker.DistanceMm + alignmentOffset, leading, NativePhysicalPositionEstimator.FeedbackSourceFactor);
                var facts = MarkerPracticeFactsLocked(run, marker, residual, alignmentOffset, alignedResidual);
                var outcome = markerPracticeRules.Decide(facts, now);
                // With no practice stop, the stop falls back to the residual to the real marker,
                // not the aligned one.
                var stopMm = outcome.StopAt?.AtMm ?? residual.RunFirstMm;
                var markerId = marker.MarkerId;
                var restrictions = markerId is { } id ? input.Definition.ElementRestrictions.ForMarker(id) : ImmutableArray<ElementRestriction>.Empty;
                if (marker.Conditioned || !restrictions.IsDefaultOrEmpty)
                {
                    // The marker's fields are copied into locals so the deferred condition and the
                    // contact callback use this marker's values when they run later.
                    var type = marker.Type; var conditioned = marker.Conditioned; var contactId = marker.MarkerId;
                    // The conditioned verdict is computed later through the callback, not here.
                    // The stop distance passed with it is floored at zero.
                    braking.Activate(marker, outcome, now, () => NativeMarkerConditionRules.Decide(type, conditioned, restrictions,
                        world.CaptureAutomationConditions()), Math.Max(0, stopMm),
                        decided => world.ActivateMarkerContact(contactId, decided));
                }
                else
                {
                    braking.Activate(marker, outcome, now);
                    // Without a condition or restriction, the contact is recorded at once with
                    // this pass's time.
                    world.ActivateMarkerContact(marker.MarkerId, now);
                }
                scheduleDirty = true;
                if (composed || (circular && outcome.StopAt is not null))
                {
                    // Of the markers that fire in one pass, the one with the farthest stop wins.
                    // The -1 seed lets any stop of zero or more take the first slot. For example,
                    // stops at 80 mm and 120 mm keep 120 mm and that marker.
                    if (stopMm > (estimate ?? -1d)) { estimate = stopMm; stopAt = marker; }
                }
            }
            if (stopAt is not null)
            {
                // A block without a measured length only gets room by the marker, and the estimate
                // is floored at zero. A measured block is bound by the marker with the raw
                // estimate.
                run.Train.Position = circular ? controlEstimator.RoomByMarker(run.Train.Position, stopAt.Index, Math.Max(0, estimate!.Value))
                    : controlEstimator.BoundByMarker(run.Train.Position, stopAt.Index, estimate!.Value); run.MarkerRoomFor = (braking, stopAt);
            }
        }
    }
    /// <summary>The verdict a marker's conditioned computation answers with, traced whenever it carries a reason.</summary>
    private NativeMarkerConditionRules.Verdict? MarkerConditionLocked(string type, bool conditioned,
        Guid? markerId, Guid trainId)
    {
        var restrictions = markerId is { } id ? input.Definition.ElementRestrictions.ForMarker(id)
            : ImmutableArray<ElementRestriction>.Empty;
        var verdict = NativeMarkerConditionRules.Decide(type, conditioned, restrictions,
            world.CaptureAutomationConditions());
        if (verdict?.Reason is { } reason)
        {
            // Only verdicts that carry a reason are traced. The verdict is returned either way.
            RuntimeTrace.Write($"{reason} marker={markerId?.ToString("D") ?? "-"} type={type} train={trainId:D}: " +
                (verdict.Acts ? $"its condition could not be told, so it acts as a {type} marker must"
                    : verdict.Result == "fails" ? "its condition is false, so it does not act"
                    : "its condition could not be told, so it does not act"));
        }
        return verdict;
    }
    /// <summary>Whether the first blocks ahead of this train are clear for the full distance it needs to leave its
    /// way at the run's running speed, and that speed, in plain millimetres.</summary>
    private (bool Clear, double Mm) WayOnClearLocked(PhysicalAutomaticRun run)
    {
        // Without an estimator, speeds or a marker stop, the way is reported not clear with zero
        // speed.
        if (controlEstimator is null || controlSpeeds is null || run.Braking?.MarkerStop is not { } stop)
        {
            return (false, 0);
        }
        var last = run.Leg.Spans[^1];
        var speed = controlSpeeds.ResolveSpeed(run.Train.Position.LocomotiveId, run.Cruise, run.Leg.Forward, "");
        // An unresolved speed also reports not clear, so the way-on decision never rests on a
        // guessed speed.
        if (!speed.IsResolved)
        {
            return (false, 0);
        }
        var mmPerSecond = speed.MillimetresPerSecond;
        // The way that must be clear is the train's own stretch plus the ground it covers in the time its brake
        // takes to set in -- the one sized extent plus the reach term, not the bare extent.
        var needed = NativePhysicalPositionEstimator.MarkerStopExtentMm(stop.BlockLengthMm, stop.ArrivalTrackMm, stop.IsBlockMeasured,
            run.Braking.SearchMm).Item1 + NativePhysicalPositionEstimator.MarkerReachMm(mmPerSecond);
        // The search runs from the end of the leg's last span. Its direction comes from
        // UnmeasuredAlong when set, otherwise from whether the span runs toward increasing
        // millimetres.
        return (controlEstimator.Graph.WayOnClear(last.EdgeId, last.ToMm, last.UnmeasuredAlong ?? last.ToMm >= last.FromMm,
            needed, PointPositions()), mmPerSecond);
    }
    internal NativeMarkerPracticeRules MarkerPracticeRules => markerPracticeRules;
    /// <summary>The practice rules' view of one marker's own event, from the numbers the caller already decided:
    /// the residual to the real marker, the alignment offset, and the residual with that offset applied.</summary>
    private NativeMarkerPracticeFacts MarkerPracticeFactsLocked(PhysicalAutomaticRun run,
        OrganizationBlockEventMarker marker, MarkerResidualDecision residual, double alignmentOffsetMm,
        MarkerResidualDecision aligned) =>
        NativeMarkerPracticeFacts.Reached(
            marker, residual, alignmentOffsetMm, aligned, run.Braking!.MarkerStop!,
            run.IsRunTo ? null : run.Plan.ScheduleId, true, run.Plan.TrainId,
            controlSpeeds, run.Train.Definition,
            run.Train.Position.LocomotiveId, run.Leg.Forward);
    /// <summary>The one reason none of this train's markers may drive its stop, or null when the alignment can
    /// run.</summary>
    private string? MarkerAlignmentRefusalLocked(PhysicalAutomaticRun run, BlockOccupancyTick pass, DateTimeOffset now)
    {
        var stop = run.Braking?.MarkerStop;
        // With no aligned markers there is nothing to refuse, even if the train length is unknown.
        if (stop is null || stop.Markers.All(row => row.Alignment is null))
        {
            return null;
        }
        if (!markerPracticeRules.ReadsAlignment(now))
        {
            return "organization_stop_geometry_marker_alignment_rules_absent";
        }
        var units = TrainUnitsLocked(run.Train.Definition, pass);
        // The length is only checked to exist; its value is not used here.
        if (units is null || NativeTrainPoints.LengthMm(units, input.Definition.Roster.Inventory.ToDictionary(row => row.Id)) is null)
        {
            return "organization_stop_geometry_marker_train_length_unknown";
        }
        return null;
    }
    /// <summary>How far behind the train's leading end a marker's train point lies, or null with the refusal when
    /// that cannot be told.</summary>
    private double? MarkerAlignmentOffsetLocked(PhysicalAutomaticRun run, OrganizationBlockEventMarker marker,
        BlockOccupancyTick pass, out string? refusal)
    {
        refusal = null;
        if (marker.Alignment is not { } alignment)
        {
            // An unaligned marker gets offset 0, so its aligned residual equals its plain
            // residual.
            return 0;
        }
        var units = TrainUnitsLocked(run.Train.Definition, pass);
        if (units is null)
        {
            refusal = "organization_stop_geometry_marker_train_length_unknown";
            return null;
        }
        var offset = NativeTrainPoints.BehindLeadingEndMm(marker.TrainPoint, units,
            input.Definition.Roster.Inventory.ToDictionary(row => row.Id), out var trainPointReason);
        if (offset is null)
        {
            // Only an unknown length keeps its own refusal; every other train-point reason becomes
            // source_unsupported.
            refusal = trainPointReason == "train_point_length_unknown"
                ? "organization_stop_geometry_marker_train_length_unknown" : "organization_stop_geometry_source_unsupported";
        }
        return offset;
    }
    /// <summary>Every sensor and flagman that activated on one capture.
    /// A sensor that activated on one tick need not still be active on a later one, so a per-sensor read of
    /// current state can miss it entirely; reading the occupancy policy's own change events once per pass
    /// does not.</summary>
    internal static IReadOnlySet<Guid> ActivatedSensors(BlockOccupancyTick tick)
    {
        ArgumentNullException.ThrowIfNull(tick);
        // Contact and flagman ids go into one set. A sensor reported twice in one tick counts
        // once.
        return tick.ContactChanges.Where(change => change.Activated).Select(change => change.TargetId)
            .Concat(tick.FlagmanChanges.Where(change => change.Activated).Select(change => change.FlagmanId))
            .ToHashSet();
    }
    /// <summary>Marks the runs of this train that a marker bound in its current block as stopped short of their
    /// marker room, once the train's position carries a marker or unmeasured room.</summary>
    private void NoteMarkerRoomShortLocked(PhysicalTrainControl train)
    {
        // Without marker or unmeasured room on the position, no run is marked short.
        if (train.Position.MarkerRoom is null && train.Position.UnmeasuredRoom is null)
        {
            return;
        }
        // Only non-terminal runs of this same train object that hold marker room and whose
        // destination is the train's current block are marked.
        foreach (var run in scheduleRuns.Values.Where(row => ReferenceEquals(row.Train, train) && !row.Terminal
            && row.MarkerRoom is not null && train.Position.BlockId == row.Leg.DestinationBlockId))
        {
            run.Braking?.NotRun("organization_stop_geometry_marker_room_short");
            scheduleDirty = true;
        }
    }
    /// <summary>The marker notes the one reply carries, at most 64 of them.</summary>
    private static ImmutableArray<PhysicalScheduleMarkerNote>? MarkerNotes(PhysicalAutomaticRun run)
    {
        var notes = run.Leg.ListedMarkers?.Select(row => new PhysicalScheduleMarkerNote(row.Type, row.ReferenceId, row.Reason)).ToList() ?? new();
        if (run.MarkerRoom is { } room)
        {
            notes.Add(new PhysicalScheduleMarkerNote(room.Type, room.ReferenceId, "organization_stop_geometry_marker_room_bound")
            { MarkerIndex = room.Index });
        }
        else if (run.StoppedOnComposedEntry)
        {
            // A train that stopped on a composed block's entry names the markers that latched as the cause.
            if (run.Braking?.MarkerStop is { } latched)
            {
                notes.AddRange(latched.Markers.Select(
                    row => new PhysicalScheduleMarkerNote(row.Type, row.ReferenceId, "organization_stop_geometry_marker_latch_not_own_sensor")));
            }
        }
        else if (run.Braking is { MarkerStop: not null, AnyMarkerActivated: false, SearchMm: null } && run.Arrival is not null)
        {
            // This note is only added when braking had markers, none activated, the search bound
            // was not the stop, and the run has arrived.
            notes.Add(new PhysicalScheduleMarkerNote("", null, "organization_stop_geometry_marker_sensor_not_seen"));
        }
        if (run.Braking?.MarkerExtentKnown is false)
        {
            notes.Add(new PhysicalScheduleMarkerNote("", null, "organization_stop_geometry_marker_bound_extent_unknown"));
        }
        if (run.Braking?.MarkerRampShort is true)
        {
            notes.Add(new PhysicalScheduleMarkerNote("", null, "organization_stop_geometry_marker_ramp_short"));
        }
        if (run.Braking?.MarkerReason is { } markerReason)
        {
            notes.Add(new PhysicalScheduleMarkerNote("", null, markerReason));
        }
        // The cap is applied after every note is added. Many listed markers can therefore push out
        // the later reason notes. No notes gives null, not an empty array.
        return notes.Count == 0 ? null : ImmutableCollectionsMarshal.AsImmutableArray(notes.Take(64).ToArray());
    }
    /// <summary>Where a running train's leading vehicle's facing end is -- in the same terms a sensor is measured on.</summary>
    private double? ContactSpotLocked(PhysicalAutomaticRun run, BlockOccupancyTick pass) =>
        ContactSpotLocked(run.Train.Definition, run.Leg.Forward, pass);
    /// <summary>Where <paramref name="consist"/>'s leading vehicle's facing end is, in the same terms a sensor is
    /// measured on, from the train's own units and each vehicle's own length.</summary>
    private double? ContactSpotLocked(SoftwareConsistDefinition consist, bool forward, BlockOccupancyTick pass)
    {
        var units = TrainUnitsLocked(consist, pass);
        return units is null
            ? null
            : NativeTrainContactSpot.LeadingContactMm(units, input.Definition.Roster.Inventory.ToDictionary(row => row.Id), forward);
    }
    /// <summary>This train's formed order, once an assembled car is present, otherwise the plain-consist
    /// ordering every working consist already used.</summary>
    private IReadOnlyList<NativeTrainContactSpot.Unit>? TrainUnitsLocked(SoftwareConsistDefinition consist, BlockOccupancyTick pass)
    {
        var serviceRow = input.Definition;
        // Which assembled cars this consist forms, read from this pass's capture.
        if (!NativePhysicalOperatingEquipment.TryFormedCarIds(serviceRow, world.Capture(pass), consist.TrainId, out var formedCarIds))
        {
            return null;
        }
        // Locomotives are ordered by their Position so the leading one comes first.
        var powerUnits = consist.PowerUnits.OrderBy(unit => unit.Position).ToArray();
        var roster = serviceRow.Roster.Inventory.ToDictionary(row => row.Id);
        if (formedCarIds is not null)
        {
            // The locomotives in their coupling order lead, followed by the formed cars.
            var units = new List<NativeTrainContactSpot.Unit>();
            units.AddRange(powerUnits.Select(unit => new NativeTrainContactSpot.Unit(unit.LocoId,
                unit.FacingForward, 0)));
            // Formed cars carry no facing, and every unit starts at offset 0.
            units.AddRange(formedCarIds.Select(id => new NativeTrainContactSpot.Unit(id, null, 0)));
            IReadOnlyList<NativeTrainContactSpot.Unit> formed = units;
            return formed;
        }
        return NativeTrainContactSpot.Units(
            serviceRow.Roster.Consists.SingleOrDefault(row => row.TrainId == consist.TrainId),
            powerUnits.Select(unit => unit.LocoId).ToArray(), roster);
    }
    /// <summary>One mechanic reply, bounded to what any caller accepts. An over-limit snapshot names the refusal
    /// instead of an unaccepted reply.</summary>
    private PhysicalMechanicResult MechanicFrame(bool success, PhysicalMechanicSnapshot snapshot, string? error)
    {
        // The reply is serialized once only to measure it against the size limit. Over the limit
        // the snapshot is dropped, and the refusal depends on the action's outcome: a succeeded
        // action reports physical_mechanic_unavailable, a failed one account_outcome_uncertain, so
        // the caller cannot read the drop as a plain failure.
        return JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length > 4456448
            ? new PhysicalMechanicResult(false, null, success ? "physical_mechanic_unavailable" : "account_outcome_uncertain")
            : new PhysicalMechanicResult(success, snapshot, error);
    }
    /// <summary>The mechanic read this body actually serves right now, with an outer refusal and an inactive
    /// control folded in.</summary>
    private PhysicalMechanicSnapshot MechanicSnapshot(PhysicalMechanicRequest request, Guid actor,
        string? outerRefusal = null)
    {
        var mechanicalTrain = MechanicTrain(request.TrainId);
        var snapshot = world.CaptureMechanic(SessionId, request.TrainId, actor,
            mechanicalTrain, MechanicUnitStopped);
        if (outerRefusal is not null)
        {
            // Reasons already set are kept; the outer refusal only fills what is empty. Movement
            // is refused only for actions UnsafeMechanicAction names.
            snapshot = snapshot with { CanCreate = false, CreateReason = snapshot.CreateReason ?? outerRefusal,
                MovementRefusal = snapshot.MovementRefusal ?? (UnsafeMechanicAction(request.Command?.Action) ? outerRefusal : null) };
        }
        // An ending control counts as inactive even while controlActive is still set.
        if (!controlActive || controlEnding)
        {
            // The authority's behavioural work rows mean nothing once no run stack is still under way.
            snapshot = snapshot with
            {
                CanCreate = false,
                CreateReason = snapshot.CreateReason ?? "native_physical_control_inactive",
                Work = snapshot.Work.IsDefault ? snapshot.Work : snapshot.Work.Select(row =>
                    row with { AssignedOperatorId = null, AllowedActions = ImmutableArray<string>.Empty }).ToImmutableArray()
            };
        }
        return new PhysicalMechanicSnapshot(ControlSnapshot(), snapshot);
    }
}

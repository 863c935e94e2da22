/*
 * Checks that an organization session state agrees with the rest of a simulation document: baggage
 * windows, yardmaster, hostler and engineer jobs, conductor jobs with their passenger and ground
 * work, and, when a dispatcher exists, the dispatcher's messages and requests. Every rule is a
 * boolean condition handed to Session.Require. The checks read the document and the organization
 * state but change neither. Validate runs the sections in turn and derives the arguments for
 * ValidateGroundQueue, which holds the ground-work rules shared by the passenger path and the
 * per-ground-work loop. Only two local values carry state across steps: the replayed dispatcher
 * aspects dictionary and the builder of expected parked cuts.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Checks one ground-work record against the conductor expected to own it. With assigned false,
    /// the work must be an untouched "yard-move" whose orders are all "ready", with no owner, no
    /// claim session and generation 0. With assigned true, it must be owned by that conductor,
    /// still open, reachable from the conductor, and mirrored order for order by a freight progress
    /// queue. Its protection flag must also fit its status. Validate calls this for each passenger
    /// ground work, with assigned forced true, and for each active entry of
    /// organizations.GroundWork.
    /// </summary>
    private static void ValidateGroundQueue(
        OrganizationGroundWorkState ground,
        OrganizationConductorJobState conductor,
        bool assigned,
        Guid? owner,
        Guid? claimSession,
        long generation,
        SimulationGroundProtection flag,
        OrganizationConductorFreightState? freight)
    {
        Session.Require(ground is not null);
        // A claim session must be present exactly when the work is "claimed" or a
        // not-yet-completed work has an order with a completed move sequence. The lambda reads
        // ground.Completed, not a flag on the order, so a completed work needs a session only when
        // its status is "claimed". For example, status "running", not completed, with one order
        // whose CompletedMoveSequence is 4, demands a claim session.
        Session.Require(claimSession.HasValue ==
            ((ground.Status == "claimed") || (ground.Orders.Any(order => !ground.Completed && order.CompletedMoveSequence is not null))));
        // Unassigned work must carry no ownership data at all and must still be a fresh yard move.
        // The Any() test makes an empty order list fail, even though All would pass it vacuously.
        if (!assigned)
        {
            Session.Require(owner is null);
            Session.Require(claimSession is null);
            Session.Require(generation == 0L);
            Session.Require(ground.Class == "yard-move");
            Session.Require(ground.Orders.Any() && ground.Orders.All(order => order.Status == "ready"));
        }
        else
        {
            // An assigned work always needs a claim session, so together with the rule above it
            // must be "claimed" or have a partly completed order.
            Session.Require(claimSession.HasValue);
            Session.Require(owner == conductor.ConductorJobId);
            Session.Require(!ground.Completed);
            Session.Require(freight is not null);
            // FenceUsed protection is rejected on every assigned work, whatever its status.
            Session.Require(flag != SimulationGroundProtection.FenceUsed);
            // The conductor must be "running" or "held", and the ground job id must be reachable
            // from it through at least one link. The links are the freight progress's
            // GroundWorkId, the conductor's ground work, its station cargo, or the passenger's
            // baggage, station or ticket-book jobs.
            var owns = conductor is not null && conductor.Status is "running" or "held" &&
                (freight!.GroundWorkId == ground.GroundJobId ||
                 conductor.GroundWork?.GroundJobId == ground.GroundJobId ||
                 conductor.StationCargo?.CargoJobId == ground.GroundJobId ||
                 (conductor.Passenger is { } passenger &&
                  (passenger.Baggage?.BaggageJobId == ground.GroundJobId ||
                   passenger.Stations.Any(job => job.StationJobId == ground.GroundJobId) ||
                   passenger.TicketBooks.Any(job => job.TicketBookId == ground.GroundJobId))));
            Session.Require(owns);
            var queue = freight!.Orders;
            // The freight queue must mirror the ground orders one-to-one by index. The indexed
            // comparisons below rely on the two arrays having the same length.
            Session.Require(ground.Orders.Length == queue.Length);
            // Three status and protection cases. A "held" work under Stop must differ from its
            // freight counterpart in at least one order. A "held" work under any other flag must
            // match it order for order through EqualOrders. Any other status allows only None or
            // FenceReady.
            if (ground.Status == "held" && flag == SimulationGroundProtection.Stop)
                Session.Require(queue.Where((order, index) =>
                    !OrganizationOperatingSessionStateReader.GroundOrderEqual(order, ground.Orders[index])).Any());
            else if (ground.Status == "held")
                Session.Require(EqualOrders(ground, queue));
            else
                Session.Require(flag is SimulationGroundProtection.None or SimulationGroundProtection.FenceReady);
            // Completed move sequences must agree at every index, even in the Stop case where
            // other order fields are required to differ somewhere.
            for (var index = 0; index < queue.Length; index++)
                Session.Require(ground.Orders[index].CompletedMoveSequence == queue[index].CompletedMoveSequence);
            // When an order past "pending" lists no freight cars (a default or empty array), no
            // protection flag may be set.
            if (owner is null || ground.Orders.Any(order => order.Status != "pending" && order.FreightCarIds.IsDefaultOrEmpty))
                Session.Require(flag == SimulationGroundProtection.None);
            // A "claimed" work may not yet have a running order. A "held" work needs one of three
            // things: a protection flag, some ground order that has progressed (complete, running
            // or with a completed move sequence), or a freight queue with no complete or running
            // order.
            if (ground.Status == "claimed")
                Session.Require(ground.Orders.All(order => order.Status != "running"));
            else if (ground.Status == "held")
                Session.Require(flag != SimulationGroundProtection.None ||
                    ground.Orders.Any(order => order.Status is "complete" or "running" || order.CompletedMoveSequence is not null) ||
                    freight!.Orders.All(order => order.Status is not ("complete" or "running")));
        }
    }
    /// <summary>
    /// Runs every cross-check between the document and the organization state. The sections run in
    /// order: baggage, yardmaster jobs, hostler jobs, engineer jobs, conductor jobs with their
    /// passenger and ground work, ground-work claim uniqueness, equipment positions, conductor
    /// passenger detail, then dispatcher rules. The dispatcher rules at the end are split by
    /// whether organizations.Dispatcher is null. Several sections read the same event log with
    /// different filters, and each filter decides which events a rule sees.
    /// </summary>
    public static void Validate(Document document, OrganizationSessionState organizations)
    {
        // Items without a Check, and null items, are selected so the condition can reject the
        // nulls. Each remaining unchecked item must be scheduled on a car that has a baggage
        // handling window.
        foreach (var item in document.BaggageState.Items.Where(item => item is null || item.Check is null))
            Session.Require(item is not null && organizations.BaggageHandling.Any(window => window.RollingStockId == item.ScheduledCarId));
        // Null windows are rejected here. The next loop reads window.Open on every entry.
        Session.Require(!organizations.BaggageHandling.Any(window => window is null));
        // For each open window, when every checked item is "unloaded" or "claimed" (true when no
        // item is checked), exactly one unchecked item must be scheduled on the window's car. For
        // example, an open window for car A with two unloaded checked items and one unchecked item
        // on A passes. Zero or two unchecked items on A fail.
        foreach (var window in organizations.BaggageHandling.Where(window =>
            window.Open && document.BaggageState.Items.Where(item => item.Check is not null).All(item => item.Stage is "unloaded" or "claimed")))
            Session.Require(document.BaggageState.Items.Count(item => item.Check is null &&
                item.ScheduledCarId == window.RollingStockId) == 1);
        // Active yardmaster jobs are materialized once because the loop counts over the whole set
        // for every job.
        var hostlers = organizations.YardmasterJobs.Where(job => job.Status is "running" or "paused").ToArray();
        foreach (var job in hostlers)
        {
            Session.Require(document.Network.Stations.Any(station => station.StationId == job.TerminalId));
            // Among active jobs, a job id may appear only once and a responsible yard may have
            // only one active job.
            Session.Require(hostlers.Count(other => other.YardmasterJobId == job.YardmasterJobId) == 1 &&
                hostlers.Count(other => other.ResponsibleYardId == job.ResponsibleYardId) == 1);
            // The events for a job must have sequence ids that rise with time. The sorted ids must
            // equal the ids ordered by Earliest, with ties broken by SequenceId. For example, seq
            // 5 at t=10 and seq 7 at t=9 gives sorted [5,7] but time order [7,5], so the check
            // fails.
            var events = document.Operations.Events.Where(entry => entry.ReferenceId == job.YardmasterJobId).ToArray();
            var eventsSequence = events.Select(entry => entry.SequenceId).Order().ToImmutableArray();
            Session.Require(eventsSequence.SequenceEqual(events.OrderBy(entry => entry.Earliest).ThenBy(entry => entry.SequenceId).Select(entry => entry.SequenceId)));
            // A finished job must be paused and stamped with its latest event time. A paused job
            // with an adjustment must have a "cars-coupled" event as its last event once
            // coupled-away and cleared events are ignored, with the checkpoint on the
            // second-newest sequence id. Any other job checkpoints on its newest id. The [^2] and
            // [^1] indexes assume at least two events and one event.
            if (job.CompletedWorkAt is not null)
                Session.Require(job.Status == "paused" && job.CompletedWorkAt == events.Select(entry => entry.Earliest).Max());
            else if (job.Status == "paused" && job.Adjustment is not null)
            {
                var last = Session.Last(events, entry => entry.Kind is not ("cars-coupled-away" or "hostler-occurrence-cleared"));
                Session.Require(last.Kind == "cars-coupled" && eventsSequence[^2] == job.CheckpointEventSequence);
            }
            else
                Session.Require(job.CheckpointEventSequence == eventsSequence[^1]);
        }
        // Unlike the active-only rules above, this applies to every yardmaster job: each train has
        // at most one.
        Session.Require(organizations.YardmasterJobs.GroupBy(job => job.TrainId).All(group => group.Count() == 1));
        Session.Require(!organizations.HostlerJobs.Any(row => row is null));
        // Hostler rows that are not "handed-off" are limited to one per train, so a handed-off row
        // may coexist with a live one for the same train.
        Session.Require(!organizations.HostlerJobs.Where(row => row.Stage != "handed-off").GroupBy(row => row.TrainId).Any(group => group.Count() > 1));
        foreach (var row in organizations.HostlerJobs)
        {
            Session.Require(document.Network.Yards.Any(yard => yard.YardId == row.ResponsibleYardId));
            Session.Require(document.Network.Dispatch.Any(area => area.AreaId == row.DispatchAreaId));
            // A completed hostler row needs a completion time and a "shift-ended" event. That
            // event is looked up by the row's YardmasterJobId, not its HostlerJobId.
            if (row.Status == "completed")
                Session.Require(row.CompletedWorkAt is not null &&
                    document.Operations.Events.Any(entry => entry.ReferenceId == row.YardmasterJobId && entry.Kind == "shift-ended"));
            // A failed row checkpoints on a "failed" event, has no completion time or resume
            // point, and still holds both cars and couplings.
            if (row.Status == "failed")
                Session.Require(row.CheckpointEvent.Kind == "failed" && row.CompletedWorkAt is null &&
                    row.Resume is null && !row.Cars.IsDefaultOrEmpty && !row.Couplings.IsDefaultOrEmpty);
            // With a locomotive, the first car must be that locomotive, with a non-empty id and a
            // declared position that is absent or non-negative. Four of its text fields must also
            // pass EquipmentText. Cars[0] assumes the car list is non-empty whenever a locomotive
            // is set.
            if (row.Locomotive is not null)
            {
                var equipment = row.Cars[0];
                var equipmentValid = equipment.RollingStockId == row.Locomotive.RollingStockId &&
                    equipment.IsLocomotive && equipment.RollingStockId != Guid.Empty &&
                    equipment.DeclaredPosition is null or >= 0;
                Session.Require(equipmentValid && OrganizationOperatingSessionStateReader.EquipmentText(equipment.Name) &&
                    OrganizationOperatingSessionStateReader.EquipmentText(equipment.RoadName) &&
                    OrganizationOperatingSessionStateReader.EquipmentText(equipment.RoadNumber) &&
                    OrganizationOperatingSessionStateReader.EquipmentText(equipment.RollingStockType));
            }
            // Each move-plan entry is resolved through Session.Single to the one non-locomotive
            // car with its id. The resolved list, after Distinct, must equal the plan itself. For
            // example, the plan [B, C] over cars [Loco, B, C] resolves to [B, C] and passes. The
            // plan [B, B] collapses to [B] and fails.
            Session.Require(row.MovePlan.IsDefaultOrEmpty || row.Cars.IsDefaultOrEmpty || row.MovePlan.SequenceEqual(
                row.MovePlan.Select(source => Session.Single(row.Cars,
                    car => car.RollingStockId == source.RollingStockId && car.RollingStockId != row.Locomotive?.RollingStockId)).Distinct()));
            // The non-locomotive car count must equal the plan length, with a default or empty
            // plan counting as 0. Together with the rule above, every non-locomotive car appears
            // in the plan exactly once.
            Session.Require(row.Cars.IsDefaultOrEmpty || (row.Cars.Count(car => row.Locomotive is null || car.RollingStockId != row.Locomotive.RollingStockId) ==
                (row.MovePlan.IsDefaultOrEmpty ? 0 : row.MovePlan.Length)));
            // The first coupling names the end the cut is held from: "head-end" without a
            // locomotive, "tail-end" with one.
            Session.Require(row.Cars.IsDefaultOrEmpty || row.Couplings.IsDefaultOrEmpty || row.Couplings[0] == (row.Locomotive is null ? "head-end" : "tail-end"));
            // The && binds tighter than ||, so an adjustment needs one of two shapes: zero
            // distance with no checkpoint reference and no passing track, or any positive
            // distance. A negative distance fails both. It also needs a resume point and the
            // locomotive as the last car. When Locomotive is null the comparison is against null
            // and is false, so an adjustment then fails.
            Session.Require(row.Adjustment is null || (row.Resume is not null && row.Cars[^1].RollingStockId == row.Locomotive?.RollingStockId &&
                (row.Adjustment.Distance == 0 && row.CheckpointEvent.ReferenceId is null && row.Adjustment.PassingTrackSectionId is null ||
                 row.Adjustment.Distance > 0)));
            // Only kinds listed in HostlerEvent count toward a hostler job's event order and
            // checkpoint. The rising-sequence rule is the same as for yardmaster jobs.
            var events = document.Operations.Events.Where(entry => OrganizationOperatingSessionStateReader.HostlerEvent(entry.Kind) && entry.ReferenceId == row.HostlerJobId).ToArray();
            var eventsSequence = events.Select(entry => entry.SequenceId).Order().ToImmutableArray();
            Session.Require(eventsSequence.SequenceEqual(events.OrderBy(entry => entry.Earliest).ThenBy(entry => entry.SequenceId).Select(entry => entry.SequenceId)));
            // An "arrived" checkpoint needs a recorded "cars-coupled-away" event and no pending
            // adjustment or resume. A "cars-coupled-away" checkpoint only needs the latter.
            if (row.CheckpointEvent.Kind == "arrived")
                Session.Require(row.Adjustment is null && row.Resume is null &&
                    document.Operations.Events.Any(entry => entry.ReferenceId == row.HostlerJobId &&
                        entry.Kind == "cars-coupled-away"));
            if (row.CheckpointEvent.Kind == "cars-coupled-away")
                Session.Require(row.Adjustment is null && row.Resume is null);
            if (row.Status == "paused")
            {
                // The adjustment kinds include all three cleared kinds. So a paused row with an
                // occurrence may have no adjustment event at all, while a row without one may have
                // no cleared event. The ternary binds looser than &&, so the occurrence branch
                // also needs its checkpoint event in the log.
                var adjustment = document.Operations.Events.Any(entry => entry.ReferenceId == row.HostlerJobId &&
                    entry.Kind is "route-occurrence-recorded" or "hostler-route-released" or "hostler-approach-started" or
                        "hostler-occurrence-cleared" or "hostler-track-window-amended" or
                        "hostler-track-window-expired" or "hostler-follow-limit-expired" or
                        "hostler-follow-limit-retrieved" or "hostler-adjustment-acknowledged");
                var cleared = document.Operations.Events.Any(entry => entry.ReferenceId == row.HostlerJobId &&
                    entry.Kind is "hostler-occurrence-cleared" or "hostler-track-window-expired" or "hostler-follow-limit-expired");
                Session.Require(row.Occurrence is null ? !cleared : !adjustment &&
                    document.Operations.Events.Any(entry => entry.ReferenceId == row.HostlerJobId &&
                        entry.SequenceId == row.Occurrence.Checkpoint.SequenceId));
                // Moving must be true exactly when some "departed" event has no later
                // "follow-limit-ended" event for the job. For example, departed at seq 10 and
                // follow-limit-ended at seq 12 means not moving, while follow-limit-ended only at
                // seq 8 leaves the job moving.
                Session.Require(row.Moving == document.Operations.Events.Any(entry =>
                    entry.ReferenceId == row.HostlerJobId && entry.Kind == "departed" &&
                    document.Operations.Events.All(other => other.ReferenceId != row.HostlerJobId ||
                        other.Kind != "follow-limit-ended" || other.SequenceId < entry.SequenceId)));
                // A follow-limit occurrence that is still in the occurrence table must report its
                // live status: Active as "running", Clear as "cleared", and any other status as
                // "expired". Any other case must leave the status null.
                if (row.Occurrence?.Kind == "follow-limit" &&
                    document.Operations.Occurrences.TryGetValue(row.Occurrence.OccurrenceKey, out var live))
                    Session.Require(row.OccurrenceStatus == live.Status switch
                    {
                        OperatingOccurrenceRecordStatus.Active => "running",
                        OperatingOccurrenceRecordStatus.Clear => "cleared",
                        _ => "expired"
                    });
                else
                    Session.Require(row.OccurrenceStatus is null);
                // An adjustment that moves a non-zero distance needs an occurrence.
                Session.Require(row.Adjustment is null || row.Adjustment.Distance == 0 || row.Occurrence is not null);
            }
            else
                Session.Require(row.OccurrenceStatus is null && !row.Moving);
            // The checkpoint rules mirror the yardmaster ones, with an occurrence case added. The
            // last job event must carry the occurrence key, and the checkpoint is the
            // second-newest sequence id. A recorded region figure must match a ForeignRouteRegion
            // on the live occurrence, unless the occurrence is gone. Enumerable.Last throws when
            // no event qualifies.
            if (row.CompletedWorkAt is not null)
                Session.Require(row.Status == "paused" && row.CompletedWorkAt == events.Select(entry => entry.Earliest).Max());
            else if (row.Status == "paused" && row.Adjustment is not null)
            {
                var last = events.Last(entry => entry.Kind != "hostler-occurrence-cleared");
                Session.Require(last.Kind == "cars-coupled" && eventsSequence[^2] == row.CheckpointEventSequence);
            }
            else if (row.Occurrence is not null)
                Session.Require(lastReferenced(row.Occurrence.OccurrenceKey) &&
                    row.CheckpointEventSequence == eventsSequence[^2] &&
                    (!document.Operations.Occurrences.TryGetValue(row.Occurrence.OccurrenceKey, out var occurrence) ||
                     row.Occurrence.RegionFigure is null ||
                     occurrence.Region is ForeignRouteRegion region && region.Figure == row.Occurrence.RegionFigure));
            else
                Session.Require(row.CheckpointEventSequence == eventsSequence[^1]);
            // A local function that captures row; C# allows it to be declared after its use above.
            // It returns whether the newest hostler event for this job has the given reference.
            bool lastReferenced(string key) => document.Operations.Events.Last(entry =>
                OrganizationOperatingSessionStateReader.HostlerEvent(entry.Kind) && entry.ReferenceId == row.HostlerJobId).ReferenceId == key;
        }
        // ToDictionary throws on a duplicate TrainId, so two active engineer jobs on one train
        // stop the check before the count comparison.
        Session.Require(organizations.EngineerJobs.Where(row => row.Status is "running" or "paused")
            .ToDictionary(row => row.TrainId, row => (row.CrewId, row.ShiftId)).Count ==
            organizations.EngineerJobs.Count(row => row.Status is "running" or "paused"));
        // Across all statuses, a train's engineer jobs all share one crew.
        foreach (var group in organizations.EngineerJobs.GroupBy(row => row.TrainId, row => row.CrewId))
            Session.Require(group.Distinct().Count() == 1);
        // A job's Parent takes one of two forms. A "train-operation" parent for the same train and
        // plan takes its crew and shift either from a crew duty tenure, or, with no parent
        // operation, directly, which also needs tenure and crew-job counts to match. A
        // "planning-simulation" parent belongs to the lifecycle run and has empty plan, schedule,
        // crew and shift. Entry and status must agree. The Health switch checks its occurrence
        // state against incidents or source occurrences, and an unknown state fails.
        foreach (var row in organizations.EngineerJobs)
            Session.Require(document.Network.Yards.Any(yard => yard.YardId == row.ResponsibleYardId) &&
                (row.Parent is { Kind: "train-operation", Id: { } parentTrain } parent &&
                    parentTrain == row.TrainId && row.TrainPlanId == parent.TrainPlanId &&
                    (((parent.ParentOperationId is { } duty && document.Organizations.CrewDutyTenures.TryGetValue(duty, out var assignment) &&
                       assignment.Event.CrewId == parent.ParentId && assignment.Event.ShiftId == parent.ParentShiftId &&
                       row.CrewId == parent.ParentId && row.ShiftId == parent.ParentShiftId) ||
                      (parent.ParentOperationId is null && parent.ParentId == row.CrewId && parent.ParentShiftId == row.ShiftId &&
                       document.Organizations.CrewDutyTenures.Count == document.Organizations.CrewJobs.Count)) &&
                     (!row.MovementSchedule.IsDefaultOrEmpty || parent.EngineerJobId is null)) ||
                 (row.Parent is { Kind: "planning-simulation", Id: { } runId, ShiftId: null, TrainPlanId: null, EngineerJobId: not null } &&
                    runId == document.Controls.Lifecycle?.OperationRunId && row.TrainPlanId is null &&
                    row.MovementSchedule.IsEmpty && row.CrewId == default && row.ShiftId == default)) &&
                (row.Status is not ("completed" or "failed") || row.Entry is null || row.Entry.IsCompleted || row.Entry.IsTerminated) &&
                (row.Status != "completed" || row.Entry is not null || row.Health is not null) &&
                (row.Status is "created" or "completed" || row.Entry is not null) &&
                row.Health?.OccurrenceState switch
                {
                    "stopped-by-source" => row.Health.OccurrenceIncidentId is not null &&
                        document.Simulation.Incidents.TryGetValue(row.Health.OccurrenceIncidentId.Value, out var incident) &&
                        incident.SourceCode == row.Health.OccurrenceCode,
                    "awaiting-reset" => document.SourceOperations.Occurrences.TryGetValue(row.Health.OccurrenceKey!, out var occurrence) &&
                        occurrence.State == OperatingOccurrenceState.Resetting,
                    "observed" => document.SourceOperations.Occurrences.TryGetValue(row.Health.OccurrenceKey!, out var occurrence) &&
                        occurrence.State == OperatingOccurrenceState.Active,
                    "reset-refused" => row.Health.OccurrenceKey is null || document.SourceOperations.Occurrences.TryGetValue(row.Health.OccurrenceKey, out var occurrence) &&
                        occurrence.State == OperatingOccurrenceState.Active,
                    null => row.Health is null || row.Health.OccurrenceCode is null && row.Health.OccurrenceState is "none" or "cleared",
                    _ => false
                } is true);
        // With zero or several active engineer jobs, either no lifecycle exists or some engineer
        // job is inactive.
        if (organizations.EngineerJobs.Count(row => row.Status is "running" or "paused") != 1)
            Session.Require(document.Controls.Lifecycle is null || document.Organizations.EngineerJobs.Any(row => row.Status is not ("running" or "paused")));
        else
        {
            // Single finds exactly one row because this branch requires a count of one. That job
            // must be a bare planning-simulation job for the pre-schedule simulation, and the next
            // schedule key must equal its TrainId in "N" form, 32 hex digits without hyphens.
            var row = organizations.EngineerJobs.Single(row => row.Status is "running" or "paused");
            var session = Session.PreScheduleRecord(document);
            Session.Require(row.Parent is { Kind: "planning-simulation", Id: { } runId, ShiftId: null, TrainPlanId: null, EngineerJobId: not null } &&
                runId == session.SimulationId && row.TrainPlanId is null &&
                row.MovementSchedule.IsEmpty && row.CrewId == default &&
                row.ShiftId == default &&
                row.Health is null &&
                document.Schedules.NextEntryKey == row.TrainId.ToString("N"));
        }
        // Every deferred jurisdiction change must have its Session.Passing counterpart in the log.
        foreach (var entry in document.Operations.Events.Where(fact => fact.Kind == "jurisdiction-change-deferred"))
            Session.Require(document.Operations.Events.Contains(Session.Passing(entry)));
        // There can be no more active engineer jobs than schedule entries accepted by
        // EngineerEntryKey.
        Session.Require(organizations.EngineerJobs.Count(row => row.Status is "running" or "paused") <=
            document.Schedules.Entries.Count(OrganizationOperatingSessionStateReader.EngineerEntryKey));
        if (document.Controls.Lifecycle is null)
            Session.Require(document.Organizations.CrewDutyTenures.Count == document.Organizations.CrewJobs.Count);
        foreach (var conductor in organizations.ConductorJobs)
        {
            // Session.Single requires at most one completed freight order, and its ground work
            // must be the conductor's station cargo.
            if (conductor.FreightProgress.Any(order => order.Completed))
                Session.Require(conductor.StationCargo is { GroundWorkId: var completedCargo } && completedCargo ==
                    conductor.FreightProgress.Single(order => order.Completed).GroundWorkId);
            if (conductor.Passenger is { } passenger)
            {
                // Passenger ground work is checked as assigned, with its ClaimSessionId passed as
                // both owner and claim session. So that id must equal the conductor job id. Stop
                // protection is derived, not stored: a "held" work gets Stop when an order before
                // the last is neither complete nor has a completed move. For example, [pending,
                // complete] gives Stop, while [complete, pending] drops the last order and gives
                // None.
                OrganizationOperatingSessionStateReader.ValidateGroundQueue(
                    passenger.GroundWork,
                    conductor,
                    true,
                    passenger.GroundWork.ClaimSessionId,
                    passenger.GroundWork.ClaimSessionId,
                    passenger.GroundWork.Generation,
                    passenger.GroundWork.Status == "held" && passenger.GroundWork.Orders.SkipLast(1).Any(order =>
                            order.Status != "complete" && order.CompletedMoveSequence is null)
                        ? SimulationGroundProtection.Stop
                        : SimulationGroundProtection.None,
                    passenger.GroundWork.Carriers);
                // A station counts as served when the ground work is complete and a boarding
                // window exists for the station's car with both start and end times. Within that
                // window the station's last visit must be on the same leg, with an "arrived"
                // event, and must not be passing. Session.StationDuring is re-evaluated for each
                // part of this test.
                foreach (var station in passenger.Stations)
                    if (conductor.Passenger is not null && passenger.GroundWork.Completed &&
                        conductor.Passenger.BoardingWindows.Any(boarding => boarding.RollingStockId == station.Unit.RollingStockId &&
                            boarding.BoardingWindow is { StartTime: { } start, EndTime: { } end } &&
                            Session.StationDuring(start, end).Any(remaining => remaining.StationId == station.StationId &&
                                Session.StationDuring(start, end).Last(remaining => remaining.StationId == station.StationId).LegIndex == station.LegIndex &&
                                Session.StationDuring(start, end).Last(remaining => remaining.StationId == station.StationId).Event.Kind == "arrived" &&
                                !Session.Passing(Session.StationDuring(start, end).Last(remaining => remaining.StationId == station.StationId &&
                                    remaining.LegIndex == station.LegIndex)))))
                    {
                        Session.Require(station.Stage is "boarding" or "completed");
                        // A served station's manifest must match an allocation on the next leg
                        // (LegIndex + 1) with the same car and count. A Sufficient claim also
                        // needs a ticket book for its group that is "ticketed" or "no-show".
                        Session.Require(station.Manifest.Any(available => conductor.Passenger.Allocations.Any(row =>
                            row.MovementLegIndex == station.LegIndex + 1 && row.Allocation.RollingStockId == available.RollingStockId &&
                            row.Allocation.Count == available.Count)));
                        Session.Require(station.Claim != SimulationStationPassengerClaim.Sufficient ||
                            conductor.Passenger.TicketBooks.Any(book => book.GroupId == station.GroupId && book.Status is "ticketed" or "no-show"));
                    }
                    else
                    {
                        // An unserved station cannot be completed. If its manifest matches a
                        // next-leg allocation, its count must equal the sum of next-leg
                        // allocations not "alighted" or "not-traveling". For example, 4 boarding
                        // plus 2 alighted requires Count 4. Otherwise, any ticket books for its
                        // group must all be "refused".
                        Session.Require(station.Stage != "completed");
                        if (station.Manifest.Any(available => conductor.Passenger.Allocations.Any(row =>
                            row.MovementLegIndex == station.LegIndex + 1 && row.Allocation.RollingStockId == available.RollingStockId &&
                            row.Allocation.Count == available.Count)))
                            Session.Require(station.Count == conductor.Passenger.Allocations.Where(row =>
                                    row.MovementLegIndex == station.LegIndex + 1 && row.Stage is not ("alighted" or "not-traveling"))
                                .Sum(row => row.Allocation.Count));
                        else
                            Session.Require(conductor.Passenger.TicketBooks.All(book => book.GroupId != station.GroupId || book.Status == "refused"));
                    }
                Session.Require(!document.Simulation.PassengerGroups.Any(row => row.ClaimExpiresTime is not null));
                // ToImmutableDictionary throws on a duplicate rolling stock id before the ticket
                // validation runs.
                OrganizationOperatingSessionStateReader.Validate(passenger.Tickets,
                    document.Simulation.PassengerGroups.Where(row => row.Priority == "station-order").Select(row => row.GroupId).ToImmutableHashSet(),
                    document.Simulation.RollingStock.ToImmutableDictionary(row => row.RollingStockId, row => row.Capacity));
                foreach (var book in passenger.TicketBooks)
                {
                    Session.Require(passenger.Stations.Any(station => station.StationJobId == book.StationJobId && station.GroupId == book.GroupId));
                    // When the allocations cover exactly one group, each book takes that
                    // allocation's leg. With zero or several groups the book's leg must be null,
                    // so no allocations also means null.
                    if (passenger.Allocations.Select(row => row.Allocation.GroupId).Distinct().Count() == 1)
                        Session.Require(book.MovementLegIndex == passenger.Allocations[0].MovementLegIndex);
                    else
                        Session.Require(book.MovementLegIndex is null);
                    // A book needs exactly one check-in event, stamped at CheckedAt, and its
                    // ticket-book events must have sequence ids that rise with time. After
                    // reconciliation, dispute and refund events are set aside, exactly one event,
                    // the final one, must remain.
                    var checkIn = document.Operations.Events.Where(fact =>
                        fact.ReferenceId == book.TicketBookId && fact.Kind == "ticket-book-checked-in").ToArray();
                    var then = document.Operations.Events.Where(fact =>
                        fact.ReferenceId == book.TicketBookId && OrganizationOperatingSessionStateReader.TicketBookEvent(fact.Kind)).ToArray();
                    var final = then.Where(fact => fact.Kind is not ("reconciled" or "disputed" or "refund-recorded")).ToArray();
                    Session.Require(checkIn.Length == 1 && checkIn[0].Earliest == book.CheckedAt);
                    Session.Require(then.Select(fact => fact.SequenceId).Order().ToImmutableArray().SequenceEqual(
                        then.OrderBy(fact => fact.Earliest).ThenBy(fact => fact.SequenceId).Select(fact => fact.SequenceId)));
                    // A reconciled book must be an ineligible refusal whose final event is
                    // "expired", on the checkpoint sequence and at the reconciliation time. The
                    // ground order at its OrderIndex must also hold the committed event found by
                    // sequence id. Any other book needs a final event other than "expired",
                    // settled at that event's time, with reconciliation earlier.
                    if (book.ReconciledAt is not null)
                        Session.Require(book.Status == "refused" && book.RefusalReason == "ineligible" &&
                            final.Length == 1 && final[0].Kind == "expired" &&
                            final[0].SequenceId == book.CheckpointEventSequence &&
                            book.ReconciledAt == final[0].Earliest &&
                            passenger.GroundWork.Orders[book.OrderIndex].CommittedEvent ==
                                document.Operations.Events.Single(fact => fact.SequenceId ==
                                    passenger.GroundWork.Orders[book.OrderIndex].CommittedEventSequence));
                    else
                        Session.Require(final.Length == 1 && final[0].Kind != "expired" &&
                            final[0].SequenceId == book.CheckpointEventSequence &&
                            book.SettledAt == final[0].Earliest && book.ReconciliationAt is not null &&
                            book.ReconciliationAt < final[0].Earliest);
                }
            }
            // The rest of the loop applies only to running or held conductors.
            if (conductor.Status is not ("running" or "held"))
                continue;
            // A conductor's ground work must be equal (==) to the one shared entry in
            // organizations.GroundWork with the same id. Session.Single fails on a missing or
            // duplicate id.
            if (conductor.GroundWork is { Status: "held" } held)
                Session.Require(held == organizations.GroundWork.Single(work => work.GroundJobId == conductor.GroundWork.GroundJobId));
            else if (conductor.GroundWork is not null)
                Session.Require(conductor.GroundWork == organizations.GroundWork.Single(work => work.GroundJobId == conductor.GroundWork.GroundJobId));
            // The == binds tighter than && and ||. So unless both ground work and station cargo
            // are absent, freight progress is empty exactly when ground work has no orders and
            // station cargo has exactly one order.
            if (conductor.Passenger is not null || conductor.StationCargo is not null)
                Session.Require(conductor.GroundWork is null && conductor.StationCargo is null || !conductor.FreightProgress.Any() ==
                    (!conductor.GroundWork!.Orders.Any() && conductor.StationCargo!.Orders.Count == 1));
            foreach (var work in organizations.GroundWork)
            {
                // Only running, claimed or held ground work is checked, and each one must be
                // linked to this conductor through its passenger, ground work or station cargo.
                if (work.Status is not ("running" or "claimed" or "held"))
                    continue;
                Session.Require(
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId ||
                    conductor.GroundWork?.GroundJobId == work.GroundJobId ||
                    conductor.StationCargo?.CargoJobId == work.GroundJobId);
                // The owner comes from the work itself. Claim session, generation and protection
                // come, in order of preference, from the passenger ground work, the conductor's
                // ground work, or the station cargo, with generation 0 and protection None when
                // all three are missing. The freight queue is the passenger carriers, or the
                // conductor's FreightProgress for its own ground work.
                OrganizationOperatingSessionStateReader.ValidateGroundQueue(
                    work,
                    conductor,
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId ||
                        conductor.GroundWork?.GroundJobId == work.GroundJobId ||
                        conductor.StationCargo?.CargoJobId == work.GroundJobId,
                    work.ConductorJobId,
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId
                        ? conductor.Passenger.GroundWork.ClaimSessionId
                        : conductor.GroundWork is { } worked && worked.GroundJobId == work.GroundJobId ? worked.ClaimSessionId : conductor.StationCargo?.ClaimSessionId,
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId
                        ? conductor.Passenger.GroundWork.Generation
                        : conductor.GroundWork is { } generated && generated.GroundJobId == work.GroundJobId ? generated.Generation : conductor.StationCargo?.Generation ?? 0L,
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId
                        ? conductor.Passenger.GroundWork.Protection
                        : conductor.GroundWork is { } queued && queued.GroundJobId == work.GroundJobId ? queued.Protection
                            : conductor.StationCargo?.Protection ?? SimulationGroundProtection.None,
                    conductor.Passenger?.GroundWork.GroundJobId == work.GroundJobId
                        ? conductor.Passenger.GroundWork.Carriers
                        : conductor.GroundWork is { } carried && carried.GroundJobId == work.GroundJobId ? conductor.FreightProgress : null);
            }
        }
        // Claimed or held ground work must name distinct conductors. Value throws if one has no
        // conductor id.
        Session.Require(organizations.GroundWork.Where(work => work.Status is "claimed" or "held")
            .Select(work => work.ConductorJobId!.Value).Distinct().Count() ==
            organizations.GroundWork.Count(work => work.Status is "claimed" or "held"));
        // Events are grouped by reference. A group is checked when it has a
        // "passenger-ticket-validated" event with an equipment position; SingleOrDefault throws
        // when a group has two such events.
        foreach (var entry in document.Operations.Events.GroupBy(fact => fact.ReferenceId).Where(group =>
            ((SimulationConductorEvent?)group.SingleOrDefault(value => value.Kind == "passenger-ticket-validated"))?.EquipmentPosition is not null))
        {
            var conductor = Session.Check(organizations.ConductorJobs, row => row.ConductorJobId == entry.Key);
            var train = Session.MovementConductorState(conductor.FreightProgress,
                (Guid?)conductor.GroundWork?.ConductorJobId ?? conductor.StationCargo?.ConductorJobId).Train;
            // The raised position is the highest in the group, with null counted as 0, so
            // positions 2, null and 5 give 5. It may not exceed the resolved position of the
            // lifecycle's equipment check for the same train, also read as 0 when null.
            var raised = entry.Select(row => row.EquipmentPosition ?? 0).DefaultIfEmpty(0).Max();
            Session.Require(train is null || raised <= (Session.Check(document.Controls.Lifecycle?.EquipmentCheck ?? new(train, raised),
                check => check.TrainId == train).ResolvedPosition ?? 0));
        }
        foreach (var row in organizations.ConductorJobs)
        {
            // Each conductor job must have exactly one simulation conductor session with an equal
            // passenger. A running job with no passenger needs its crew's engineer job to have an
            // entry, and First throws when no such job exists.
            Session.Require(row.Passenger == document.Simulation.ConductorSessions.Single(session => session.ConductorJobId == row.ConductorJobId).Passenger);
            if (row.Passenger is null)
            {
                Session.Require(row.Status != "running" || organizations.EngineerJobs.First(job => job.CrewId == row.CrewId && job.ShiftId == row.ShiftId).Entry is not null);
                continue;
            }
            // A passenger has stations and tickets, one ticket book per station linked by job and
            // group, every allocated group on an open station, and exactly one ground order.
            Session.Require(row.Passenger.Stations.Length > 0 && row.Passenger.Tickets.Length > 0);
            Session.Require(row.Passenger.TicketBooks.Length == row.Passenger.Stations.Length);
            Session.Require(row.Passenger.TicketBooks.All(book => row.Passenger.Stations.Any(station => station.StationJobId == book.StationJobId && station.GroupId == book.GroupId)));
            Session.Require(row.Passenger.Allocations.Select(row => row.Allocation.GroupId).Distinct().All(id =>
                row.Passenger.Stations.Any(station => station.GroupId == id && station.Stage != "completed")));
            Session.Require(row.Passenger.GroundWork.Orders.Length == 1);
            var order = row.Passenger.GroundWork.Orders.Single();
            var assignments = row.Passenger.Allocations.Select(row => row.Allocation).ToImmutableArray();
            // The single order is a finished "setout-final" that does not move. Its source equals
            // its destination, its cars follow the allocation order, and its prepare window has no
            // length. There is exactly one handoff group, with the empty group id, when
            // allocations exist, and none otherwise. Tickets carry its plan key, and its event is
            // "setout-prepared".
            Session.Require(order.PurposePurviewAgreementId == row.Passenger.GroundWork.PurviewAgreementId &&
                order.Status == "complete" && order.Direction == "setout-final" &&
                order.Source.Equals(order.Destination) && order.MaximumMovement == 0 &&
                order.FreightCarIds.SequenceEqual(assignments.Select(unit => unit.RollingStockId)) &&
                order.HandoffGroups.Count(group => group.GroupId == Guid.Empty) == (assignments.Any() ? 1 : 0) &&
                order.HandoffGroups.All(group => group.GroupId == Guid.Empty && assignments.Any(unit => unit.RollingStockId == group.RollingStockId)) &&
                order.PrepareStartTime == order.PrepareEndTime && row.Passenger.Tickets.All(ticket => ticket.AppliedPlanKey == order.PlanKey) &&
                document.Operations.Events.Single(entry => entry.SequenceId == order.EventSequenceId).Kind == "setout-prepared");
            Session.Require(!row.Passenger.Discrepancies.IsDefaultOrEmpty && !row.Passenger.Claims.IsDefaultOrEmpty);
            // Discrepancies and claims must be listed in non-decreasing sequence order. OrderBy is
            // stable, so equal ids keep their place. Each entry must also resolve to an event
            // through Session.Check.
            Session.Require(row.Passenger.Discrepancies.OrderBy(fact => fact.SequenceId).Select(fact => fact.SequenceId).SequenceEqual(row.Passenger.Discrepancies.Select(fact => fact.SequenceId)));
            Session.Require(row.Passenger.Claims.OrderBy(fact => fact.SequenceId).Select(fact => fact.SequenceId).SequenceEqual(row.Passenger.Claims.Select(fact => fact.SequenceId)));
            foreach (var fact in row.Passenger.Discrepancies)
                Session.Require(document.Operations.Events.Contains(Session.Check(document.Operations.Events, entry => entry.SequenceId == fact.SequenceId)));
            foreach (var fact in row.Passenger.Claims)
                Session.Require(document.Operations.Events.Contains(Session.Check(document.Operations.Events, entry => entry.SequenceId == fact.SequenceId)));
            foreach (var station in row.Passenger.Stations)
            {
                // Each station needs a simulation station with the same car. A Sufficient claim on
                // a real group puts every ticket on that car.
                Session.Require(document.Simulation.Stations.Any(service => service.StationId == station.StationId && service.ScheduledCarId == station.Unit.RollingStockId));
                Session.Require(station.Claim != SimulationStationPassengerClaim.Sufficient || station.GroupId == Guid.Empty || row.Passenger.Tickets.All(ticket => ticket.RollingStockId == station.Unit.RollingStockId));
                // The station's passenger events for its job and leg match its history: all but
                // the last give CompletedEventKinds, and the last matches the current event's kind
                // and details. This assumes at least one event.
                var events = organizations.StationPassengerEvents.Where(entry =>
                    entry.StationJobId == station.StationJobId && entry.LegIndex == station.LegIndex).ToArray();
                Session.Require(events[..^1].Select(entry => entry.Kind).SequenceEqual(station.CompletedEventKinds));
                Session.Require(events[^1].Kind == station.Event.Kind && events[^1].DetailsJson == station.Event.DetailsJson);
            }
            Session.Require(!row.Passenger.TicketBooks.Any());
            Session.Require(!row.Passenger.Claims.Any());
            // Only the first simulation passenger group is used. A station served with no
            // scheduled car forbids tickets, no group at all requires a discrepancy, and otherwise
            // the detailed group checks run.
            var group = document.Simulation.PassengerGroups.FirstOrDefault();
            if (row.Passenger.Stations.Any(station => document.Simulation.Stations.Any(service => service.StationId == station.StationId && service.ScheduledCarId == null)))
                Session.Require(!row.Passenger.Tickets.Any());
            else if (group is null)
                Session.Require(row.Passenger.Discrepancies.Any());
            else
            {
                // Ticket event sequences must rise with ticket time. The group's
                // "station-passenger-assigned" event must exist exactly when tickets exist.
                var ticketSequences = row.Passenger.Tickets.Select(ticket => ticket.EventSequence).Order().ToImmutableArray();
                Session.Require(ticketSequences.SequenceEqual(row.Passenger.Tickets.OrderBy(ticket => ticket.Time).ThenBy(ticket => ticket.EventSequence).Select(ticket => ticket.EventSequence)));
                Session.Require(document.Operations.Events.Any(entry => entry.Kind == "station-passenger-assigned" && OrganizationOperatingSessionStateReader.PayloadId(entry.DetailsJson, "groupId") == group.GroupId) ==
                    row.Passenger.Tickets.Any());
                if (row.Passenger.TicketBooks.Any())
                    Session.Require(Enumerable.SequenceEqual(row.Passenger.TicketBooks.Select(book => book.TicketBookId),
                        row.Passenger.Stations.Where(station => station.GroupId == group.GroupId).Select(station =>
                            Session.Last(organizations.TicketBookEvents, fact => fact.StationJobId == station.StationJobId).ReferenceId)));
                // A group's claim expiry is either unset or equal to its App.ConsumedAt. Its
                // single planned work has no scheduled car or uses the service car.
                Session.Require(group.ClaimExpiresTime is null || group.ClaimExpiresTime == group.App.ConsumedAt);
                Session.Require(document.Simulation.PlannedWork.Single(work => work.GroupId == group.GroupId).ScheduledCarId is not { } unload ||
                    unload == group.ServiceCarId);
                // The manifest is the set of cars allocated to the group. The builder collects the
                // parked cuts expected from each qualifying stop, in log order.
                var manifest = group.Allocations.Select(unit => unit.RollingStockId).ToHashSet();
                var unloaded = ImmutableArray.CreateBuilder<PassengerGroupAwardedEvent>();
                foreach (var entry in document.Operations.Events)
                {
                    // A stop is skipped when it is not "train-stopped", has an empty reference, or
                    // its train legs share no car with the manifest. It is also skipped after a
                    // "passengers-saved" event, at or before the stop, for this session whose
                    // groupId text, leading zeros trimmed, is "1". For example, "0001" and "1"
                    // match, and "10" does not.
                    if (entry.Kind != "train-stopped" || entry.ReferenceId == Guid.Empty ||
                        !manifest.Overlaps(row.Passenger.Train.RollingStock[Session.StationLegs(row.Passenger.Train, entry.ReferenceId)].SelectMany(unit => unit.Network.CarIds)) ||
                        document.Operations.Events.Any(fact => fact.Kind == "passengers-saved" && fact.Earliest <= entry.Earliest && OrganizationOperatingSessionStateReader.PayloadId(fact.DetailsJson, "sessionId") == row.ConductorJobId &&
                            OrganizationOperatingSessionStateReader.DetailText(fact.DetailsJson, "groupId")?.TrimStart('0') == "1"))
                        continue;
                    // The stop is read as a holding-set event, limited to manifest cars.
                    var relevant = ((PassengerGroupHoldingSetEvent)entry).HoldingSet
                        .Where(unit => manifest.Contains(unit.RollingStockId)).ToImmutableArray();
                    // Passenger counts above the manifest cars' seats take the overflow path:
                    // exactly one planned work must hand the group on to a service car at this
                    // station. For example, 30 + 25 = 55 passengers against 50 seats takes that
                    // path.
                    if (relevant.Sum(unit => unit.Count) > document.Simulation.RollingStock.Where(unit => manifest.Contains(unit.RollingStockId)).Sum(unit => unit.Capacity.Seats))
                        Session.Require(document.Simulation.PlannedWork.Count(work => work.ServiceCarId is { } attached && work.ScheduledSetId is { } scheduled &&
                            document.Schedules.Entries.Any(candidate => candidate.Key == ((PassengerGroupExtension)candidate.Action).Entry.Key) &&
                            OrganizationOperatingSessionStateReader.PlannedGroup(document, work) is { } planned &&
                            planned.ServiceCarId == work.ServiceCarId && document.Simulation.Stations.Any(service =>
                                service.ScheduledCarId == attached && service.StationId == entry.Station)) == 1);
                    else
                    {
                        // Otherwise a parked cut is expected, ordered by time and then by how many
                        // came before it. It is flagged when its cars cover the whole manifest,
                        // and it must be followed by a matching "passengers-saved" event for the
                        // group, session and station ("D" form).
                        unloaded.Add(new(entry.Earliest, unloaded.Count, new(entry.ReferenceId, row.ConductorJobId, entry.Station, relevant,
                            relevant.Select(unit => unit.RollingStockId).ToImmutableHashSet().SetEquals(manifest))));
                        Session.Require(document.Operations.Events.Any(fact => fact.Kind == "passengers-saved" &&
                            OrganizationOperatingSessionStateReader.PayloadId(fact.DetailsJson, "groupId") == group.GroupId && fact.Earliest >= entry.Earliest &&
                            OrganizationOperatingSessionStateReader.PayloadId(fact.DetailsJson, "sessionId") == row.ConductorJobId &&
                            OrganizationOperatingSessionStateReader.DetailText(fact.DetailsJson, "stationId") == entry.Station.ToString("D")));
                    }
                }
                // The simulation's parked cuts for this group or session must equal the expected
                // cuts sorted by time and then insertion order. Only a mismatch reaches
                // Session.Require(false).
                if (parkedCuts().SequenceEqual(unloaded.ToImmutable().OrderBy(unit => unit.Time).ThenBy(unit => unit.Order).Select(unit => unit.Document)))
                {}
                else
                    Session.Require(false);
                // A lazy iterator that selects parked cuts by group id or by conductor session id.
                IEnumerable<SimulationPassengerParkedCut> parkedCuts()
                {
                    foreach (var entry in document.Simulation.PassengerParkedCuts)
                        if (entry.PassengerGroupId == group.GroupId || entry.ConductorSessionId == row.ConductorJobId)
                            yield return entry;
                }
            }
        }
        // A dispatcher requires a lifecycle or at least one event. It also requires every engineer
        // job to have a known yard and a scheduled or late departure for its train.
        Session.Require(organizations.Dispatcher is null || document.Controls.Lifecycle is not null || document.Operations.Events.Any());
        Session.Require(organizations.Dispatcher is null || organizations.EngineerJobs.All(row => document.Network.Yards.Any(yard => yard.YardId == row.ResponsibleYardId) &&
            document.Operations.Events.Any(entry => entry.ReferenceId == row.TrainId && entry.Kind is "scheduled-departure" or "late-departure")));
        // Without a dispatcher, ground work is counted per conductor as one for each of ground
        // work, passenger and station cargo, plus one per ticket book. For example, ground work
        // plus a passenger with two books needs 4 entries.
        Session.Require(organizations.Dispatcher is not null || organizations.GroundWork.Count == organizations.ConductorJobs.Sum(row =>
            (row.GroundWork is null ? 0 : 1) + (row.Passenger is null ? 0 : 1) + (row.StationCargo is null ? 0 : 1) + (row.Passenger?.TicketBooks.Length ?? 0)));
        Session.Require(organizations.Dispatcher is null || organizations.ConductorJobs.All(row => !row.FreightProgress.Any()));
        if (organizations.Dispatcher is not null)
        {
            // The current split indexes the dispatch area list, and the dispatcher's per-id state
            // and message list must both be empty.
            Session.Require(organizations.Dispatcher.CurrentSplit < document.Network.Dispatch.Length);
            Session.Require(organizations.Dispatcher.StateById.IsEmpty && organizations.DispatcherMessages.IsEmpty);
            // Each activity fixes which of radio-off and handoff is present. An unlisted activity
            // fails.
            Session.Require(organizations.Dispatcher.Activity switch
            {
                "available" => organizations.Dispatcher.RadioOff is null && organizations.Dispatcher.Handoff is null,
                "handoff" => organizations.Dispatcher.RadioOff is null && organizations.Dispatcher.Handoff is not null,
                "radio-off" => organizations.Dispatcher.RadioOff is not null && organizations.Dispatcher.Handoff is null,
                _ => false
            });
            // With no radio-off, null != false passes. A radio-off passes only when its sent
            // recommendations are default or empty.
            Session.Require(organizations.Dispatcher.RadioOff?.SentRecommendations.IsDefaultOrEmpty != false);
            // Dispatcher events are replayed in log order. "assigned" replaces the aspects by
            // area, and "progressed" may change only known areas, so a "progressed" event before
            // any assignment needs no changes.
            var aspects = new Dictionary<Guid, SimulationDispatcherAspectState>();
            foreach (var entry in document.Operations.Events.Where(fact => fact.ReferenceId == organizations.Dispatcher.DispatcherJobId))
            {
                if (Session.IsEvent(entry, "assigned"))
                    aspects = Session.StableDictionary(Session.Required(Session.Payload<SimulationDispatcherAssignmentDetails>(entry), "Aspects"), row => row.AreaId);
                else if (Session.IsEvent(entry, "progressed"))
                    Session.Require(Session.Payload<SimulationDispatcherProgressDetails>(entry).Changes.All(aspects.ContainsKey));
                else if (Session.IsEvent(entry, "sent"))
                {
                    var details = Session.Payload<SimulationDispatcherSentDetails>(entry);
                    // A "sent" event needs aspects for every dispatch area and a fulfilled
                    // decision, with clearances listed by descending aspect Order. For example, A
                    // with order 1 and B with order 3 must be sent as [B, A].
                    Session.Require(aspects.Count == document.Network.Dispatch.Length && details.FulfilledDecision is not null &&
                        details.Clearances.Select(value => value.AreaId).SequenceEqual(aspects.OrderByDescending(value => value.Value.Order).Select(value => value.Key)));
                    foreach (var clearance in details.Clearances)
                    {
                        // Each clearance repeats its area's authorization and is concrete exactly
                        // when the final decision clears that area.
                        var final = aspects[clearance.AreaId];
                        Session.Require(clearance.Authorization.Equals(final.Authorization) && clearance.Concrete == final.Decision.Clearances.Any(value => value.AreaId == clearance.AreaId));
                        // Matches an alternative to a chosen id by kind. Kinds other than
                        // named-route and clear-to are read as flank prohibitions.
                        static bool Named(DispatchClearanceAlternative alternative, Guid chosen) =>
                            alternative.Kind == "named-route" ? alternative.NamedRoute!.Value == chosen :
                            alternative.Kind == "clear-to" ? alternative.Clearance!.To == chosen : alternative.FlankProhibition!.Value == chosen;
                        // When the decision chooses named routes, the recommendation must have
                        // offered, for this area, an alternative naming one of them.
                        Session.Require(final.Decision.Clearances.All(value => value.Kind != "named-route") ||
                            details.Recommendation!.Clearances.Any(value => value.AreaId == clearance.AreaId && final.Decision.Clearances.Any(chosen =>
                                chosen.Kind == "named-route" && Named(value.Alternative, chosen.NamedRoute!.Value))));
                    }
                    // Request ids of every "requested" event in the log, in order, must equal the
                    // restrictive states' request ids, ignoring the last state.
                    Session.Require(document.Operations.Events.Where(fact => Session.IsEvent(fact, "requested")).Select(fact => Session.PayloadId(fact.DetailsJson, "requestId"))
                        .SequenceEqual(organizations.Dispatcher.States.SkipLast(1).Where(decision => decision.Decision.Restrictive).Select(decision => (Guid?)decision.RequestId)));
                    // Aspects are cleared after each send, so every "sent" event needs its own
                    // earlier "assigned" event.
                    aspects = [];
                }
            }
            var map = document.Network.Topology.Boundary;
            // Every rolling stock unit, and each station's unit if it has one, must fit the
            // maximum route length including the safety allowance.
            Session.Require(document.Simulation.RollingStock.Select(unit =>
                    map.VehicleLengthMillimeters[unit.RollingStockId] + map.SafetyAllowance)
                .All(length => map.MaximumRouteLength >= length) && document.Simulation.Stations.All(station =>
                    station.RollingStockId is not { } id || map.VehicleLengthMillimeters[id] + map.SafetyAllowance <= map.MaximumRouteLength));
            // Collects every request and correlation id known to the dispatcher side, from
            // organization state, controls and simulation records. OfType drops the nulls. Each
            // remaining id must then appear exactly twice. For example, an id held by one route
            // request and one dispatcher request passes, and an id seen once or three times fails.
            var references = document.Organizations.GroundWork.Where(work => work.Subject.Kind is "dispatcher-request" or "dispatcher-route-request" or "hostler-route-request")
                .Select(work => (Guid?)work.Subject.Id).Concat([organizations.DispatcherMessages.LastOrDefault()?.SentCorrelationId])
                .Concat(organizations.ConductorJobs.Select(row => (Guid?)row.DispatcherRequestId)).Concat(organizations.ConductorJobs.Select(row => row.DispatcherMessageCorrelationId))
                .Concat(organizations.HostlerOccurrenceReadiness.Select(row => (Guid?)row.RequestId)).Concat(organizations.HostlerOccurrenceReadiness.Select(row => row.CorrelationId))
                .Concat(organizations.HostlerOccurrenceReadiness.Select(row => row.SentCorrelationId)).Concat(document.Controls.DispatcherForwardingIds)
                .Concat(document.Controls.OperatingOccurrenceReportDispatcherCorrelations.Values.Select(value => (Guid?)value))
                .Concat(document.Simulation.RouteRequests.Select(row => (Guid?)row.RequestId)).Concat(document.Simulation.RouteRequests.Select(row => row.CorrelationId))
                .Concat(document.Simulation.RouteRequests.Select(row => row.RequestingMovementStateId))
                .Concat(document.Simulation.OperatingOccurrenceStops.Select(row => (Guid?)row.HoldingRequestId))
                .Concat(document.Simulation.OperatingOccurrenceStops.Select(row => row.CorrelationId))
                .Concat(document.Simulation.DispatcherRequests.Select(row => (Guid?)row.RequestId)).Concat(document.Simulation.DispatcherRequests.Select(row => (Guid?)row.CorrelationId))
                .Concat(document.Simulation.Incidents.SelectMany(pair => pair.Value.Outcome.Recipients.Select(row => (Guid?)row.CorrelationId)))
                .Concat(document.Simulation.TowReservations.Values.Select(row => (Guid?)row.IncidentId))
                .Concat(document.Simulation.OperatingOccurrenceTransfers.Select(row => (Guid?)row.RequestId))
                .Concat(document.Simulation.OperatingOccurrenceTransfers.Select(row => (Guid?)row.CorrelationId))
                .Concat(document.Simulation.ClearanceContexts.SelectMany(row => new[] { row.Value.DispatcherRequestId, row.Value.CorrelationId }))
                .Concat(document.Simulation.EngineerRestrictionResponses.Select(row => (Guid?)row.RequestId))
                .Concat(document.Simulation.EngineerRestrictionResponses.Select(row => (Guid?)row.CorrelationId))
                .Concat(document.Simulation.DispatcherMessages.Select(row => (Guid?)row.CorrelationId)).Concat([organizations.Dispatcher.Handoff?.TransferCorrelationId, organizations.Dispatcher.RadioOff?.AcknowledgementCorrelationId])
                .Concat(organizations.DispatcherMessages.Select(row => (Guid?)row.InboundCorrelationId)).Concat(organizations.DispatcherMessages.Select(row => row.SentCorrelationId));
            Session.Require(organizations.DispatcherMessages.All(row => organizations.DispatcherMessages.Count(message => message.SentCorrelationId == row.SentCorrelationId) == 1) &&
                references.OfType<Guid>().GroupBy(id => id).All(group => group.Count() == 2));
            foreach (var work in organizations.GroundWork)
            {
                // Ground work opened for a dispatcher or hostler request must be carried by a
                // dispatcher message item whose JSON payload has its sequence id, subject kind and
                // subject id.
                if (work.Subject.Kind is "dispatcher-request" or "dispatcher-route-request" or "hostler-route-request")
                    Session.Require(organizations.DispatcherMessages.SelectMany(fact => fact.MessageDocument.Items).Any(item =>
                        item.Kind == "simulation-event" && item.JsonPayload is { } json &&
                        JsonSerializer.Deserialize<SimulationDispatcherPayload>(json) is { } payload && payload.SequenceId == work.SequenceId &&
                        payload.PayloadType == work.Subject.Kind && payload.Id == work.Subject.Id));
            }
            // Simulation and organization dispatcher messages must pair up by sequence and
            // correlation. Each has a clearance context plus a route request and a dispatcher
            // request still "requested". Open requests are waiting, handling or radio-off.
            // Organization messages must already be in ascending sequence order. Every item is a
            // simulation event whose payload's sequence matches its message and whose last item's
            // notice names the payload's type and id.
            Session.Require(document.Simulation.DispatcherMessages.All(row =>
                    organizations.DispatcherMessages.Any(fact => fact.SequenceId == row.SequenceId && fact.SentCorrelationId == row.CorrelationId) &&
                    document.Simulation.ClearanceContexts.ContainsKey(row.CorrelationId) &&
                    document.Simulation.RouteRequests.Any(request => request.CorrelationId == row.CorrelationId) &&
                    document.Simulation.RouteRequests.Any(request => request.CorrelationId == row.CorrelationId && request.Disposition == "requested") &&
                    document.Simulation.DispatcherRequests.Any(request => request.CorrelationId == row.CorrelationId) &&
                    document.Simulation.DispatcherRequests.Any(request => request.CorrelationId == row.CorrelationId && request.Disposition == "requested")) &&
                document.Simulation.DispatcherRequests.All(request => request.State is "dispatcher-waiting" or "handling" or "dispatcher-radio-off" || request.Disposition != "requested") &&
                organizations.Dispatcher.StateById.Count == organizations.Dispatcher.States.Length &&
                organizations.DispatcherMessages.Count == document.Simulation.DispatcherMessages.Count &&
                document.Simulation.DispatcherMessages.Select(row => row.SequenceId).OrderBy(id => id)
                    .SequenceEqual(organizations.DispatcherMessages.Select(row => row.SequenceId)) &&
                organizations.DispatcherMessages.All(row => row.SentCorrelationId == document.Simulation.DispatcherMessages.Single(value =>
                    value.SequenceId == row.SequenceId).CorrelationId &&
                    row.MessageDocument.Items.All(item => item.Kind == "simulation-event" && item.JsonPayload is { } json &&
                    JsonSerializer.Deserialize<SimulationDispatcherPayload>(json) is { } payload && payload.SequenceId == row.SequenceId &&
                    JsonSerializer.Deserialize<MessageProtocolNotice>(row.MessageDocument.Items.Last().Content) is { } notice && notice.BodyPayloadType == payload.PayloadType && notice.BodyReferenceId == payload.Id)));
            // For each kind in DispatcherEvent, the sequence id is forwarded exactly when a
            // forwarded message has it, or a dispatcher-request ground work at that sequence
            // carries a request not tied to any passenger group. Being forwarded still requires a
            // forwarded message.
            foreach (var entry in document.Operations.Events.Where(fact =>
                DispatcherEvent(fact.Kind)))
                Session.Require(document.Controls.DispatcherForwardingIds.Contains(entry.SequenceId) == (document.Simulation.DispatcherMessages.Any(row =>
                    row.SequenceId == entry.SequenceId && row.Direction == "forwarded") || document.Simulation.DispatcherRequests.Any(request => document.Organizations.GroundWork.Any(work =>
                    work.SequenceId == entry.SequenceId && work.Subject.Kind == "dispatcher-request" && work.Subject.Id == request.RequestId) &&
                    document.Simulation.PassengerGroups.All(group => group.DispatcherRequestId != request.RequestId))) &&
                (!document.Controls.DispatcherForwardingIds.Contains(entry.SequenceId) || document.Simulation.DispatcherMessages.Any(row => row.SequenceId == entry.SequenceId && row.Direction == "forwarded")));
            // A conductor's request id, message sequence and correlation are all present or all
            // absent. When present, the first passenger station must exist with its car, and one
            // message must carry all three values.
            Session.Require(organizations.ConductorJobs.All(row => row.DispatcherRequestId is null ==
                    (row.DispatcherMessageSequenceId is null && row.DispatcherMessageCorrelationId is null)) &&
                organizations.ConductorJobs.Where(row => row.DispatcherRequestId is not null).All(row =>
                    document.Simulation.Stations.Any(station => station.StationId == row.Passenger!.Stations[0].StationId && station.ScheduledCarId == row.Passenger.Stations[0].Unit.RollingStockId) &&
                    organizations.DispatcherMessages.Any(fact => fact.SequenceId == row.DispatcherMessageSequenceId &&
                        fact.InboundCorrelationId == row.DispatcherRequestId && fact.SentCorrelationId == row.DispatcherMessageCorrelationId)));
            // Requests waiting while the radio is off must appear among the radio-off unavailable
            // requests, linked through a message sequence and its inbound correlation.
            foreach (var request in document.Simulation.DispatcherRequests.Where(row => row.State == "dispatcher-radio-off" && row.Disposition == "requested"))
                Session.Require(organizations.Dispatcher.RadioOff!.UnavailableRequests.Any(row => row.MessageDocument.Items.Any(item => item.Kind == "simulation-event" &&
                    item.JsonPayload is { } json && JsonSerializer.Deserialize<SimulationDispatcherPayload>(json) is { } payload &&
                    payload.Id == request.RequestId && organizations.DispatcherMessages.Any(fact => fact.SequenceId == payload.SequenceId && fact.InboundCorrelationId == row.CorrelationId))));
            foreach (var request in document.Simulation.RouteRequests)
            {
                // Each route request's party must operate an engineer job. Phone requests need a
                // telephone check whose Passed equals whether the request was granted.
                Session.Require(document.Organizations.EngineerJobs.Any(job => job.OperatorPartyId == request.RequestingPartyId) &&
                    (request.Method != "phone" || document.Genealogy.TelephoneChecks.Any(check => check.Passed == (request.Disposition == "granted"))));
            }
            foreach (var request in document.Simulation.OperatingOccurrenceTransfers)
            {
                // A transfer must have an abandoned route request, raised from its notification,
                // that is recorded as the next thread implementation for the same occurrence. A
                // granted transfer moves the occurrence to the start of NextBlock. Any other
                // decision leaves an existing occurrence on PreviousBlock.
                Session.Require(document.Simulation.RouteRequests.Any(row => row.Disposition == "abandoned" &&
                    row.RequestingMovementStateId == request.NotificationCorrelationId &&
                    document.Simulation.OperatingOccurrenceRouteRequests.Any(fact => fact.RequestId == row.RequestId &&
                        fact.OccurrenceKey == request.OccurrenceKey && fact.Role == "next-thread-implementation")));
                if (request.Decision == "granted")
                    Session.Require(document.Operations.Occurrences.TryGetValue(request.OccurrenceKey, out var occurrence) &&
                        occurrence.Location == new OperatingOccurrencePoint(request.NextBlock, default, 0));
                else if (document.Operations.Occurrences.TryGetValue(request.OccurrenceKey, out var occurrence))
                    Session.Require(occurrence.Location.BlockAssetId == request.PreviousBlock);
            }
            foreach (var stop in organizations.HostlerOccurrenceReadiness)
            {
                // A reported stop needs a hostler route request ground work with the stop's
                // request id at its ground sequence.
                Session.Require(stop.Stage != "reported" || document.Organizations.GroundWork.Any(work => work.SequenceId == stop.GroundSequenceId &&
                    work.Subject.Kind == "hostler-route-request" && work.Subject.Id == stop.RequestId));
                // && binds tighter than ||. So every "stop" or "restriction" route request needs a
                // "stop" request whose requesting movement state is its own id. This does not
                // depend on the current readiness row.
                Session.Require(document.Simulation.RouteRequests.All(request => request.Method != "stop" &&
                    request.Method != "restriction" || document.Simulation.RouteRequests.Any(row => row.Method == "stop" &&
                    row.RequestingMovementStateId == request.RequestId)));
                // The moving thread id offsets the train id by (ConsistSequence - 1) times
                // long.MaxValue / 4. Consist 1 gives the train id itself, and consist 2 adds
                // long.MaxValue / 4.
                var matches = document.Simulation.OperatingOccurrenceStops.Where(row => row.OccurrenceKey == stop.OccurrenceKey
                    && row.MovingThreadId == stop.TrainId + (stop.ConsistSequence - 1) * (long.MaxValue / 4) &&
                    row.Location.Equals(new OperatingOccurrencePoint(stop.OccurrenceBlockAssetId, stop.Progress.Route, stop.Progress.Distance)) &&
                    row.CorrelationId == stop.OccurrenceCorrelationId).ToImmutableArray();
                // Exactly one stop must match. Its reported and foreign-reported stamps must
                // follow the row's stage and ReportedAt, and it holds a request exactly when a
                // route request shares the row's request or correlation id. The request id may not
                // be a ground-work subject, and the correlation may not be a sent one.
                Session.Require(matches.Length == 1 && matches[0].ReportedAt is not null == (stop.Stage == "reported") &&
                    (matches[0].ForeignReportedAt is not null) == (stop.ReportedAt is not null) &&
                    (document.Simulation.RouteRequests.Any(row => row.RequestId == stop.RequestId || row.CorrelationId == stop.CorrelationId) ==
                        matches[0].HoldingRequestId is not null) &&
                    !document.Organizations.GroundWork.Any(work => work.Subject.Id == stop.RequestId) &&
                    !organizations.DispatcherMessages.Any(row => row.SentCorrelationId == stop.CorrelationId));
                // The sent message must be unique by sequence and carry this row's correlations.
                // Its single item is first read as a protocol response.
                if (stop.SentSequenceId is { } sent)
                {
                    var fact = organizations.DispatcherMessages.Single(row => row.SequenceId == sent);
                    Session.Require(fact.InboundCorrelationId == stop.CorrelationId && fact.SentCorrelationId == stop.SentCorrelationId);
                    MessageProtocolResponse response;
                    var text = fact.MessageDocument.Items.Single().Content;
                    // Any exception thrown in the try block, from the deserializer, ReadPayload or
                    // anything else, moves control to the catch block.
                    try
                    {
                        response = JsonSerializer.Deserialize<MessageProtocolResponse>(text)!;
                        Session.Require(response.BodyPayloadType is null or "dispatcher-request" or "dispatcher-route-request");
                        IMessageProtocol.ReadPayload(text);
                    }
                    catch
                    {
                        // The text is then accepted only as an occurrence report notice with
                        // exactly the fields bodyPayloadType, bodyReferenceId and bodyText. Its
                        // bodyText JSON holds "authoritative" for a stop report, or
                        // "authoritative" and "center-miles" for a tsr report. The continue skips
                        // the remaining checks for this row.
                        using var payloadDocument = JsonDocument.Parse(text);
                        Session.Require(JsonSerializer.Deserialize<MessageProtocolNotice>(text)?.BodyPayloadType is "operating-occurrence-tsr-report" or "operating-occurrence-stop-report" &&
                            payloadDocument.RootElement.EnumerateObject().Select(row => row.Name).Order().SequenceEqual(["bodyPayloadType", "bodyReferenceId", "bodyText"]) &&
                            JsonDocument.Parse(payloadDocument.RootElement.GetProperty("bodyText").GetString()!).RootElement.EnumerateObject().Select(row => row.Name)
                                .Order().SequenceEqual(payloadDocument.RootElement.GetProperty("bodyPayloadType").GetString() == "operating-occurrence-stop-report" ? ["authoritative"] : ["authoritative", "center-miles"]));
                        continue;
                    }
                    // A response must answer the row's route request. A dispatcher payload must be
                    // tied to this occurrence as a hostler stop, or, for a restriction request,
                    // name a known train restriction.
                    Session.Require(response.BodyReferenceId == stop.RequestId &&
                        document.Simulation.RouteRequests.Any(row => row.RequestId == stop.RequestId));
                    if (response.BodyPayloadType is "dispatcher-request" or "dispatcher-route-request" &&
                        IMessageProtocol.ReadPayload(text) is SimulationDispatcherPayload payload)
                        Session.Require(document.Simulation.OperatingOccurrenceRouteRequests.Any(row => row.RequestId == payload.Id &&
                            row.OccurrenceKey == stop.OccurrenceKey && row.Role == "hostler-stop") ||
                            document.Simulation.RouteRequests.First(row => row.RequestId == stop.RequestId).Method == "restriction" &&
                            document.Simulation.TrainRestrictions.ContainsKey(payload.Id));
                }
                // A route request for this stop may no longer be "requested".
                if (document.Simulation.RouteRequests.Any(row => row.RequestId == stop.RequestId))
                    Session.Require(document.Simulation.RouteRequests.First(row => row.RequestId == stop.RequestId).Disposition != "requested");
            }
        }
    }

    /// <summary>
    /// Event kinds whose forwarding state is checked against DispatcherForwardingIds in Validate.
    /// </summary>
    private static bool DispatcherEvent(string kind) =>
        kind is "simulation-outcome-closed" or "dispatcher-activity-changed" or "dispatcher-request-queued" or
            "dispatcher-request-answered" or "track-damage-request-flagged" or "engineer-restriction-updated" or "train-placed" or "passenger-group-unloaded" or "passenger-group-loaded" or
            "dispatcher-transfer-requested" or "dispatcher-handoff-accepted" or "dispatcher-handoff-declined" or
            "dispatcher-transfer-expired" or "dispatcher-radio-off-requested" or "dispatcher-radio-off-acknowledged" or
            "dispatcher-radio-off-denied" or "dispatcher-handling-finished" or "station-cargo-unloaded" or "station-cargo-loaded";

    /// <summary>
    /// The length test is needed because Zip stops at the shorter array, which would let a longer
    /// queue pass.
    /// </summary>
    private static bool EqualOrders(OrganizationGroundWorkState ground, ImmutableArray<SimulationGroundOrderProgress> orders) =>
        ground.Orders.Length == orders.Length && ground.Orders.Zip(orders).All(pair => GroundOrderEqual(pair.First, pair.Second));

    /// <summary>
    /// Event kinds that count toward a hostler job's event order and checkpoint in Validate.
    /// </summary>
    private static bool HostlerEvent(string kind) =>
        kind is "hostler-route-adjusted" or "route-occurrence-recorded" or "hostler-route-released" or
            "hostler-approach-started" or "hostler-occurrence-cleared" or "hostler-track-window-amended" or
            "hostler-track-window-expired" or "hostler-follow-limit-expired" or "hostler-follow-limit-retrieved" or
            "hostler-adjustment-acknowledged" or "follow-limit-extended" or "hostler-job-paused" or "hostler-job-resumed" or
            "cars-coupled" or "cars-coupled-away" or "train-departed-from-driver" or "train-closed" or "departed" or
            "arrived" or "track-occupied" or "track-vacated" or "follow-limit-ended";

    /// <summary>
    /// Keeps non-null progress rows that have a group and a non-empty allocation list, and returns
    /// their groups.
    /// </summary>
    public static ImmutableArray<SimulationPassengerGroup> PassengerGroups(ImmutableArray<SimulationPassengerProgress> value) =>
        value.Where(row => row is not null && row.Group is not null)
            .Where(group => !group.Allocations.IsEmpty)
            .Select(row => row.Group!)
            .ToImmutableArray();

    /// <summary>
    /// Returns the manifest of the one station planned for the group on the car. Single throws
    /// unless exactly one station matches, and an empty manifest throws InvalidOperationException.
    /// </summary>
    public static ImmutableArray<SimulationPassengerAllocation> PlannedAllocation(ImmutableArray<OrganizationStationPassengerState> stations, Guid groupId, Guid scheduledCarId)
    {
        var station = stations.Single(row => row.PlannedGroupId == groupId && row.StationCarId == scheduledCarId);
        return station.Manifest.Length > 0 ? station.Manifest : throw new InvalidOperationException();
    }

    /// <summary>
    /// Builds waiting progress rows, with "station-order" priority, for planned station passengers
    /// whose group the simulation does not have yet. Each claim window opens at the scheduled
    /// arrival and closes ten minutes later, so 08:00 gives 08:10.
    /// </summary>
    public static ImmutableArray<SimulationPassengerProgress> PlannedGroups(Document document, OrganizationSessionState organizations)
        => [.. organizations.StationPassengers
            .Where(row => document.Simulation.PassengerGroups.All(group => group.GroupId != row.PlannedGroupId))
            .Select(row => new SimulationPassengerProgress(new SimulationPassengerGroup(row.PlannedGroupId, row.Manifest,
                row.StationId, row.LegIndex), SimulationPassengerProgressStage.Waiting, row.ScheduledArrival,
                row.ScheduledArrival + TimeSpan.FromMinutes(10), false, default, false, false,
                Document.Null, false, [], [], [], false, null, null, default, false,
                "station-order", "waiting", null, row.StationId))];

    /// <summary>
    /// Rebuilds the whole planned list on each call and returns the first row for the group, or
    /// null when there is none.
    /// </summary>
    public static SimulationPassengerProgress? PlannedGroup(Document document, SimulationScheduledPassengerSet value)
        => PlannedGroups(document, document.Organizations).FirstOrDefault(group => group.Group.GroupId == value.GroupId);

    /// <summary>
    /// Tries each purpose source in turn. The first is the group's claim event, if it is
    /// "station-passenger-assigned". Next come the newest passenger event with a purpose, then the
    /// anchor's declared move, then the movement leg at the planned group's leg index when it ends
    /// at this destination. Otherwise the result is "passenger". The last lookup runs Single over
    /// the planned groups.
    /// </summary>
    private static string? MovementPurpose(Document document, SimulationScheduledPassengerSet value) =>
        (document.Simulation.PassengerGroups.SingleOrDefault(group => group.GroupId == value.GroupId) is { } service &&
         service.ClaimEventSequenceId is { } sequence &&
         document.Operations.Events.SingleOrDefault(fact => fact.SequenceId == sequence) is
             { Kind: "station-passenger-assigned" } fact
            ? OrganizationOperatingSessionStateReader.DetailText(fact.DetailsJson, "purpose")
            : null) ??
        document.Operations.Events.LastOrDefault(fact =>
            PassengerEvent(fact.Kind) && PayloadId(fact.DetailsJson, "groupId") == value.GroupId &&
            DetailText(fact.DetailsJson, "purpose") is not null)?.DetailsJson.GetProperty("purpose").GetString() ??
        (value.Anchor.DeclaredMoves.FirstOrDefault(move => move.GroupId == value.GroupId) is { } red
            ? red.Purpose : null) ??
        (value.Anchor.MovementLegs.ElementAtOrDefault(
            PlannedGroups(document, document.Organizations).Single(group => group.Group.GroupId == value.GroupId).Station.LegIndex) is { } blue &&
         blue.DestinationStationId == value.DestinationStation
            ? blue.Purpose : null) ?? "passenger";

    /// <summary>
    /// Keeps car sets that have a station cargo location, a non-zero piece limit, and a location
    /// that is virtual or lies past zero feet, then projects each through Id().
    /// </summary>
    public static ImmutableArray<SimulationStationCargoCapacity> StationCargoCapacities(ImmutableArray<SimulationCarSet> value) =>
        value.Where(unit => unit.StationCargoLocation is not null && unit.MaximumPieces != 0 &&
            (unit.StationCargoLocation.IsVirtual || unit.StationCargoLocation.XFeet > 0)).Select(unit => unit.Id())
            .ToImmutableArray();
}

/*
 * Adds crew paperwork capture, rule notification triage, rule toggles, starting-position
 * placement, switch-throw saving and track work commands to the simulation session. Reads and
 * checks run under the gate lock, comparing the disposed flag, session id, scope and organization,
 * mount and layout ids against the current input before acting. Triage, rule and track work
 * commands first take the lifecycle semaphore with a zero wait, so a second concurrent command
 * gets "simulation_busy" instead of queuing. State changes bump the session revision inside the
 * lock, SaveCoreAsync runs outside it, and results are read again under the lock once the save has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    /// <summary>
    /// Carries the retained duty from previously saved data into operationalData. A missing
    /// "nativeOperatingSession" key leaves everything unchanged, a JSON null value under that key
    /// throws, and a null projection from the reader also leaves everything unchanged.
    /// </summary>
    private void RetainFreshDuty(JsonObject priorData, Guid layoutId)
    {
        // Rejects data with a second key that equals "nativeOperatingSession" only when case is
        // ignored, such as "NativeOperatingSession". Such a key would be a second, conflicting
        // copy of the state.
        if (priorData.Any(row => row.Key != "nativeOperatingSession"
            && string.Equals(row.Key, "nativeOperatingSession", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("simulation_operations_state_invalid");
        }

        if (!priorData.TryGetPropertyValue("nativeOperatingSession", out var prior))
        {
            return;
        }

        var priorText = prior?.ToJsonString() ?? throw new InvalidDataException("simulation_operations_state_invalid");
        var state = OrganizationOperatingSessionStateReader.Read(priorText, layoutId);
        var retained = OrganizationOperatingSessionStateReader.ProjectRetainedDuty(state);
        if (retained is null)
        {
            return;
        }

        // The revision is stored before RequireCapacity runs, so a throw from that check leaves
        // savedOperationsRevision updated while operationalData is untouched.
        savedOperationsRevision = state.Revision;
        OrganizationOperatingSessionRuntime.RequireCapacity(retained);
        operationalData["nativeOperatingSession"] =
            JsonSerializer.SerializeToNode(retained, AccountProtocol.Json);
    }
    /// <summary>
    /// Returns either a document or a failure code, never both. Checks run in a fixed order:
    /// session, then scope and ids, then operations, then the engineer job, then the consist, so
    /// the first check that fails sets the code.
    /// </summary>
    internal (CrewPaperworkDocument? Document, string? Failure) CapturePaperwork(CrewPaperworkExportRequest request)
    {
        lock (gate)
        {
            if (disposed || request.SessionId != sessionId)
            {
                return (null, "paperwork_session_changed");
            }

            if (!scopeCurrent() || request.OrganizationId != input.OrganizationId || request.MountId != input.MountId
                || request.LayoutId != input.Definition.LayoutId)
            {
                return (null, "paperwork_scope_changed");
            }

            if (operations is null)
            {
                return (null, "paperwork_job_unknown");
            }

            var capture = operations.Capture();
            var engineer = capture.Jobs.FirstOrDefault(job => job.JobId == request.EngineerJobId);
            if (engineer is null)
            {
                return (null, "paperwork_job_unknown");
            }

            // Conductor and yardmaster jobs are optional. When several are linked to the same
            // engineer job, the first one in capture order is used.
            var conductor = capture.ConductorJobs.FirstOrDefault(job => job.EngineerJobId == engineer.JobId);
            var yardmaster = capture.YardmasterJobs.FirstOrDefault(job => job.EngineerJobId == engineer.JobId);
            // A consist that is default or empty means the train cannot be described, so no
            // document is built.
            var actual = engine.CaptureEquipment(engineer.TrainId);
            if (actual.IsDefaultOrEmpty)
            {
                return (null, "paperwork_consist_unresolved");
            }

            var catalog = RelevantCatalog(input.Definition, actual, conductor, yardmaster);
            // The session id fills both the runtime and the operating session slots, and the mode
            // is "virtual". MatchesCapturedPaperwork checks these same values.
            var built = new CrewPaperworkDocument(1, Guid.NewGuid(), time.GetUtcNow().UtcDateTime, "virtual",
                input.OrganizationId, input.MountId, input.Definition.LayoutId, Label(input.Definition.Name), sessionId,
                sessionId, input.DefinitionRevision, capture.Revision, engine.Capture(true).TickSequence,
                CrewPaperworkProtocol.HistoricalStatus(status), engineer, conductor, yardmaster, actual, catalog);
            // The size check runs on the fully built document, so an oversized capture is thrown
            // away and reported as "paperwork_capacity".
            return CrewPaperworkProtocol.ExceedsDocumentBounds(built)
                ? (null, "paperwork_capacity")
                : (built, null);
        }
    }
    /// <summary>
    /// Compares only identity fields and the definition revision. A document keeps matching after
    /// operations or ticks move on, and stops matching once the session is disposed, the scope
    /// changes or the definition revision changes.
    /// </summary>
    internal bool MatchesCapturedPaperwork(CrewPaperworkDocument document)
    {
        lock (gate)
        {
            return !disposed && document.Mode == "virtual" && document.RuntimeSessionId == sessionId
                && document.OperatingSessionId == sessionId && document.OrganizationId == input.OrganizationId
                && document.MountId == input.MountId && document.LayoutId == input.Definition.LayoutId
                && document.DefinitionRevision == input.DefinitionRevision && scopeCurrent();
        }
    }
    /// <summary>
    /// Collects every rolling-stock id the paperwork refers to: the actual consist, conductor
    /// equipment, freight order cars, ground-work service equipment, yardmaster target and actual
    /// equipment, plan cars and build-block cars. The HashSet removes duplicates. The result keeps
    /// roster order, leaves out ids that are not in the roster, and sets the last equipment field
    /// to null.
    /// </summary>
    private static ImmutableArray<SimulationConductorEquipment> RelevantCatalog(LayoutRuntimeDefinition definition,
        ImmutableArray<SimulationConductorEquipment> actual, SimulationConductorJobObservation? conductor,
        SimulationYardmasterJobObservation? yardmaster)
    {
        var ids = new HashSet<Guid>();
        void add(IEnumerable<SimulationConductorEquipment>? rows)
        {
            foreach (var row in rows ?? [])
            {
                _ = ids.Add(row.RollingStockId);
            }
        }

        void addIds(IEnumerable<Guid> carIds)
        {
            foreach (var id in carIds)
            {
                _ = ids.Add(id);
            }
        }

        add(actual);
        if (conductor is not null)
        {
            add(conductor.Equipment);
            // The IsDefault patterns skip order and block arrays that were never initialized,
            // since enumerating those would throw.
            if (conductor.Freight is { Orders.IsDefault: false } freight)
            {
                foreach (var order in freight.Orders)
                {
                    addIds(order.Order.CarIds);
                }
            }

            if (conductor.GroundWork is { Orders.IsDefault: false } groundWork)
            {
                foreach (var service in groundWork.Orders)
                {
                    add(service.Equipment);
                }
            }
        }

        if (yardmaster is not null)
        {
            add(yardmaster.TargetEquipment);
            add(yardmaster.ActualEquipment);
            addIds(yardmaster.Plan.CarIds);
            if (yardmaster.Plan.Build is { Blocks.IsDefault: false } build)
            {
                foreach (var block in build.Blocks)
                {
                    addIds(block.CarIds);
                }
            }
        }

        return definition.Roster.Inventory
            .Where(item => ids.Contains(item.Id))
            .Select(item => new SimulationConductorEquipment(item.Id, item.Name, item.RoadName, item.RoadNumber,
                item.RollingStockType, item.IsLocomotive, null))
            .ToImmutableArray();
    }
    /// <summary>
    /// Built lazily on first use and seeded with operationalData as it is at that moment. Later
    /// edits to operationalData do not seed it again.
    /// </summary>
    private NativeRuleNotificationState Notifications => ruleNotifications ??= new(input.Definition.LayoutId, sessionId,
        operationalData.ToJsonString(AccountProtocol.Json));
    /// <summary>
    /// The speed warning rules are built once from input. The elapsed time comes from the clock
    /// when one exists and otherwise falls back to observedAt. The observation counter is
    /// incremented with checked, so an overflow throws instead of wrapping.
    /// </summary>
    private void ObserveSpeedWarnings(DateTimeOffset observedAt)
    {
        speedWarnings ??= new NativeSpeedWarningRules(input);
        var elapsed = clock?.Capture(status == "running").Time ?? observedAt;
        Notifications.Observe(engine.ObserveSpeedWarnings(speedWarnings, observedAt, elapsed,
            warningObservation = checked(warningObservation + 1)), elapsed);
    }
    /// <summary>
    /// The gate is a Monitor lock and can be re-entered, so TriageNotificationsAsync can call this
    /// while it already holds the gate.
    /// </summary>
    internal RuleNotificationSnapshot NotificationSnapshot(Guid? actor)
    {
        lock (gate)
        {
            return Notifications.Capture(input.MountId, input.OrganizationId, actor);
        }
    }
    /// <summary>
    /// Applies a triage under the lock, saves outside it, then confirms the result against a fresh
    /// snapshot. A non-null string from authorization means the caller's authorization no longer
    /// holds, both before and after the save.
    /// </summary>
    internal async Task<RuleNotificationTriageResult> TriageNotificationsAsync(RuleNotificationTriageRequest request,
        Guid actor, Func<string?> authorization, CancellationToken cancellation)
    {
        const string busy = "simulation_busy";
        const string stale = "rule_notification_scope_changed";
        const string changed = "rule_notification_occurrence_changed";
        if (!await lifecycle.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return new RuleNotificationTriageResult(false, null, null, busy);
        }
        try
        {
            string? failure;
            long changedRevision;
            lock (gate)
            {
                if (disposed || !scopeCurrent() || request.MountId != input.MountId
                    || request.OrganizationId != input.OrganizationId || request.LayoutId != input.Definition.LayoutId
                    || request.SessionId != sessionId || authorization() is not null)
                {
                    return new RuleNotificationTriageResult(false, null, null, stale);
                }

                // A triage refusal is returned together with a current snapshot, so the caller can
                // see the state it collided with.
                failure = Notifications.Triage(request, actor, Now());
                if (failure is not null)
                {
                    return new RuleNotificationTriageResult(false, NotificationSnapshot(actor), null, failure);
                }

                // The revision is recorded here so the post-save check can tell whether this
                // change actually reached storage.
                changedRevision = Notifications.Revision;
            }

            var saveFailure = await SaveCoreAsync(false, true).ConfigureAwait(false);
            lock (gate)
            {
                var snapshot = NotificationSnapshot(actor);
                if (saveFailure is not null || authorization() is not null)
                {
                    return new RuleNotificationTriageResult(false, snapshot, null, saveFailure ?? "auth_account_changed");
                }

                // Success needs a triage row for this occurrence and action, taking the latest
                // such row, and a saved revision at least as high as the change. For example,
                // changedRevision 7 with SavedRevision 6 reports
                // "rule_notification_occurrence_changed".
                var latest = snapshot.Triage.LastOrDefault(row => row.OccurrenceId == request.OccurrenceId && row.Action == request.Action);
                return latest is null || snapshot.SavedRevision < changedRevision
                    ? new RuleNotificationTriageResult(false, snapshot, null, changed)
                    : new RuleNotificationTriageResult(true, snapshot, new RuleNotificationTriageReceipt(input.MountId,
                        input.OrganizationId, input.Definition.LayoutId, sessionId, request.OccurrenceId,
                        request.ExpectedRevision, request.Action, actor, changedRevision, snapshot.SavedRevision,
                        latest.AtUtc), null);
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }
    /// <summary>
    /// A failure from the save takes priority over a failure from SetRuleEnabled. A command that
    /// both changed the rules and reported a failure is still saved.
    /// </summary>
    internal async Task<string?> RuleAsync(SimulationRuleCommand command)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
        {
            return "simulation_busy";
        }
        try
        {
            string? failure;
            bool changed;
            string? saveFailure;
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                {
                    return "simulation_session_changed";
                }

                // Hold is called when the scope is stale, and the status check that follows
                // decides whether the command goes on.
                if (!scopeCurrent())
                {
                    Hold("simulation_scope_changed");
                }

                if (status is not ("running" or "paused"))
                {
                    return reason ?? "simulation_session_ended";
                }

                // The revision and the save are tied to a change in RulesRevision, so a toggle
                // that changes nothing writes nothing.
                var before = automation!.RulesRevision;
                failure = automation.SetRuleEnabled(command);
                changed = automation.RulesRevision != before;
                if (changed)
                {
                    revision = checked(revision + 1);
                }
            }

            saveFailure = changed ? await SaveCoreAsync(false, false).ConfigureAwait(false) : null;
            return saveFailure ?? failure;
        }
        finally
        {
            lifecycle.Release();
        }
    }
    /// <summary>
    /// Must be called with the gate held. First sorts catalog rows into needs_review, skipped and
    /// candidate rows. At session start, trains that are already placed are skipped. Later calls
    /// skip only trains the operator placed this session, so other placed trains are placed again.
    /// </summary>
    private void PlaceStartingPositionsLocked(bool sessionStart)
    {
        var catalog = input.Definition.StartingPositions;
        if (!catalog.Present)
        {
            startingPositions = null;
            return;
        }

        var listedTwice = TrainStartingPositionResolver.TrainsListedTwice(catalog);
        var described = new TrainStartingPositionRow[catalog.Rows.Length];
        var candidates = new List<int>();
        for (var index = 0; index < catalog.Rows.Length; index++)
        {
            var row = catalog.Rows[index];
            var facts = engine.TrainFacts(row.RuntimeTrainId);
            var refusal = TrainStartingPositionResolver.Review(input.Definition, row, facts is not null, listedTwice);
            if (refusal is not null)
            {
                described[index] = Describe(row, facts, "needs_review", refusal);
            }
            else if (!sessionStart && operatorPlaced.Contains(row.RuntimeTrainId))
            {
                described[index] = Describe(row, facts, "skipped", "starting_position_train_placed_this_session");
            }
            else if (sessionStart && engine.IsPlaced(row.RuntimeTrainId))
            {
                described[index] = Describe(row, facts, "skipped", "starting_position_train_already_placed");
            }
            else
            {
                candidates.Add(index);
            }
        }

        // Trains queued one behind another need the block head free, and the
        // catalog order is not a safe order. Retrying in passes places every
        // train that fits once the train in front of it is down.
        var refusals = new Dictionary<int, string>();
        var pending = true;
        // Each pass tries every remaining candidate and loops while the last pass placed at least
        // one train. For example, if a train fails in pass 1 and the train ahead of it succeeds,
        // the first train is tried again in pass 2. Once a pass places nothing, the loop ends.
        while (pending && candidates.Count > 0)
        {
            pending = false;
            foreach (var index in candidates.ToArray())
            {
                var row = catalog.Rows[index];
                var result = engine.PlaceOnBlock(row.RuntimeTrainId, row.BlockNodeId!.Value,
                    row.FacingEnd == 2, row.HeadPlacement,
                    row.BlockMarkerCellId, out var head);
                if (!result.Success)
                {
                    // Only the most recent refusal reason for each row is kept.
                    refusals[index] = result.Reason ?? "train_placement_unavailable";
                    continue;
                }

                // A placed train is handed to human control in both operations and schedules, so
                // automation does not move it away from its start.
                operations?.HumanTakeover(row.RuntimeTrainId);
                schedules?.HumanTakeover(row.RuntimeTrainId);
                var facts = engine.TrainFacts(row.RuntimeTrainId);
                // The head offset is rounded to 0.1 mm. Overhang is reported only when train facts
                // exist and the overhang is positive: 12.345 becomes 12.3, and zero or a negative
                // value becomes null.
                described[index] = Describe(row, facts, "placed", null) with
                {
                    HeadFromFacedEndMm = Math.Round(head.FromFacedEndMm, 1),
                    HeadBehindFoulPoint = head.BehindFoulPoint,
                    OverhangMm = facts is { } occupied ? head.OverhangMm(occupied.LengthMm) is { } overhang && overhang > 0
                        ? Math.Round(overhang, 1) : null : null
                };
                candidates.Remove(index);
                pending = true;
            }
        }

        // Rows still waiting after the last pass are marked refused, with the protocol's mapping
        // of their last reason or a generic fallback.
        foreach (var index in candidates)
        {
            described[index] = Describe(catalog.Rows[index], engine.TrainFacts(catalog.Rows[index].RuntimeTrainId), "refused",
                TrainPlacementProtocol.Reason(refusals.GetValueOrDefault(index)) ?? "train_placement_unavailable");
        }

        // The report lists the rows in catalog order, whatever order they were placed in.
        startingPositions = TrainStartingPositionResolver.Report("simulation", catalog, described.Select(row => row));
    }
    private TrainStartingPositionRow Describe(TrainStartingPosition row, (string Name, double WheelBasisMm)? facts,
        string status, string? reason)
    {
        return TrainStartingPositionResolver.Describe(input.Definition, row, facts?.Name, status, reason);
    }
    /// <summary>
    /// Runs a placement without the session-start rules, then bumps the revision even if no train
    /// was placed, and saves outside the lock.
    /// </summary>
    private async Task<string?> PlaceStartingPositionsAsync()
    {
        lock (gate)
        {
            if (status is not ("running" or "paused"))
            {
                return reason ?? "simulation_session_ended";
            }

            PlaceStartingPositionsLocked(sessionStart: false);
            revision = checked(revision + 1);
        }

        return await SaveCoreAsync(false, false).ConfigureAwait(false);
    }
    private TrainStartingPositionReport? CaptureStartingPositionsLocked()
    {
        return startingPositions;
    }
    /// <summary>
    /// Returns a copy holding only the rows for one block, and null when no placement has been
    /// reported.
    /// </summary>
    private TrainStartingPositionReport? StartingPositionsForBlockLocked(Guid blockNodeId)
    {
        return startingPositions is null ? null : startingPositions with
        {
            Rows = [.. startingPositions.Rows.Where(row => row.BlockNodeId == blockNodeId)]
        };
    }
    /// <summary>
    /// Null and empty ids are ignored. The recorded ids make later starting-position runs skip
    /// these trains.
    /// </summary>
    private void OperatorPlacedLocked(Guid? trainId)
    {
        if (trainId is Guid placed && placed != Guid.Empty)
        {
            operatorPlaced.Add(placed);
        }
    }
    /// <summary>
    /// Takes the pending switch-throw batch from the engine. If writing fails with one of the
    /// listed exceptions, the batch is handed back so the next save can retry it. Other exception
    /// types are not caught here.
    /// </summary>
    private async System.Threading.Tasks.Task SaveSwitchThrowsAsync()
    {
        var batch = engine.TakeSwitchThrows();
        if (batch.IsEmpty)
        {
            return;
        }

        try
        {
            await files.RecordSwitchThrowsAsync(input.MountId, input.Definition.LayoutId, batch).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or OperationCanceledException or Microsoft.Data.Sqlite.SqliteException)
        {
            engine.ReturnSwitchThrows(batch);
            RuntimeTrace.Write("simulation switch throw counts not written, kept for the next save: "
                + RuntimeTrace.Bounded(ex.Message));
        }
    }
    internal long SwitchThrowsCountedForTests => engine.SwitchThrowsCounted;
    /// <summary>
    /// A "read" returns the current snapshot without bumping the revision or saving. A rejected
    /// change also returns a snapshot, next to the failure.
    /// </summary>
    internal async Task<(string? Failure, SimulationTrackWorkSnapshot? Snapshot)> TrackWorkAsync(
        SimulationTrackWorkCommand command)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
        {
            return ("simulation_busy", null);
        }

        try
        {
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                {
                    return ("simulation_session_changed", null);
                }

                if (!scopeCurrent())
                {
                    Hold("simulation_scope_changed");
                }

                if (status is not ("running" or "paused"))
                {
                    return (reason ?? "simulation_session_ended", null);
                }

                if (!SimulationTrackWorkProtocol.ValidCommand(command))
                {
                    return ("simulation_track_work_command_invalid", null);
                }

                if (command.Action == "read")
                {
                    return (null, engine.CaptureTrackWork(sessionId, savedTrackWorkRevision, operatorId));
                }

                // Only "protect" asks dispatch for reserved approach blocks, so the engine can
                // take them into account.
                var reserved = command.Action == "protect" ? dispatch?.ReservedApproachBlocks() : null;
                var failure = engine.ChangeTrackWork(command, operatorId, reserved,
                    savedTrackWorkRevision);
                if (failure is not null)
                {
                    return (failure, engine.CaptureTrackWork(sessionId, savedTrackWorkRevision, operatorId));
                }

                // A successful change pushes the new protection into dispatch before the save,
                // keeping dispatch and the engine in step.
                dispatch?.ApplyTrackWorkProtection(engine.CaptureTrackWorkProtection());
                revision++;
            }

            var saveFailure = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate)
            {
                // The snapshot is taken after the save, so it shows the saved track work revision
                // that the save left behind.
                return (saveFailure, engine.CaptureTrackWork(sessionId, savedTrackWorkRevision, operatorId));
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }
    internal (string? Failure, TrainPlacementBoardSnapshot? Snapshot) PlacementBoard(Guid layoutId, Guid blockNodeId)
    {
        lock (gate)
        {
            // A scope failure returns early, before any board is built.
            if (PlacementScope(layoutId) is { } failure)
            {
                return (failure, null);
            }

            return PlacementBoardLocked(blockNodeId);
        }
    }
}

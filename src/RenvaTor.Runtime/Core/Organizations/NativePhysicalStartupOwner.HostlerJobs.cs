/*
 * Covers two jobs for the physical startup owner: admitting hosted turnout grants with tracking of
 * their hardware write drains, and adopting and projecting hostler jobs. Turnout requests are
 * refused in a fixed order: admission, then source, then client, then grant currency. Listed
 * turnouts must each be unique, known and lever-controlled. Revoking or closing grants yields
 * write drains; close drains are kept per source and client, pruned once complete, and joined into
 * one awaitable drain. Retained hostler jobs are adopted only when their locomotives match the
 * live world and no other live work holds the train. The consumed and conflicting ids then decide
 * each job's projection and the actions offered to an observer.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns a refusal code, or null when the grant may run. A grant is stale when it is no
    /// longer, by reference, the client's current panel grant, or when the actor matches neither
    /// the grant's actor nor controlOperator.
    /// </summary>
    private string? HostedTurnoutCommandExecutionRefusal(HostedTurnoutGrant grant, Guid actor)
    {
        if (!hostedAdmissionOpen) return "hosted_cab_admission_closed";
        if (HostedSourceRefusal(grant.Source, true) is { } source) return source;
        if (HostedClientRefusal(grant.Source, grant.Client, true) is { } client) return client;
        return !ReferenceEquals(grant.Client.PanelGrants.Snapshot().Current, grant) ||
            grant.ActorId != actor || actor != controlOperator
            ? "hosted_turnout_grant_stale" : null;
    }

    /// <summary>
    /// Scans every source for the client and returns the first match. On failure both outs are null
    /// behind null-forgiving operators, so callers must check the result first.
    /// </summary>
    private bool TryGetHostedClientLocked(
        Guid clientId,
        out HostedSourceRow source,
        out HostedClientRow client)
    {
        foreach (var row in hostedSources.Values)
            if (row.Clients.TryGetValue(clientId, out client!))
            {
                source = row;
                return true;
            }
        source = null!;
        client = null!;
        return false;
    }

    /// <summary>
    /// Stops at the first bad id, so on failure points may already hold earlier ids. Duplicates
    /// share the request-invalid code with a bad count. For example, ["A","A"] passes the first id,
    /// then fails the set Add and reports request_invalid.
    /// </summary>
    private bool TryCollectGrantedPointsLocked(
        string[]? turnoutIds,
        out List<TurnoutIdentity> points,
        out string? reason)
    {
        points = new List<TurnoutIdentity>();
        reason = null;
        // The property pattern also rejects a null array, so null, empty and more than 500 ids all
        // give the same code.
        if (turnoutIds is not { Length: > 0 and <= 500 })
        {
            reason = "physical_hosted_turnout_request_invalid";
            return false;
        }
        // Read once so every id in this request is checked against the same definition set.
        var definitions = TurnoutDefinitions;
        var unique = new HashSet<TurnoutIdentity>();
        foreach (var text in turnoutIds)
        {
            if (!TurnoutIdentity.TryParse(text, out var parsed) || !parsed.IsValid)
            {
                reason = "native_physical_turnout_unknown";
                return false;
            }
            if (!unique.Add(parsed))
            {
                reason = "physical_hosted_turnout_request_invalid";
                return false;
            }
            if (!definitions.TryGetValue(parsed, out var definition))
            {
                reason = "native_physical_turnout_unknown";
                return false;
            }
            // Only lever turnouts can be granted; any other control type is refused, asking for a
            // manual report instead.
            if (definition.ControlType != TurnoutControlType.Lever)
            {
                reason = "native_physical_manual_report_required";
                return false;
            }
            points.Add(parsed);
        }
        return true;
    }

    /// <summary>
    /// Every scope field and the session id must match. A null startup or any single mismatch gives
    /// native_physical_source_changed.
    /// </summary>
    private string? HostedTurnoutStartupRefusal(PhysicalStartupRequest startup)
        => startup is not null &&
            startup.MountId == Scope.MountId &&
            startup.LayoutId == Scope.LayoutId &&
            startup.ExpectedCatalogRevision == Scope.CatalogRevision &&
            startup.ExpectedDefinitionRevision == Scope.DefinitionRevision &&
            startup.ExpectedRuntimeId == Scope.RuntimeId &&
            startup.ExpectedSessionId == SessionId
            ? null
            : "native_physical_source_changed";

    /// <summary>
    /// Revokes each client's panel grant and joins the drains into one, noting the projection once
    /// after all revokes. These drains are returned but not added to hostedTurnoutDrains.
    /// </summary>
    private HardwareWriteDrain RevokeAllHostedTurnoutGrantsLocked()
    {
        var drains = new List<HardwareWriteDrain>();
        foreach (var source in hostedSources.Values)
            foreach (var client in source.Clients.Values)
                drains.Add(client.Handle.PanelGrants.Revoke(null));
        NoteHostedTurnoutProjectionLocked();
        return JoinHostedTurnoutDrains(drains);
    }

    /// <summary>
    /// Unlike revoke, each close drain is retained under its source and client. The join then uses
    /// null filters, so it covers every retained drain, including ones kept from earlier calls.
    /// </summary>
    private HardwareWriteDrain CloseAllHostedTurnoutSlotsLocked()
    {
        foreach (var source in hostedSources.Values)
            foreach (var client in source.Clients.Values)
                RetainHostedTurnoutDrainLocked(source.Handle.Identity,
                    client.Handle.Identity, client.Handle.PanelGrants.Close());
        NoteHostedTurnoutProjectionLocked();
        return JoinRetainedHostedTurnoutDrainsLocked(null);
    }

    private void RetainHostedTurnoutDrainLocked(
        Guid sourceIdentity,
        Guid clientIdentity,
        HardwareWriteDrain drain)
    {
        PruneHostedTurnoutDrainsLocked();
        // A drain is kept while it has pending writes or an unfinished task; a drain with zero
        // writes and a finished task is dropped at once.
        if (drain.PendingWrites != 0 || !drain.Completion.IsCompleted)
            hostedTurnoutDrains.Add(new(sourceIdentity, clientIdentity, drain));
    }

    private HardwareWriteDrain RetainAndCaptureHostedTurnoutDrainLocked(
        Guid sourceIdentity,
        Guid clientIdentity,
        HardwareWriteDrain drain)
    {
        RetainHostedTurnoutDrainLocked(sourceIdentity, clientIdentity, drain);
        // The result joins all retained drains for this source and client pair, not only the one
        // just added.
        return JoinRetainedHostedTurnoutDrainsLocked(sourceIdentity, clientIdentity);
    }

    private HardwareWriteDrain JoinRetainedHostedTurnoutDrainsLocked(
        Guid? sourceIdentity,
        Guid? clientIdentity = null)
    {
        PruneHostedTurnoutDrainsLocked();
        // A null identity matches any row. For example, (s, null) joins every drain of source s,
        // and (null, null) joins all of them.
        return JoinHostedTurnoutDrains(hostedTurnoutDrains
            .Where(row => (sourceIdentity is not { } source || row.SourceIdentity == source) &&
                          (clientIdentity is not { } client || row.ClientIdentity == client))
            .Select(row => row.Drain).ToList());
    }

    private void PruneHostedTurnoutDrainsLocked()
    {
        // Runs before every add and join, so finished drains never build up or get awaited again.
        hostedTurnoutDrains.RemoveAll(row => row.Drain.Completion.IsCompleted);
    }

    private void NoteHostedTurnoutClientScopeLocked()
    {
        NoteHostedTurnoutProjectionLocked();
    }

    private RenvaTor.Runtime.Contracts.PhysicalHostedTurnoutResult HostedTurnoutRefusedLocked(
        string reason)
        => new(false, CaptureHostedTurnoutSnapshotLocked(), reason);

    private RenvaTor.Runtime.Contracts.PhysicalHostedTurnoutResult HostedTurnoutRefused(
        string reason)
    {
        lock (gate) return HostedTurnoutRefusedLocked(reason);
    }

    private static HardwareWriteDrain JoinHostedTurnoutDrains(
        List<HardwareWriteDrain> drains)
    {
        // Example: inputs (0 writes, done), (2, pending) and (1, pending) become 3 pending writes
        // over a WhenAll of two tasks. A lone pending drain is returned unchanged, and none gives
        // an already-completed empty drain.
        var pending = drains.Where(row => row.PendingWrites != 0 || !row.Completion.IsCompleted)
            .ToArray();
        if (pending.Length == 0) return new HardwareWriteDrain(0, Task.CompletedTask);
        if (pending.Length == 1) return pending[0];
        return new HardwareWriteDrain(
            pending.Sum(row => row.PendingWrites),
            Task.WhenAll(pending.Select(row => row.Completion)));
    }

    private static Task AwaitHostedTurnoutDrainAsync(HardwareWriteDrain drain)
        => drain.Completion;

    /// <summary>
    /// A handed-off job no longer counts as owning its train.
    /// </summary>
    private bool PhysicalHostlerOwnsTrain(Guid trainId)
        => physicalHostlers.Values.Any(row =>
               row.State.TrainId == trainId && row.State.Stage != "handed-off");

    private PhysicalHostlerJob? ActiveHostler(Guid trainId)
        => physicalHostlers.Values.FirstOrDefault(row =>
            row.State.TrainId == trainId && row.State.Stage != "handed-off");

    /// <summary>
    /// Sorted by job id so the result has a stable order.
    /// </summary>
    private ImmutableArray<OrganizationHostlerJobState> ConsumedLegacyHostlerStates()
        => physicalHostlers.Values.Where(row =>
                hostlerLegacyConsumed.Contains(row.State.HostlerJobId))
            .Select(row => row.State).OrderBy(row => row.HostlerJobId).ToImmutableArray();

    /// <summary>
    /// Does nothing when controlProtection is null. It passes both the live job states and the
    /// consumed legacy ids.
    /// </summary>
    private void ApplyLiveHostlerProtection()
    {
        controlProtection?.ReplacePhysicalHostler(
            physicalHostlers.Values.Select(row => row.State).ToImmutableArray(),
            hostlerLegacyConsumed.ToImmutableHashSet());
    }

    private void TransferLegacyHostlerJobs()
    {
        // Jobs come from the live protection if there is one; otherwise a new manual protection is
        // built from input.
        ImmutableArray<OrganizationHostlerJobState> states;
        if (controlProtection is not null)
        {
            states = controlProtection.RetainedHostlerJobs();
        }
        else
        {
            try
            {
                states = new NativePhysicalManualProtection(input).RetainedHostlerJobs();
            }
            catch (InvalidDataException)
            {
                // Unreadable retained data abandons the transfer without pushing protection.
                return;
            }
        }
        if (states.IsDefaultOrEmpty) return;
        // Captured once so every retained job is matched against the same world snapshot.
        var snapshot = world.Capture();
        foreach (var job in states)
        {
            // An id already used by a physical, yardmaster or conductor job is skipped, so ids
            // never clash across job kinds.
            if (physicalJobs.ContainsKey(job.HostlerJobId) ||
                physicalYardmasters.ContainsKey(job.HostlerJobId) ||
                physicalConductors?.CaptureState().Any(
                    row => row.ConductorJobId == job.HostlerJobId) == true)
                continue;
            // A same-id hostler is either marked consumed, when the histories are compatible, or
            // flagged as a conflict. A conflict later blocks every action except release.
            if (physicalHostlers.TryGetValue(job.HostlerJobId, out var actual))
            {
                if (OrganizationOperatingSessionStateReader.HostlerHistoryCompatible(
                        job, actual.State))
                    hostlerLegacyConsumed.Add(job.HostlerJobId);
                else
                    hostlerLegacyConflicts.Add(job.HostlerJobId);
                continue;
            }
            var capture = NativePhysicalOperatingEquipment.Capture(
                input.Definition, snapshot, job.TrainId);
            // The train's current equipment must be captured, non-empty and all locomotives, and
            // its rolling stock set must equal the job's recorded set.
            if (capture.Reason is not null || capture.Equipment.IsDefaultOrEmpty) continue;
            if (capture.Equipment.Any(row => !row.IsLocomotive)) continue;
            if (!capture.Equipment.Select(row => row.RollingStockId).ToHashSet().SetEquals(
                    job.Equipment.Select(row => row.RollingStockId))) continue;
            // A handed-off job is retained only as compatible history (assigning
            // it again is impossible).  A claimed/uncertain job with no executable
            // task is allowed to remain as an inert held job, so its identity is
            // neither duplicated nor allocated to a later runtime.  Preserve the
            // dedicated claim/restore compatibility path when such a task exists.
            if (job.Stage != "handed-off" &&
                (physicalJobs.Values.Any(row =>
                     !JobTerminal(row.State.Stage) && row.State.Plan.TrainId == job.TrainId) ||
                 physicalHostlers.Values.Any(row => row.State.Stage != "handed-off" &&
                     (row.State.TrainId == job.TrainId || row.State.Equipment.Any(
                          car => job.Equipment.Any(unit =>
                              unit.RollingStockId == car.RollingStockId))))))
                continue;
            // Adopted jobs start without an actor and are marked consumed so they are not
            // transferred twice.
            physicalHostlers.Add(job.HostlerJobId, new(job));
            hostlerLegacyConsumed.Add(job.HostlerJobId);
        }
        // Reached only when some states were read, even if none were adopted.
        ApplyLiveHostlerProtection();
    }

    /// <summary>
    /// A train with no control entry is a no-op. Otherwise the generation is bumped, any stop is
    /// cancelled and the requested value is zeroed; Stopping is only ever set here, never cleared.
    /// </summary>
    private void RevokeHostlerOutput(Guid trainId, bool stopping)
    {
        if (!controls.TryGetValue(trainId, out var control)) return;
        control.Generation++;
        control.Stop?.Cancel();
        control.Requested = 0;
        if (stopping) control.Stopping = true;
    }

    /// <summary>
    /// A null trainId releases every job that is not handed off; a value limits the release to that
    /// train. Protection is pushed once at the end.
    /// </summary>
    private void ReleaseHostlerAssignments(Guid? trainId = null)
    {
        foreach (var row in physicalHostlers.Values.Where(
                     row => row.State.Stage != "handed-off" &&
                            (trainId is not { } train || row.State.TrainId == train)))
        {
            row.Actor = null;
            RevokeHostlerOutput(row.State.TrainId, false);
            ApplyHostlerOverlay(row);
        }
        ApplyLiveHostlerProtection();
    }

    private ImmutableArray<SimulationHostlerJobObservation> CapturePhysicalHostlers(Guid observer)
    {
        // Live requires an active OperatingSession with control active and not ending. Outside
        // live, no actor is shown and no actions are offered.
        var live = operatingStatus == "active" && operatingProfile ==
            "OperatingSession" && controlActive && !controlEnding;
        return physicalHostlers.Values.OrderBy(row => row.State.HostlerJobId)
            .Select(work =>
            {
                var job = work.State;
                var condition = CaptureHostlerCondition(work);
                var actor = live && work.Actor is { } owner && owner != Guid.Empty
                    ? (Guid?)owner : null;
                return new SimulationHostlerJobObservation(job.HostlerJobId, job.TrainId,
                    job.Plan, job.Stage, job.Equipment, condition.AtService, condition.AtReady,
                    OrganizationOperatingSessionStateReader.HostlerServices(job), actor,
                    job.AssignmentGeneration, live && actor is null && job.Stage != "handed-off",
                    job.Events, HostlerActions(work, observer, live, condition),
                    HostlerProjectionReason(work, live, condition));
            }).ToImmutableArray();
    }

    /// <summary>
    /// Reasons are checked in priority order: legacy conflict, then handed-off clearance, then the
    /// not-live operating status, then hold, missing anchor and finally the condition's own reason.
    /// </summary>
    private string? HostlerProjectionReason(
        PhysicalHostlerJob work,
        bool live,
        (bool Assigned, bool AtLocation, bool TransferDry, bool AnchorOwned, string? Reason) condition)
    {
        if (hostlerLegacyConflicts.Contains(work.State.HostlerJobId))
            return "native_physical_hostler_legacy_conflict";
        if (work.State.Stage == "handed-off")
            return IndependentHostlerClearance(work);
        if (!live)
        {
            if (operatingStatus == "recovery")
                return "native_physical_operations_recovery_required";
            return operatingStatus == "active" ? IndependentHostlerClearance(work) : "native_physical_operations_inactive";
        }
        return HostlerHold(work) ??
               (condition.AnchorOwned ? null : "native_physical_hostler_anchor_required") ??
               condition.Reason;
    }

    /// <summary>
    /// An empty observer, a non-live session or a handed-off job gets no actions. Example: stage
    /// servicing, owner is the observer, at location, one service with null Evidence gives
    /// ["release-hostler","record-hostler-service"].
    /// </summary>
    private ImmutableArray<string> HostlerActions(
        PhysicalHostlerJob work,
        Guid observer,
        bool live,
        (bool Assigned, bool AtLocation, bool TransferDry, bool AnchorOwned, string? Reason) condition)
    {
        if (!live || work.State.Stage == "handed-off" || observer == Guid.Empty)
            return ImmutableArray<string>.Empty;
        if (hostlerLegacyConflicts.Contains(work.State.HostlerJobId))
            return work.Actor == observer
                ? System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { "release-hostler" })
                : ImmutableArray<string>.Empty;
        var builder = ImmutableArray.CreateBuilder<string>();
        if (work.Actor == observer) builder.Add("release-hostler");
        // With a control hold or no assignment, only release is offered, and only to the current
        // owner.
        if (controlHold is not null || !condition.Assigned) return builder.ToImmutable();
        if (work.Actor is null) { builder.Add("claim-hostler"); return builder.ToImmutable(); }
        // Stage actions go only to the owning observer, and only when the condition has no reason
        // and the anchor is owned.
        if (work.Actor != observer || condition.Reason is not null || !condition.AnchorOwned)
            return builder.ToImmutable();
        switch (work.State.Stage)
        {
            case "inbound":
                if (condition.AtLocation) builder.Add("begin-hostler-service");
                break;
            case "servicing":
                if (condition.AtLocation)
                    builder.Add(OrganizationOperatingSessionStateReader.HostlerServices(work.State)
                        .Any(row => row.Evidence is null)
                            ? "record-hostler-service" : "end-hostler-service");
                break;
            case "staging":
                if (condition.TransferDry) builder.Add("ready-hostler");
                break;
            case "ready":
                // Handoff also needs the job's independent clearance to be null, beyond a dry
                // transfer.
                if (condition.TransferDry && IndependentHostlerClearance(work) is null)
                    builder.Add("handoff-hostler");
                break;
        }
        return builder.ToImmutable();
    }
}

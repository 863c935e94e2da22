/*
 * Manages the dispatcher role on the physical layout. It builds dispatcher candidates from the NPC
 * crew catalog and reports staffing from the current lease and assignment. It revokes that lease
 * and hands dispatcher route claims and NPC signal holds over to a human actor. It also lazily
 * caches lookups derived from the layout definition and produces dispatch snapshots whose revision
 * rises only when their fingerprint changes. InitializePhysicalDispatcher must run first because
 * it creates the issuer that RevokePhysicalDispatcher uses. The takeover check and the snapshot
 * logic read and change shared fields under `gate`.
 */
using System.IO;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private void InitializePhysicalDispatcher()
    {
        physicalDispatcherIssuer = new(input.Definition, Scope.RuntimeId, controlScope!, Scope.OrganizationId, Scope.MountId, Scope.DefinitionRevision);
        physicalDispatcherRules = new(input.Definition, input.Rulebooks);
        var source = input.NpcCrew;
        physicalDispatcherSourceReason = source?.Reason;
        var catalog = source?.Catalog;
        // The crew source must describe this owner's organization, mount, layout and definition
        // revision. Otherwise no candidates are built, and the fallback reason is set only when
        // the source gave none.
        if (catalog is null || source!.Provenance is null || source.Scope.StateSha256 is null || source.Scope.OrganizationId != Scope.OrganizationId || source.Scope.MountId != Scope.MountId || source.Scope.LayoutId != Scope.LayoutId || source.Scope.DefinitionRevision != Scope.DefinitionRevision)
        {
            physicalDispatcherSourceReason ??= "organization_npc_crew_source_unavailable";
            return;
        }
        if (source.Provenance.CompletedSessionId is not null) physicalDispatcherSourceReason ??= "npc_crew_history_completed";
        // Sorting by ordinal name and then by id keeps the candidate order deterministic across
        // runs.
        var dispatchers = catalog.Personas.Values.Where(row => row.Role == "Dispatcher").OrderBy(row => row.Name, StringComparer.Ordinal).ThenBy(row => row.Id).ToArray();
        // This uses plain assignment rather than `??=`, so the capacity reason replaces any source
        // reason and no candidates are published.
        if (dispatchers.Length > 4096) { physicalDispatcherSourceReason = "simulation_dispatcher_capacity"; return; }
        physicalDispatcherCandidates = [.. dispatchers.Select(persona =>
        {
            var unavailable = catalog.SelectNewCall(persona.Id, persona.Era, out _, out var template);
            // A source-wide reason outranks the persona's own reason, and a template id is kept
            // only for a candidate that is available.
            unavailable = physicalDispatcherSourceReason ?? unavailable;
            return new SimulationDispatcherCandidate(persona.Id, unavailable is null ? template.TemplateId : null, persona.Name, persona.Era, persona.SkillLevel, unavailable);
        })];
        if (dispatchers.Length == 0) physicalDispatcherSourceReason ??= "simulation_dispatcher_crew_required";
    }
    private SimulationDispatcherStaffing PhysicalDispatcherStaffing()
    {
        // Staffing counts as current only while the lease reports current and operations are
        // active. The assignment is built with the negation of that flag, and a source reason
        // outranks both fallback reasons.
        var current = physicalDispatcherLease?.IsCurrent == true && operatingStatus == "active";
        var selected = physicalDispatcherAssignment;
        var assignment = selected is null ? null : new SimulationDispatcherAssignment(selected.AssignmentId, selected.PersonaId, selected.TemplateId, selected.Name, selected.Era, selected.Generation, !current);
        return new(physicalDispatcherCandidates, assignment, physicalDispatcherSourceReason ?? (current ? "simulation_dispatcher_service_required" : "simulation_dispatcher_assignment_required"));
    }
    private void RevokePhysicalDispatcher()
    {
        var lease = physicalDispatcherLease;
        // The lease field is not cleared here, so callers set `physicalDispatcherLease` to null
        // themselves.
        if (lease is not null) physicalDispatcherIssuer!.Withdraw(lease);
        physicalDispatcherStop?.Cancel();
    }
    private string? TakeOverPhysicalDispatcher(Guid actor)
    {
        RevokePhysicalDispatcher();
        // The loop walks a copied array of claims. At the first refused claim it clears the lease,
        // bumps the revision and returns the reason, and claims already accepted stay taken over.
        if (dispatchRoutes is not null) foreach (var claim in dispatchRoutes.Snapshot().DispatcherClaims.Values.ToArray())
        {
            var result = dispatchRoutes.TakeOverDispatcher(Scope.RuntimeId, claim, new ManualSwitchActor(actor.ToString("D"), "Physical operator", true));
            if (!result.Accepted) { physicalDispatcherLease = null; dispatchRevision++; return result.Reason; }
        }
        // Groups with no tokens, or already held by this actor, are skipped. For each other group
        // the old hold owner is withdrawn, a new owner is opened for the actor with the same
        // assignment state, and the tokens are moved and re-keyed by signal node.
        foreach (var group in physicalNpcHolds.Where(row => row.Tokens.Count > 0 && row.State.TakenOverByHumanId != actor))
        {
            controlSignals!.Holds.WithdrawOwner(group.Owner);
            var owner = controlSignals.Holds.OpenOwner(new(actor, group.State.AssignmentId, group.State.AssignmentGeneration, group.State.TerritoryId, group.State.DelegationGeneration, group.State.SignalNodeIds));
            var tokens = controlSignals.Holds.Transfer(group.Owner, owner, Guid.NewGuid());
            group.Owner = owner; group.Tokens = tokens.ToDictionary(row => row.SignalNodeId); group.State = group.State with { TakenOverByHumanId = actor };
        }
        // Bumping `dispatchRevision` makes any snapshot capture taken before the takeover fail the
        // revision check in DispatchSnapshot.
        physicalDispatcherLease = null; dispatchRevision++;
        return null;
    }
    private async Task<string?> PreparePhysicalDispatcherTakeoverAsync(PhysicalOperationsRequest request, Guid actor)
    {
        Task? pending;
        lock (gate)
        {
            var command = request.Command;
            // Actions other than release or take-over return null, meaning nothing to prepare.
            if (command?.Action is not ("release-dispatcher" or "take-over-dispatcher")) return null;
            RequireAvailable();
            RequireSource();
            var authorization = controlAuthorization?.Invoke();
            if (authorization is not null) return authorization;
            // Session, both expected revisions and the assignment id must all still match the
            // command, or the request is rejected as stale.
            if (operatingStatus != "active" || operatingSessionId != command.SessionId || request.ExpectedRevision != operatingRevision || command.ExpectedRevision != operatingRevision || physicalDispatcherAssignment?.AssignmentId != command.JobId)
                return "simulation_dispatcher_assignment_changed";
            if (actor != controlOperator) return "native_physical_dispatch_owner_changed";
            RevokePhysicalDispatcher();
            pending = physicalDispatcherPending;
        }
        // The pending dispatcher task is awaited outside the lock, after revocation, so the caller
        // continues only once that work has finished.
        if (pending is not null) await pending.ConfigureAwait(false);
        return null;
    }
    /// <summary>
    /// Two threads may build the table at once, but CompareExchange keeps only the first one
    /// stored, and every caller receives that one.
    /// </summary>
    private IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> TurnoutDefinitions => Volatile.Read(ref turnoutDefinitions) ?? CacheTurnoutDefinitions();
    private IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> CacheTurnoutDefinitions()
    {
        var built = RuntimeTurnoutDefinitions.Build(input.Definition);
        return Interlocked.CompareExchange(ref turnoutDefinitions, built, null) ?? built;
    }
    /// <summary>
    /// When CompareExchange stores this thread's array it returns null, so the field read then
    /// yields the array just stored.
    /// </summary>
    private SignalTopologyBinding[] DispatchSignalTopology => Volatile.Read(ref dispatchSignalTopology) ??
        Interlocked.CompareExchange(ref dispatchSignalTopology, [.. input.Definition.DeriveSignalTopology().Signals.OrderBy(row => row.SignalNodeId)], null) ?? dispatchSignalTopology!;
    private NativeBlockExitVerdicts.Derived BlockExitDefinitions()
    {
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition>? turnouts = null;
        IReadOnlyList<SignalTopologyBinding>? signals = null;
        // A definition that fails to derive becomes a null part of the result instead of an
        // exception.
        try { turnouts = TurnoutDefinitions; } catch (InvalidDataException) { }
        try { signals = DispatchSignalTopology; } catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { }
        return new(turnouts, signals);
    }
    private Dictionary<Guid, string> DispatchNodeNames => Volatile.Read(ref dispatchNodeNames) ??
        Interlocked.CompareExchange(ref dispatchNodeNames, input.Definition.Nodes.ToDictionary(row => row.Id, row => row.Name), null) ?? dispatchNodeNames!;
    /// <summary>
    /// When route ids are duplicated, the first row wins, and a malformed id makes Guid.Parse
    /// throw.
    /// </summary>
    private Dictionary<Guid, SignalInterlockingDefinition> DispatchRouteRows => Volatile.Read(ref dispatchRouteRows) ??
        Interlocked.CompareExchange(ref dispatchRouteRows, input.Definition.SignalInterlockingRoutes.GroupBy(row => Guid.Parse(row.Id)).ToDictionary(group => group.Key, group => group.First()), null) ?? dispatchRouteRows!;
    internal PhysicalDispatchSnapshot DispatchSnapshot()
    {
        // A caller already holding `gate` gets a fully locked snapshot, because Monitor allows
        // re-entry.
        if (Monitor.IsEntered(gate)) return DispatchSnapshotLocked();
        for (var pass = 0; pass < 2; pass++)
        {
            DispatchCapture capture;
            long revision;
            lock (gate) capture = CaptureDispatchLocked();
            // The fingerprint is computed outside the lock. The result is applied only if no newer
            // capture was applied and the revision did not move in between. After two failed
            // passes the method falls back to the locked path.
            var fingerprint = DispatchFingerprint(capture);
            lock (gate)
            {
                if (capture.Sequence <= dispatchAppliedSequence || capture.Revision != dispatchRevision) continue;
                revision = ApplyDispatchFingerprintLocked(capture.Sequence, fingerprint);
            }
            return BoundDispatchSnapshot(capture, revision);
        }
        lock (gate) return DispatchSnapshotLocked();
    }

    private PhysicalDispatchSnapshot DispatchSnapshotLocked()
    {
        var capture = CaptureDispatchLocked();
        return BoundDispatchSnapshot(capture, ApplyDispatchFingerprintLocked(capture.Sequence, DispatchFingerprint(capture)));
    }

    private long ApplyDispatchFingerprintLocked(long sequence, string fingerprint)
    {
        dispatchAppliedSequence = sequence;
        // For example, with the revision at 7, an unchanged fingerprint returns 7, while a
        // different one stores the new fingerprint and returns 8.
        if (dispatchFingerprint != fingerprint) { dispatchFingerprint = fingerprint; dispatchRevision++; }
        return dispatchRevision;
    }
}

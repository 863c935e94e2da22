using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

public delegate void PhysicalRuntimeRaised(PhysicalRuntimeRaisedEvent raised);

/// <summary>
/// The sole physical composition boundary. It may create, retain, drain, link, instruct, and dispose owned native
/// Bridge proofs only in their respective proven phases. No native authority class owns a socket, protocol decoder,
/// timer, command queue, or product asynchronous runtime; all such effects enter this composition through the existing
/// explicit proof boundaries.
/// </summary>
public sealed partial class RailwayPhysicalRuntime : IAsyncDisposable
{
    private readonly PhysicalRosterFixture rosterFixture;
    private readonly PhysicalOperatingPlanFixture planFixture;
    private readonly PhysicalReverserFixture reverserFixture;
    private readonly RockerControlService rockerControlService;
    private readonly NativePhysicalOwnedLifecycleOperations ownedLifecycle;
    private readonly NativePhysicalTurnoutAutomationSource turnoutAutomationSource;
    private readonly NativePhysicalRouteAutomationSource routeAutomationSource;
    private readonly NativePhysicalRouteOutcomeBlockAutomationSource outcomeAutomationSource;
    private readonly NativePhysicalRouteAutomationResourceAdmissionSource resourceAutomationSource;
    private readonly NativePhysicalRouteOwnershipConductor routeOwnershipConductor;
    private readonly NativePhysicalOperatingPlanClaimSource planClaimSource;
    private readonly PhysicalRuntimeOwnership ownership;
    private readonly PortablePlayableDispatcher portableDispatcher;
    private readonly NativePhysicalOwnedAccessoryLifecycle accessoryLifecycle = new();
    private readonly NativePhysicalExternalAccessoryPublication externalAccessoryPublication;
    private readonly NativePhysicalRosterPersistence physicalRosterPersistence;
    private readonly NativePhysicalOperatingPlanPersistence physicalOperatingPlanPersistence;
    private readonly NativePhysicalOperatingPlanClaimLog physicalOperatingPlanClaimLog;
    private readonly NativePhysicalDispatcherStream dispatcherStream = new();
    private readonly NativePhysicalDispatcherOutcomeStream dispatcherOutcomeStream = new();
    private readonly NativePhysicalDispatcherClaimStream dispatcherClaimStream = new();
    private readonly NativePhysicalDispatcherRouteStateStream dispatcherRouteStateStream = new();
    private readonly NativePhysicalDispatcherRouteAutomationStateStream dispatcherRouteAutomationStateStream = new();
    private readonly NativePhysicalGovernedCommands governedCommands;
    private readonly object sync = new();
    private bool disposed;
    public PhysicalProofExecutor ProofExecutor { get; } = new();
    /// <summary>
    /// Exact generation stamp of the original display plan. Affected session invalidation is useful only while no
    /// different authored generation has been loaded.
    /// </summary>
    public ulong LoadedPhysicalPlanGeneration => dispatcherStream.LoadedGeneration;

    private async Task StartPlayableAsync(PhysicalRuntimeOwnership acquired, CancellationToken cancellation)
    {
        // Each retention cap is one more than the dispatcher's published-outcome maximum: if that
        // maximum were 64, each stream would keep 65. The caps are set here, before restore
        // preloads the claim stream.
        dispatcherOutcomeStream.MaximumRetainedClassifications = PortablePlayableDispatcher.MaximumPublishedOutcomes + 1;
        dispatcherClaimStream.MaximumRetainedClaims = PortablePlayableDispatcher.MaximumPublishedOutcomes + 1;
        dispatcherRouteStateStream.MaximumRetainedObservations = PortablePlayableDispatcher.MaximumPublishedOutcomes + 1;
        dispatcherRouteAutomationStateStream.MaximumRetainedObservations = PortablePlayableDispatcher.MaximumPublishedOutcomes + 1;
        // Restore is awaited to completion before the dispatcher starts.
        var restoreError = await RestorePhysicalAuthorityAsync(acquired, cancellation).ConfigureAwait(false);
        if (restoreError is not null)
            throw new InvalidOperationException($"Physical authority restore did not complete: {restoreError}");
        await portableDispatcher.StartAsync(PhysicalDispatchConfiguration.RuntimeCoreIdentity, cancellation).ConfigureAwait(false);
    }

    private async ValueTask<Error?> RestorePhysicalAuthorityAsync(PhysicalRuntimeOwnership acquired, CancellationToken cancellation)
    {
        // A null wiring is rejected even when TryValidate succeeds, because every later restore
        // step needs it.
        if (!acquired.TryValidate(out var identity, out var wiring) || wiring is null)
            return new Error("playable_physical_authority_restore_invalid", "INTERNAL", "Only acquired owned proof validates for authoritative restore.", false);
        // Physical turnout, Reverser, roster, and routes are one atomic protected-operative restore. A missing,
        // legacy, malformed, stale-owner, unreadable, non-regular, link-tampered, crash-interrupted, cross-send,
        // incomplete-rollback, or over-retention transaction fails before the authored plan or portable authority
        // receives any subject determination or may later publish a cleared manifest.
        await using var restore = await physicalRosterPersistence.RestoreAsync(identity, wiring, cancellation).ConfigureAwait(false);
        // Each restore handle is disposed when this method returns, including early error returns,
        // so a failed plan restore still releases the roster restore.
        if (restore.Error is not null) return restore.Error;
        await using var operatingPlanRestore = await physicalOperatingPlanPersistence.RestoreAsync(identity, wiring, cancellation).ConfigureAwait(false);
        if (operatingPlanRestore.Error is not null) return operatingPlanRestore.Error;
        // Operators are normalized once. The same roster is then passed to plan load, admission,
        // claim preload, ownership restore and plan acceptance, so they cannot judge against
        // different rosters.
        var normalizedOperators = CommandOperatorRoster.Normalize(restore.Roster);
        var restoredPlan = PhysicalPlanLoadService.Begin(operatingPlanRestore.Plan!, normalizedOperators);

        var claimRestore = await physicalOperatingPlanClaimLog.RestoreAsync(identity, wiring, cancellation).ConfigureAwait(false);
        if (claimRestore.Error is not null) return claimRestore.Error;
        // The generic client protocol cannot itself reach an unopened plan artifact. Classify only for/forward every
        // committed against-or-reverse manifest-owned trip, then admit roster, plan, and every preserved active-
        // forward trip as one contradiction-free all-or-nothing restore. Already-held reverse trips are diagnostics;
        // generic operator queries remain fixed-fail until the explicitly entitled dispatcher is accepted and loaded.
        var claims = EnumerateCommittedClaims(claimRestore.Log!, restoredPlan.Plan)
            .Concat(claimRestore.Log!.Retained.Select(record => record.Claim))
            .ToImmutableArray();
        // Admission uses the required current time. Any refusal collapses into one fixed error,
        // and its detail is dropped.
        var restoreAdmission = EvaluatePlanLoadAdmissionAt(restoredPlan.Plan, normalizedOperators, claims, TimeUtcApplication.RequiredNow);
        if (restoreAdmission is not null)
            return new Error("playable_physical_plan_restore_claims_invalid", "CONTENT_INVALID", "Physical claims cannot authorize the restored plan, active-forward trains, or roster.", false);
        // A null preload is reported as a claims error. It is not treated as an empty claim set.
        var initial = dispatcherClaimStream.Preload(claimRestore.Log!, restoredPlan.Plan, normalizedOperators, claims);
        if (initial is null)
            return new Error("playable_physical_plan_restore_claims_invalid", "CONTENT_INVALID", "Every editable Forward claim must have one exact committed manifest tenure.", false);
        // Physical route owner atoms are restored separately. Their tenure/revision seed the internal portable
        // contention state even though that generic plan carries no generic, visible, or forced claim row.
        var initialOwnership = await routeOwnershipConductor.RestorePlanOwnershipAsync(identity, wiring, normalizedOperators, restoredPlan.Plan, cancellation).ConfigureAwait(false);
        if (initialOwnership.Error is not null)
            return initialOwnership.Error;
        var activation = restoredPlan.Activate();
        activation.MarkCurrentForRestore();
        // A restored plan is always accepted as generation 1, whatever generation it had before.
        dispatcherStream.AcceptRestoredPlan(activation.Plan, normalizedOperators, forceRemovalOnNextUnhold: initialOwnership.ForcedPlan, expectedGeneration: 1);
        plans[identity] = new LoadedPhysicalPlan(
            PhysicalPlanLoadResult.Loaded(activation.Plan, activation.DefaultSpeed),
            restoredPlan.SchemaVersion,
            restoredPlan.DurabilityKind,
            restoredPlan);
        // Claims must be initialized before the status read so that the status reflects them.
        await portableDispatcher.InitializeClaimsAsync(initial.Value.Restored, initial.Value.LastPublishedRevision, cancellation).ConfigureAwait(false);
        var status = await portableDispatcher.GetStatusAsync(cancellation).ConfigureAwait(false);
        // The dispatcher may report no sequence. If it reports one, it must be exactly one past
        // the restored ownership sequence: a last sequence of 41 requires 42.
        if (status.Sequence is { } publishedSequence && publishedSequence != initialOwnership.LastPublishedSequence + 1)
            return new Error("playable_physical_plan_restore_authority_sequence_invalid", "CONTENT_INVALID", "Dispatcher startup must not author an independent command sequence before the first interactive publication.", false);
        // These five restores run concurrently. Turnout and route automation receive the
        // dispatcher status read above.
        var authorityTasks = ImmutableArray.CreateRange([
            turnoutAutomationSource.RestoreAsync(identity, authority: status, cancellation: cancellation),
            routeAutomationSource.RestoreAsync(identity, authority: status, cancellation: cancellation),
            outcomeAutomationSource.RestoreAsync(identity, cancellation: cancellation),
            resourceAutomationSource.RestoreAsync(identity, cancellation: cancellation),
            routeOwnershipConductor.RestoreAsync(identity, wiring, cancellation)
        ]);
        // If any task throws, WhenAll rethrows and no Error is returned.
        await Task.WhenAll(authorityTasks).ConfigureAwait(false);
        // Errors are checked in array order, so the first failing source in this list is reported
        // even when several fail.
        foreach (var restoreTask in authorityTasks)
        {
            // Every task has completed here, so Result does not block.
            var result = restoreTask.Result;
            if (result.Error is not null)
                return result.Error;
        }

        // Null means every restore step succeeded.
        return null;
    }

    /// <summary>
    /// Only manual operations whose route and train match a plan route that requires forward
    /// orientation become claims. Other operations are skipped, and duplicates are not removed.
    /// </summary>
    private static ImmutableArray<PhysicalPlanLoadClaim> EnumerateCommittedClaims(
        NativePhysicalOperatingPlanClaimManifest log,
        OperatingPlanDocument plan)
    {
        var claims = ImmutableArray.CreateBuilder<PhysicalPlanLoadClaim>();
        foreach (var operation in log.Manifest.Operations)
        {
            if (operation.Manual is not { } manual)
                continue;
            var routeId = manual.Command.RouteId;
            var tenure = manual.Command.Tenure;
            var sequence = manual.Command.DecisionSequence;
            if (plan.RouteOwnership.Routes.Any(route => route.RouteId == routeId &&
                                                        route.TrainId == manual.Command.TrainId &&
                                                        route.AutomaticDirection == NativeAutomaticRouteDirection.ForwardOrientationRequired))
                claims.Add(new PhysicalPlanLoadClaim(routeId, tenure, sequence));
        }

        // Ordering by decision sequence, then route, then tenure gives the same claim order for
        // the same manifest, whatever the enumeration order.
        return claims.OrderBy(claim => claim.DecisionSequence).ThenBy(claim => claim.RouteId).ThenBy(claim => claim.Tenure).ToImmutableArray();
    }

    /// <summary>
    /// Synchronously publish one committed plan generation boundary. The slot additionally launches asynchronous
    /// fixed-O completion observation; retain its async disposal until that runtime observer exits.
    /// </summary>
    public RuntimePublicationSlot CreatePlanLoadCompletionSlot()
        => new(this, NativePhysicalRuntimeTask.ObserveOwnedPlanLoadCompletion);

    /// <summary>
    /// Synchronous handle to exactly one route-program sidecar in this composition-local physical program universe.
    /// Direct PDP still has no route-program authority; only this fixed route-program publication arm may consume it.
    /// </summary>
    public NativePhysicalRouteProgramPublication CreateRouteProgramPublication() => new(ProofExecutor.FixedExecutor);
    /// <summary>
    /// Synchronous handle for the fixed C turnout-automation domain. It publishes only verified goal requests and
    /// never owns an actuator command, NativeCAB command, protocol authority, or route semantics.
    /// </summary>
    public NativePhysicalTurnoutAutomationSource TurnoutAutomationSource => turnoutAutomationSource;
    /// <summary>
    /// Synchronous handle for the fixed reverse-route automation domain. It authors fbe-owned movement goals and
    /// nominations from checkpointed own-train facts for later all-or-nothing route admission.
    /// </summary>
    public NativePhysicalRouteAutomationSource RouteAutomationSource => routeAutomationSource;
    /// <summary>Verified fixed operating extensions from occupancy, route, and goal outcomes to new fbe goals.</summary>
    public NativePhysicalRouteOutcomeBlockAutomationSource RouteOutcomeBlockAutomationSource => outcomeAutomationSource;
    /// <summary>
    /// Synchronous release-only source for the fixed physical route-resource publication. Its opening is the accepted
    /// static Runtime startup boundary; ordinary UX cannot create or advance ordered or resource authority.
    /// </summary>
    public NativePhysicalRouteAutomationResourceAdmissionSource RouteAutomationResourceAdmissionSource => resourceAutomationSource;

    private sealed record LoadedPhysicalPlan(
        PhysicalPlanLoadResult Result,
        int SchemaVersion,
        string DurabilityKind,
        PhysicalPlanLoadActivation Handoff);
}

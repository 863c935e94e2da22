/*
 * Tracks crew duty for engineer jobs on an operating session and projects duty and ground-work
 * state for callers. ObserveDuty reads the duty and operating clocks, runs the duty rules against
 * the job's tenure row, and then rewrites the duty ledger and the job flags. Faults and expiries
 * both ask a moving train to stop, and a tenure is only detached once its train is at rest. Each
 * state change increments revision. The ground-work helpers build the action lists and refusals
 * that CaptureGround shows, filtering them through the ground rules with the current operating
 * time.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns true only when it changed the ledger or the job. A job with no tenure, or whose
    /// tenure has no ledger row, is ignored. A missing duty clock is reported as context_invalid,
    /// and a missing operating clock as scope_changed. Matched true expires the duty, null records
    /// a fault, and false clears any earlier fault.
    /// </summary>
    private bool ObserveDuty(Job job)
    {
        if (job.TenureId is not { } tenureId) return false;
        var index = dutyLedger.FindIndex(row => row.TenureId == tenureId);
        if (index < 0) return false;
        var row = dutyLedger[index];
        // An expired row stays attached until the train is at rest, so it is retried on later
        // observations. A train missing from the capture is neither moving nor at rest, so the job
        // stays attached.
        if (row.Status == "Rest")
        {
            if (!AtRest(job.State.TrainId)) return false;
            DetachExpired(job);
            return true;
        }
        // Both clocks are read before either is checked, so a duty-clock fault can still record
        // the operating time when it is known.
        var dutyHasClock = TryDutyUtc(out var observed, out var observedMissing);
        var operatingHasClock = TryOperatingUtc(out var operating, out var operatingMissing);
        if (!dutyHasClock || observedMissing)
        {
            var result = new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.Hook.Reason("context_invalid"), dutyRules.Provenance, [], null);
            var recorded = RecordFault(job, index, row, result, null,
                operatingHasClock ? operating : null, true, operatingMissing);
            if (Moving(job.State.TrainId)) RequestZero(job);
            return recorded;
        }
        if (!operatingHasClock || operatingMissing)
        {
            var result = new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.Hook.Reason("scope_changed"), dutyRules.Provenance, [], null);
            var recorded = RecordFault(job, index, row, result, observed, null, false, true);
            if (Moving(job.State.TrainId)) RequestZero(job);
            return recorded;
        }
        NativeCrewDutyRulesResult evaluation;
        try
        {
            var facts = new NativeCrewDutyFacts(tenureId, row.PrincipalId,
                row.PrincipalKind == "Npc"
                    ? NativeCrewDutyPrincipalKind.Npc : NativeCrewDutyPrincipalKind.Human,
                row.Role, row.AssignedUtc, observed, dutyEra);
            evaluation = dutyRules.Evaluate(facts, operating);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            evaluation = new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.Hook.Reason("context_invalid"),
                dutyRules.Provenance, [], null);
        }
        if (evaluation.Matched == true)
        {
            // EndedUtc is the duty clock time, and the expiry also keeps the operating time and
            // the rule provenance and evidence that matched.
            dutyLedger[index] = row with
            {
                Status = "Rest", EndedUtc = observed,
                Expiry = new OrganizationCrewDutyExpiryState(observed, operating, evaluation.Provenance.Kind,
                    evaluation.Provenance.CatalogRevision, evaluation.Provenance.SelectedCatalogDigest,
                    evaluation.Provenance.DefaultTemplateVersion, evaluation.Provenance.DefaultTemplateSha256,
                    evaluation.Provenance.ImportedDigest, evaluation.Matched, evaluation.Reason, Copy(evaluation.Evidence)),
            };
            job.DutyExpired = true;
            job.DutyFault = false;
            // Falls back to crew_duty_expired when the rules give no reason.
            job.State = job.State with { Reason = evaluation.Reason ?? "crew_duty_expired" };
            RequestZero(job);
            revision++;
            // A moving train only gets a graceful stop here; detaching waits for the Rest branch
            // of a later call.
            if (AtRest(job.State.TrainId)) DetachExpired(job);
            return true;
        }
        if (evaluation.Matched is null)
        {
            var recorded = RecordFault(job, index, dutyLedger[index], evaluation, observed, operating, false, false);
            if (Moving(job.State.TrainId)) RequestZero(job);
            return recorded;
        }
        // Matched false clears an earlier fault and its reason. With no fault present there is
        // nothing to change.
        if (job.DutyFault)
        {
            job.DutyFault = false;
            job.State = job.State with { Reason = null };
            revision++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first fault on a job is stored. While DutyFault stays set, later faults return
    /// false and leave the ledger and the reason as they are, until a false match clears the flag.
    /// </summary>
    private bool RecordFault(Job job, int index, OrganizationCrewDutyTenureState row,
        NativeCrewDutyRulesResult result, DateTimeOffset? observed, DateTimeOffset? operating,
        bool observedUnavailable, bool operatingUnavailable)
    {
        if (job.DutyFault) return false;
        dutyLedger[index] = row with
        {
            Fault = new OrganizationCrewDutyFaultState(observed, operating, observedUnavailable, operatingUnavailable,
                result.Provenance.Kind, result.Provenance.CatalogRevision, result.Provenance.SelectedCatalogDigest,
                result.Provenance.DefaultTemplateVersion, result.Provenance.DefaultTemplateSha256,
                result.Provenance.ImportedDigest, result.Reason, Copy(result.Evidence)),
        };
        job.DutyFault = true;
        // When the result has no reason, the hook's capture_required reason is used.
        job.State = job.State with { Reason = result.Reason ?? NativeCrewDutyDefaults.Hook.Reason("capture_required") };
        revision++;
        return true;
    }

    /// <summary>
    /// Ends the tenure as stopped and detaches the job, then writes crew_duty_expired as the job's
    /// last reason.
    /// </summary>
    private void DetachExpired(Job job)
    {
        EndTenure(job, "stopped");
        Detach(job);
        job.State = job.State with { Reason = "crew_duty_expired" };
        revision++;
    }

    /// <summary>
    /// Builds a claim record from a rules result, stamped with the given operating time and status.
    /// </summary>
    private static OrganizationCrewDutyClaimState Slot(NativeCrewDutyRulesResult result, string status,
        DateTimeOffset? operating) => new(result.Provenance.Kind, result.Provenance.CatalogRevision,
            result.Provenance.SelectedCatalogDigest, result.Provenance.DefaultTemplateVersion,
            result.Provenance.DefaultTemplateSha256, result.Provenance.ImportedDigest,
            operating, result.Matched, result.Reason, status, Copy(result.Evidence));

    /// <summary>
    /// Copies each rule evidence item field by field into a persisted evidence record, keeping
    /// their order.
    /// </summary>
    private static ImmutableArray<OrganizationCrewDutyEvidenceState> Copy(
        ImmutableArray<NativeOperatingRuleEvidence> evidence) => [.. evidence.Select(item =>
        new OrganizationCrewDutyEvidenceState(item.SourceId, item.SourceDigest, item.TargetId, item.RulebookId,
            item.RuleId, item.OverrideId, item.Specificity, item.Value, item.Reason, item.Origin,
            item.BaseSystemRuleId, item.PrimarySourceSectionId, item.SourceCitation, item.OverrideReason,
            item.IsOrphanedOverride))];

    private void RequestZero(Job job)
    {
        // A job with an empty train id has nothing to stop, so no request is sent.
        if (job.State.TrainId != Guid.Empty) trains.RequestEngineerGracefulStop(job.State.JobId, job.State.TrainId);
    }

    /// <summary>
    /// Step 0 or 1 counts as stopped. For example, requested 0 with effective 3 is moving, because
    /// the train has not yet slowed down.
    /// </summary>
    private bool Moving(Guid trainId)
    {
        var train = trains.Capture(false).Trains.FirstOrDefault(row => row.TrainId == trainId);
        return train is not null && (train.RequestedStep > 1 || train.EffectiveStep > 1);
    }
    /// <summary>
    /// Both requested and effective steps must be at most 1. A train missing from the capture
    /// returns false here and in Moving.
    /// </summary>
    private bool AtRest(Guid trainId)
    {
        var train = trains.Capture(false).Trains.FirstOrDefault(row => row.TrainId == trainId);
        return train is not null && train.RequestedStep <= 1 && train.EffectiveStep <= 1;
    }
    private bool DutyBlocksPositive(Job job) => job.DutyExpired || job.DutyFault;
    /// <summary>
    /// Lets a command act only if it names the job's current id and assignment generation. A stale
    /// generation, or a paused or retired session, makes it fail.
    /// </summary>
    private bool LiveAssignment(Job job, Guid? jobId, long? assignmentGeneration) => job.Assigned
        && job.TenureId is not null && !paused && !retired
        && job.State.JobId == jobId && job.State.AssignmentGeneration == assignmentGeneration;

    /// <summary>
    /// Uses the job's live tenure, or else the latest ledger row for this job held by this
    /// operator. It returns null only when there is neither a tenure nor an assignment.
    /// </summary>
    private SimulationEngineerDutyObservation? ProjectDuty(Job job)
    {
        var live = job.TenureId;
        var tenure = live is null
            ? dutyLedger.LastOrDefault(item => item.JobId == job.State.JobId && item.PrincipalId == operatorId)
            : dutyLedger.FirstOrDefault(item => item.TenureId == live);
        if (tenure is null && !job.Assigned) return null;
        decimal? elapsed = null;
        var elapsedUnavailable = false;
        if (tenure is not null)
        {
            DateTimeOffset terminal;
            // The end point is the stop time, then the end time, then the current duty clock while
            // the job is assigned. If none of these is usable, the elapsed time is marked
            // unavailable.
            if (tenure.StoppedUtc is { } stopped) terminal = stopped;
            else if (tenure.EndedUtc is { } ended) terminal = ended;
            else if (job.Assigned && TryDutyUtc(out var current, out var missing) && !missing && current >= tenure.AssignedUtc)
                terminal = current;
            else { elapsedUnavailable = true; terminal = tenure.AssignedUtc; }
            if (!elapsedUnavailable && terminal >= tenure.AssignedUtc)
                elapsed = (terminal.UtcTicks - tenure.AssignedUtc.UtcTicks) / 600000000m;
            else { elapsedUnavailable = true; elapsed = null; }
        }
        string status, reason, sourceKind, digest; ImmutableArray<Guid> evidence;
        // A stored fault is shown only while the job still has DutyFault set. After that comes the
        // expiry, then the original claim, and finally the session defaults when there is no
        // tenure.
        if (job.DutyFault && tenure?.Fault is { } fault)
        { status = "Unresolved"; reason = fault.Reason ?? job.State.Reason; sourceKind = fault.SourceKind;
            digest = fault.SelectedCatalogDigest; evidence = [.. fault.Evidence.Select(item => item.RuleId)]; }
        else if (tenure?.Expiry is { } expiry)
        { status = tenure.Status; reason = expiry.Reason; sourceKind = expiry.SourceKind; digest = expiry.SelectedCatalogDigest;
            evidence = [.. expiry.Evidence.Select(item => item.RuleId)]; }
        else if (tenure is not null)
        { status = tenure.Status; reason = tenure.Claim.Reason; sourceKind = tenure.Claim.SourceKind;
            digest = tenure.Claim.SelectedCatalogDigest; evidence = [.. tenure.Claim.Evidence.Select(item => item.RuleId)]; }
        else
        {
            status = job.Assigned ? "Active" : CrewStatus();
            reason = job.State.Reason; sourceKind = dutyRules.Provenance.Kind;
            digest = dutyRules.Provenance.SelectedCatalogDigest; evidence = [];
        }
        return new SimulationEngineerDutyObservation(tenure?.TenureId, tenure?.AssignedUtc, elapsed, status, reason,
            sourceKind, digest, evidence)
        { PositiveCommandsAllowed = job.Assigned && !DutyBlocksPositive(job) && !elapsedUnavailable && elapsed is not null,
            ElapsedUnavailable = elapsedUnavailable };
    }

    /// <summary>
    /// When no duty array is given, the current ledger is copied so the state does not share the
    /// list.
    /// </summary>
    private OrganizationOperatingSessionState SessionState(long nextRevision,
        IEnumerable<OrganizationEngineerJobState> nextJobs,
        ImmutableArray<OrganizationCrewDutyTenureState>? duty = null) => new(
        OrganizationOperatingSessionState.CurrentSchemaVersion, definition.LayoutId, nextRevision, [.. nextJobs])
    { Dispatcher = dispatcherAssignment, DispatcherRequests = dispatcherRequests, ConductorJobs = ConductorState(),
      YardmasterJobs = YardmasterState(), HostlerJobs = HostlerState(),
      CrewDuty = duty ?? [.. dutyLedger] };
    /// <summary>
    /// Adds up ReserveBytes only over Active tenures; rows at rest or ended add nothing.
    /// </summary>
    private static long DutyGrowth(OrganizationOperatingSessionState state) => state.CrewDuty.Where(row => row.Status == "Active").Sum(row => row.ReserveBytes);
    /// <summary>
    /// True when any ground order is not yet accepted. Having no ground work gives false.
    /// </summary>
    private static bool GroundPending(OrganizationConductorJobState state) => state.GroundWork?.Orders.Any(
        order => order.Stage != "accepted") == true;
    /// <summary>
    /// Returns the first order in a working stage. Orders still pending or already accepted are
    /// skipped.
    /// </summary>
    private static SimulationGroundOrderProgress? ActiveGround(OrganizationGroundWorkState state) => state.Orders.FirstOrDefault(
        order => order.Stage is "protected" or "prepared"
            or "performed" or "clear");

    private static string? GroundDepartureRefusal(OrganizationConductorJobState state)
    {
        if (state.GroundWork is not { } ground) return null;
        // With no protection, an order that is performed or clear still needs acceptance before
        // departure. With protection held, departure is refused in either case.
        if (ground.Protection is null && ground.Orders.Any(
                order => order.Stage is "performed" or "clear"))
            return "simulation_ground_acceptance_required";
        return ground.Protection is null ? null : "simulation_ground_protection_active";
    }

    /// <summary>
    /// Ground work can only be enabled before any freight move has completed. It also needs an
    /// assigned conductor and an assigned engineer on the linked job.
    /// </summary>
    private bool CanEnableGround(ConductorWork work) => !paused && !retired && work.Assigned
        && !ConductorTerminal(work.State.Stage) && work.State.GroundWork is null
        && work.State.Freight is { Orders.IsEmpty: false } freight
        && freight.Orders.All(order => order.CompletedMoveSequence is null)
        && jobs.TryGetValue(work.State.EngineerJobId, out var engineer) && engineer.Assigned;

    private bool GroundTrainAuthority(ConductorWork work) => work.Assigned
        && !ConductorTerminal(work.State.Stage) && jobs.TryGetValue(
            work.State.EngineerJobId, out var engineer) && engineer.Assigned;

    private ImmutableArray<string> GroundActions(ConductorWork work)
    {
        // A paused or retired session, or a conductor with no ground work, offers no ground
        // actions.
        if (paused || retired || work.State.GroundWork is not { } ground) return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        var active = ActiveGround(ground);
        // Acceptance is offered before the claim check, so the train side can accept a cleared
        // order whether or not the ground job is claimed.
        if (active?.Stage == "clear" && GroundTrainAuthority(work))
            actions.Add("accept-ground-order");
        // While the ground job is unclaimed, the only other action it can offer is a claim, and
        // only when an order is still pending.
        if (!groundAssignments.Contains(ground.GroundJobId))
        {
            if (GroundPending(work.State)) actions.Add("claim-ground-work");
            return ProjectGroundActions(work, actions.ToImmutable());
        }
        actions.Add("release-ground-work");
        if (active is not null)
        {
            // Once the ground job is claimed, only the operator who owns the protection can go on
            // past release. For anyone else, the list holds at most accept and release.
            if (ground.Protection?.OwnerOperatorId != operatorId) return ProjectGroundActions(work, actions.ToImmutable());
            // Cancel and clear need the train stopped, while prepare and execute need train
            // authority.
            if (ConductorStopped(work.State.TrainId))
            {
                if (active.Stage is "protected" or "prepared")
                    actions.Add("cancel-ground-order");
                if (active.Stage == "performed")
                    actions.Add("clear-ground-order");
            }
            if (GroundTrainAuthority(work))
            {
                if (active.Stage == "protected")
                    actions.Add("prepare-ground-order");
                if (active.Stage == "prepared")
                    actions.Add("execute-ground-order");
            }
        }
        else if (GroundTrainAuthority(work) && work.State.Freight is
            { ActiveLegIndex: { } leg, Returning: false } live
            && live.Orders.FirstOrDefault(order => order.CompletedMoveSequence is null)
                is { } move
            && move.Order.LegIndex == leg && ground.Orders.FirstOrDefault(
                order => order.Stage != "accepted")?.OrderId
            == move.Order.OrderId)
            actions.Add("protect-ground-order");
        return ProjectGroundActions(work, actions.ToImmutable());
    }

    private ImmutableArray<string> ProjectGroundActions(ConductorWork work, ImmutableArray<string> actions)
    {
        var ground = work.State.GroundWork!;
        // Release, clear and cancel always pass. Every other action passes only if the operating
        // clock can be read and the ground rules return no refusal at that time.
        return [.. actions.Where(action =>
            action is "release-ground-work" or "clear-ground-order"
                or "cancel-ground-order"
            || (TryOperatingUtc(out var observed, out _) && groundRules.Refusal(new NativeGroundWorkFacts(
                    ground.GroundJobId, work.State.TrainId, ground.Role, action,
                    ground.Orders.FirstOrDefault(
                        row => row.Stage != "accepted")?.OrderId,
                    ConductorStopped(work.State.TrainId),
                    jobs.TryGetValue(work.State.EngineerJobId, out var engineer) && engineer.Assigned,
                    work.Assigned, work.State.Stage == "held",
                    work.State.BriefingReviewed, trains.CaptureGroundBlock(work.State.TrainId),
                    operatorId, "Human"), observed) is null))];
    }

    private SimulationGroundWork? CaptureGround(ConductorWork work)
    {
        if (work.State.GroundWork is not { } ground) return null;
        var assigned = groundAssignments.Contains(ground.GroundJobId);
        // The operator is shown only while the ground job is claimed, and the work counts as
        // claimable only while it is unclaimed with a pending order. A protection owned by another
        // operator takes priority over the departure refusal.
        return new SimulationGroundWork(ground.GroundJobId, ground.Role, ground.SourceOrdersSha256,
            assigned ? operatorId : null, ground.AssignmentGeneration, !assigned && GroundPending(work.State),
            ActiveGround(ground)?.OrderId, ground.Orders, ground.Protection, ground.Events,
            GroundActions(work), ground.Protection is not null && ground.Protection.OwnerOperatorId != operatorId
                ? "simulation_ground_original_operator_required"
                : GroundDepartureRefusal(work.State));
    }
}

/*
 * Tracks crew duty for engineer and dispatcher roles in a ledger of tenures, and keeps the
 * operating session under a fixed size budget. PrepareClaim and PrepareRoleClaim read two clocks
 * and consult the duty rules to build a candidate tenure without touching dutyLedger. CommandFits
 * projects a command, and for a claim its pending tenure, onto copies and measures the result.
 * CommitClaim or CommitRoleClaim then write the ledger. ObserveRoleDuty re-evaluates a live
 * tenure, moving it to Rest or recording a fault and stopping its train, while dispatcher commands
 * pass through a lease whose route claims are kept in dispatcherRouteClaims. Accepted changes
 * advance the shared revision counter.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Appends an event numbered one past the current count, so sequence numbers stay 1-based and
    /// gapless while events are only appended; with 4 events the new one is 5. The leg defaults to
    /// the movement's objective occurrence, and the job's state record is replaced, not mutated.
    /// </summary>
    private void Event(Job job, string kind, string? text = null, int? leg = null) => job.State = job.State with
    {
        Events = job.State.Events.Add(new(job.State.Events.Length + 1,
            scope.SessionId, tick, kind, leg ?? (int)job.State.Movement.ObjectiveOccurrence, operatorId,
            job.State.AssignmentGeneration, text))
    };

    /// <summary>
    /// Builds the state the command would produce on a copy, including its event and, for a claim,
    /// the pending tenure. It measures the resulting session at revision + 1; job.State and
    /// dutyLedger are not written here.
    /// </summary>
    private bool CommandFits(Job job, SimulationOperationsCommand command)
    {
        // Preflight and mutate the same authoritative state. A command invalid after an event append is never
        // exposed, while a rejected command does not perturb the session stream or revision.
        var state = job.State;
        // Actions outside the listed ones are recorded as "note" events; only the literal "note"
        // action also adds its text to Notes.
        var eventKind = command.Action switch
        {
            "claim" => "claimed",
            "release" => "released",
            "arrive" => "arrival-acknowledged",
            "continue" => "continued",
            "complete" => "completed",
            "cancel" => "cancelled",
            _ => "note"
        };
        if (command.Action == "claim")
        {
            // Without a prepared claim there is no tenure or generation to apply, so the command
            // cannot fit.
            if (pendingClaim is null) return false;
            // The generation comes from the pending tenure, so the event appended below carries
            // the new generation.
            state = state with
            {
                LastAssignedOperatorId = operatorId,
                AssignmentGeneration = pendingClaim.Tenure.AssignmentGeneration,
                Reason = null
            };
        }
        if (command.Action == "arrive") state = state with { ArrivalAcknowledged = true };
        if (command.Action == "continue")
            state = state with
            {
                Stage = "driving", ArrivalAcknowledged = false, RemainingDelayMs = 0, Reason = null
            };
        if (command.Action == "complete") state = state with { Stage = "completed", Reason = null };
        if (command.Action == "cancel") state = state with { Stage = "cancelled", ArrivalAcknowledged = false, Reason = null };
        if (command.Action == "note") state = state with { Notes = state.Notes.Add(command.Text!) };
        // Mirrors Event, but on the local copy, numbering from the copy's own event count.
        state = state with
        {
            Events = state.Events.Add(new(state.Events.Length + 1, scope.SessionId, tick, eventKind,
                (int)state.Movement.ObjectiveOccurrence, operatorId, state.AssignmentGeneration, command.Text))
        };
        ImmutableArray<OrganizationCrewDutyTenureState>? duty = null;
        if (command.Action == "claim")
        {
            if (pendingClaim is null) return false;
            // Only a claim supplies a duty list: the ledger is copied into a fresh array with the
            // pending tenure last, so measuring it leaves dutyLedger as it was.
            var tenures = new OrganizationCrewDutyTenureState[dutyLedger.Count + 1];
            dutyLedger.CopyTo(tenures);
            tenures[^1] = pendingClaim.Tenure;
            // AsImmutableArray wraps the array without copying; the array is local and not written
            // after this point.
            duty = ImmutableCollectionsMarshal.AsImmutableArray(tenures);
        }
        // Only the commanded job is replaced by its projected state; every other job contributes
        // its current state.
        return Capacity(SessionState(revision + 1,
            jobs.Values.Select(row => ReferenceEquals(row, job) ? state : row.State), duty));
    }
    /// <summary>
    /// Turns a failed budget check into an InvalidDataException carrying the capacity reason.
    /// </summary>
    internal static void RequireCapacity(OrganizationOperatingSessionState state)
    {
        if (!Capacity(state))
            throw new InvalidDataException("simulation_operations_capacity");
    }

    /// <summary>
    /// Adds the serialized JSON size to reserves for growth still possible, and accepts when the
    /// sum is at most 1,048,576 bytes. Each job reserves 4096 bytes plus 512 per remaining fact.
    /// For example, 900,000 serialized bytes with two jobs of 10 remaining facts each adds 2 ×
    /// (5120 + 4096) = 18,432, for a total of 918,432, which fits.
    /// </summary>
    private static bool Capacity(OrganizationOperatingSessionState state)
    {
        OrganizationOperatingSessionStateReader.Validate(state, state.LayoutId);
        var stateBytes = JsonSerializer.SerializeToUtf8Bytes(state, AccountProtocol.Json).Length;
        // Conductor rows drop the fixed 4096, fact and station reserves once terminal, but ticket,
        // baggage, cargo and ground reserves are added at any stage. Open dispatcher requests
        // reserve 1024 each, and yardmaster rows reserve 4096 only while their engineer job exists
        // and is non-terminal. Hostler rows reserve 2048 per remaining fact plus 4096 until handed
        // off.
        long otherBytes = state.Jobs.Sum(job => RemainingFacts(job) * 512 + 4096) +
            state.DispatcherRequests.Count(row => row.Status == "open") * 1024L +
            state.ConductorJobs.Sum(row => (ConductorTerminal(row.Stage) ? 0 : 4096L +
                (RemainingConductorFreightFacts(row) + RemainingPassengerFacts(row)) * 512 +
                RemainingStationBytes(row))
                + RemainingTicketBytes(row) + RemainingBaggageBytes(row) +
                RemainingCargoBytes(row) + RemainingGroundBytes(row)) +
            state.YardmasterJobs.Sum(row => state.Jobs.Any(job => job.JobId == row.EngineerJobId && !Terminal(job.Stage)) ? 4096L : 0L) +
            state.HostlerJobs.Sum(row => HostlerRemainingFacts(row) * 2048 + (row.Stage == "handed-off" ? 0 : 4096)) +
            DutyGrowth(state);
        return stateBytes + otherBytes <= 1024 * 1024;
    }

    /// <summary>
    /// Only stores the inputs; BindDispatcherControl later builds the lease from them.
    /// </summary>
    internal void ConfigureDispatcherControl(DispatcherAssignmentIssuer issuer,
        OrganizationRulebookCapture rules, Guid epoch)
    {
        dispatcherIssuer = issuer;
        dispatcherRules = rules;
        dispatcherEpoch = epoch;
    }

    internal DispatcherCommandResult DispatcherCommand(Guid assignmentId, long generation,
        SimulationDispatchCommand command)
    {
        // Rejects when the runtime is retired, no dispatcher is staffed, or the caller's
        // assignment id or generation differs from the current one, so a command from a replaced
        // assignment cannot act.
        if (retired || !dispatcherAssigned || dispatcherAssignment?.AssignmentId != assignmentId ||
            dispatcherAssignment.Generation != generation)
            return new(false, "dispatcher_assignment_changed");
        // Route and signal releases skip the duty check, so resources can be given back after duty
        // expires. Every other action must pass ObserveRoleDuty, which may itself move the tenure
        // to Rest and advance revision.
        var dutyReason = command.Action is not ("release-route" or "release-signal") ? ObserveRoleDuty(
            dispatcherAssignment.PersonaId, NativeCrewDutyPrincipalKind.Npc, "Dispatcher",
            dispatcherAssignment.AssignmentId, null, dispatcherAssignment.Era) : null;
        if (dutyReason is not null) return new(false, dutyReason);
        // A staffed dispatcher without a current lease fails with the reason recorded when binding
        // was attempted.
        if (dispatcherLease is not { IsCurrent: true } lease) return new(false, dispatcherControlReason);
        // For a route release, the claim recorded under that route id is handed to the evaluator;
        // an unparsable id or unknown route passes null.
        var claim = command.Action == "release-route" && Guid.TryParse(command.ResourceId, out var releaseId) &&
            dispatcherRouteClaims.TryGetValue(releaseId, out var priorClaim) ? priorClaim : null;
        var result = dispatch.CommandEvaluatedDispatcher(lease, command, claim);
        // A returned claim is recorded by route id, replacing any earlier claim for that route,
        // before an accepted release removes its entry.
        if (result.Claim is not null) dispatcherRouteClaims[result.Claim.RouteId] = result.Claim;
        if (result.Accepted && command.Action == "release-route" && Guid.TryParse(command.ResourceId, out var routeId))
            dispatcherRouteClaims.Remove(routeId);
        // Revision advances only on acceptance, so rejected commands leave the session revision
        // unchanged.
        if (result.Accepted) revision++;
        return result;
    }

    /// <summary>
    /// Issues the staffed dispatcher's lease: the persona is the principal over the whole layout,
    /// bound to the captured rulebook and territory sources of this runtime. Without an issuer or a
    /// usable rulebook the dispatcher is staffed but holds no control, and the reason says why.
    /// </summary>
    private void BindDispatcherControl(OrganizationDispatcherAssignmentState assignment)
    {
        // The old lease and route claims are dropped first, so a failed bind keeps no control from
        // an earlier assignment.
        dispatcherLease = null;
        dispatcherRouteClaims.Clear();
        if (dispatcherIssuer is not { } issuer || dispatcherRules?.Catalog is not { } catalog)
        {
            // The rulebook capture's own reason is preferred; the fixed reason applies only when
            // there is no capture.
            dispatcherControlReason = dispatcherRules?.Reason ?? "dispatcher_rulebook_required";
            return;
        }
        // The actor identity is the persona id in "D" format, which is hyphenated and has no
        // braces.
        var actor = new ManualSwitchActor(assignment.PersonaId.ToString("D"), assignment.Name, true);
        dispatcherLease = new DispatcherAssignmentLease(issuer, assignment.AssignmentId, assignment.PersonaId,
            assignment.Generation, assignment.Era, actor)
        {
            Binding = new DispatcherAssignmentBinding(issuer.OrganizationId, assignment.PersonaId,
                assignment.AssignmentId, assignment.Generation, definition.LayoutId, assignment.Generation,
                definition.OperatingTerritories?.SourceSha256!, catalog.SourceSha256, [])
            {
                Scope = issuer.Scope,
                MountId = issuer.MountId,
                DefinitionRevision = issuer.DefinitionRevision,
                RulesRevision = dispatcherRules.Scope.CatalogRevision,
            },
        };
    }

    private string? TakeOverDispatcherControl()
    {
        // No lease means there is nothing to revoke, so the result is null.
        if (dispatcherLease is not { } lease) return null;
        // When the dispatcher service refuses, its reason is returned and the lease and route
        // claims are kept; otherwise both are dropped.
        if (dispatch.TakeOverDispatcher(lease) is { } durableReason)
            return durableReason;
        dispatcherLease = null;
        dispatcherRouteClaims.Clear();
        return null;
    }

    private string? TakeOverDispatcherStaffing(SimulationOperationsCommand command)
    {
        // Only JobId may be set; any schedule, train, text or NPC field makes the command invalid.
        if (command.ScheduleId is not null || command.TrainId is not null || command.Text is not null ||
            command.NpcPersonaId is not null || command.NpcEra is not null)
            return "simulation_operations_command_invalid";
        if (dispatcherAssignment is not { } assignment || assignment.AssignmentId != command.JobId)
            return "simulation_dispatcher_assignment_changed";
        // Live control is revoked before the historical check, so if the historical step refuses
        // below, the lease has already been dropped.
        if (TakeOverDispatcherControl() is { } dispatcherRevocation) return dispatcherRevocation;
        var retained = dispatch.TakeOverHistoricalDispatcher(assignment.AssignmentId, assignment.Generation);
        // An unknown historical protection state does not block the takeover; any other reason
        // does.
        if (retained is not null and not "dispatcher_historical_protection_unknown") return retained;
        // Ending the tenure, unstaffing and the revision bump happen only after both revocations
        // pass.
        EndRoleTenure(assignment.PersonaId, assignment.AssignmentId);
        dispatcherAssigned = false;
        revision++;
        return null;
    }
    /// <summary>
    /// Rows from schema versions below 18 are given Human, Engineer, the row's JobId as target and
    /// no era; from 18 on rows pass through unchanged.
    /// </summary>
    private static OrganizationCrewDutyTenureState NormalizeDutyTenure(
        OrganizationCrewDutyTenureState row, int schema) => schema >= 18
            ? row
            : row with { PrincipalKind = "Human", Role = "Engineer", TargetId = row.JobId, Era = null };

    private void ConfigureDuty(OrganizationRuntimeLayoutCapture? capture, TimeProvider time,
        Func<DateTimeOffset>? operatingTime)
    {
        // Passing null for the time provider falls back to the system clock. The operating clock
        // is kept as given, so a null one makes operating time read as unavailable.
        utc = time ?? TimeProvider.System;
        operatingClock = operatingTime;
        // The captured episode's era is preferred over the layout's primary era.
        dutyEra = capture?.Episode?.Context.Episode.EraCode ?? definition.PrimaryEra;
        dutyRules = new(capture);
    }

    /// <summary>
    /// Returns true only with a usable UTC reading; a thrown exception or DateTimeOffset.MinValue
    /// returns false with unavailable set, so every false result also sets unavailable. Non-zero
    /// offsets are normalized to UTC.
    /// </summary>
    private bool TryDutyUtc(out DateTimeOffset at, out bool unavailable)
    {
        at = default; unavailable = false;
        try { at = utc.GetUtcNow(); if (at.Offset != TimeSpan.Zero) at = at.ToUniversalTime();
            if (at == DateTimeOffset.MinValue) { unavailable = true; return false; } return true; }
        catch { unavailable = true; return false; }
    }

    /// <summary>
    /// Same contract as TryDutyUtc, read from the operating clock; a missing operating clock counts
    /// as unavailable.
    /// </summary>
    private bool TryOperatingUtc(out DateTimeOffset at, out bool unavailable)
    {
        at = default; unavailable = false;
        if (operatingClock is null) { unavailable = true; return false; }
        try { at = operatingClock!(); if (at.Offset != TimeSpan.Zero) at = at.ToUniversalTime();
            if (at == DateTimeOffset.MinValue) { unavailable = true; return false; } return true; }
        catch { unavailable = true; return false; }
    }

    /// <summary>
    /// Session-wide status: one Rest row anywhere in the ledger outranks assigned jobs and makes
    /// the whole crew Rest.
    /// </summary>
    private string CrewStatus()
        => dutyLedger.Any(row => row.Status == "Rest") ? "Rest" :
            jobs.Values.Any(job => job.Assigned) ? "OnDuty" : "Available";

    /// <summary>
    /// Per-principal status with the same precedence: Rest, then OnDuty for an Active tenure, else
    /// Available; Released rows count for nothing.
    /// </summary>
    private string CrewStatus(Guid principalId)
        => dutyLedger.Any(row => row.PrincipalId == principalId && row.Status == "Rest") ? "Rest" :
            dutyLedger.Any(row => row.PrincipalId == principalId && row.Status == "Active") ? "OnDuty" :
                "Available";

    /// <summary>
    /// Replaces the ledger with RoleDuty's result, so the superseded tenure is released and the new
    /// one appended in one step; a candidate without a tenure leaves the ledger untouched.
    /// </summary>
    private void CommitRoleClaim(RoleClaimCandidate candidate)
    {
        if (candidate?.Tenure is null) return;
        var duty = RoleDuty(candidate);
        dutyLedger.Clear();
        dutyLedger.AddRange(duty);
    }

    /// <summary>
    /// Returns a new array instead of editing the ledger. The superseded tenure, if any, becomes
    /// Released at the supersede time and the new tenure is appended last; without a tenure the
    /// result is a plain copy of the ledger.
    /// </summary>
    private ImmutableArray<OrganizationCrewDutyTenureState> RoleDuty(RoleClaimCandidate candidate)
    {
        var tenure = candidate?.Tenure;
        if (tenure is null) return ImmutableCollectionsMarshal.AsImmutableArray(dutyLedger.ToArray());
        var tenures = new List<OrganizationCrewDutyTenureState>();
        tenures.AddRange(dutyLedger.Select(row => row.TenureId == candidate!.SupersededTenureId
            ? row with { EndedUtc = candidate.SupersededUtc, Status = "Released" } : row));
        tenures.Add(tenure);
        return ImmutableCollectionsMarshal.AsImmutableArray(tenures.ToArray());
    }

    private string? ObserveRoleDuty(Guid principalId, NativeCrewDutyPrincipalKind kind, string role,
        Guid targetId, Guid? trainId, string era)
    {
        // The most recent Active or Rest tenure for this principal, role and target is the one
        // observed; with none, the principal is not staffed for it.
        int ownIndex = dutyLedger.FindLastIndex(row => row.PrincipalId == principalId && row.Role == role &&
            row.TargetId == targetId && row.Status is "Active" or "Rest");
        if (ownIndex < 0) return "crew_assignment_required";
        var own = dutyLedger[ownIndex];
        // A tenure already at Rest is refused with its recorded expiry reason and is not
        // re-evaluated.
        if (own.Status == "Rest") return own.Expiry?.Reason ?? "crew_duty_expired";
        // The local utc shadows the clock field. Both clocks are read before deciding, so a fault
        // can record whichever reading succeeded.
        bool utc = TryDutyUtc(out var at, out bool dutyUnavailable);
        bool operating = TryOperatingUtc(out var operatingAt, out bool operatingUnavailable);
        NativeCrewDutyRulesResult decision;
        // If either clock fails, the tenure stays Active but is faulted with the readable times
        // and a note of which clock failed. The train is asked to stop, and each such call writes
        // a new fault and advances revision.
        if (!utc || dutyUnavailable || !operating || operatingUnavailable)
        {
            decision = new NativeCrewDutyRulesResult(null,
                NativeCrewDutyDefaults.Hook.Reason("context_invalid"), dutyRules.Provenance,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
            dutyLedger[ownIndex] = own with
            {
                Fault = new(utc && !dutyUnavailable ? at : null,
                    operating && !operatingUnavailable ? operatingAt : null, dutyUnavailable, operatingUnavailable,
                    decision.Provenance.Kind, decision.Provenance.CatalogRevision, decision.Provenance.SelectedCatalogDigest,
                    decision.Provenance.DefaultTemplateVersion, decision.Provenance.DefaultTemplateSha256,
                    decision.Provenance.ImportedDigest, decision.Reason,
                    ImmutableArray<OrganizationCrewDutyEvidenceState>.Empty)
            };
            RequestRoleZero(own, trainId); revision++;
            return decision.Reason;
        }
        try
        {
            // Elapsed duty is judged from the tenure's assigned time to the current reading, in
            // the configured duty era.
            var facts = new NativeCrewDutyFacts(own.TenureId, principalId, kind, role, own.AssignedUtc, at, dutyEra);
            decision = dutyRules.Evaluate(facts, operatingAt, null, targetId, null);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            // Argument, data and I/O errors become a context_invalid result, which then takes the
            // undecided path below; other exceptions still propagate.
            decision = new NativeCrewDutyRulesResult(null,
                NativeCrewDutyDefaults.Hook.Reason("context_invalid"), dutyRules.Provenance,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        }
        // A false match lets duty continue. An earlier fault is cleared, along with the job's
        // reason unless the job is marked expired, and revision changes only when a fault was
        // actually cleared.
        if (decision.Matched == false)
        {
            if (own.Fault is not null)
            {
                dutyLedger[ownIndex] = own with { Fault = null };
                if (jobs.TryGetValue(own.JobId, out var faultedRole))
                {
                    faultedRole.DutyFault = false;
                    if (!faultedRole.DutyExpired) faultedRole.State = faultedRole.State with { Reason = null };
                }
                revision++;
            }
            return null;
        }
        // An undecided result faults the tenure with the rules' evidence, leaves it Active and
        // stops the train.
        if (decision.Matched is null)
        {
            dutyLedger[ownIndex] = own with
            {
                Fault = new(at, operatingAt, false, false, decision.Provenance.Kind,
                    decision.Provenance.CatalogRevision, decision.Provenance.SelectedCatalogDigest,
                    decision.Provenance.DefaultTemplateVersion, decision.Provenance.DefaultTemplateSha256,
                    decision.Provenance.ImportedDigest, decision.Reason, Copy(decision.Evidence))
            };
            RequestRoleZero(own, trainId); revision++;
            return decision.Reason ?? NativeCrewDutyDefaults.Hook.Reason("capture_required");
        }
        // A true match ends the duty: the tenure moves to Rest with both times and the evidence.
        // Later calls therefore stop at the Rest check above.
        dutyLedger[ownIndex] = own with
        {
            Status = "Rest",
            EndedUtc = at,
            Expiry = new(at, operatingAt, decision.Provenance.Kind, decision.Provenance.CatalogRevision,
                decision.Provenance.SelectedCatalogDigest, decision.Provenance.DefaultTemplateVersion,
                decision.Provenance.DefaultTemplateSha256, decision.Provenance.ImportedDigest,
                true, decision.Reason, Copy(decision.Evidence))
        };
        // The job is flagged expired rather than faulted, and its state carries the expiry reason.
        if (jobs.TryGetValue(own.JobId, out var personaJob))
        {
            personaJob.DutyExpired = true;
            personaJob.DutyFault = false;
            personaJob.State = personaJob.State with { Reason = decision.Reason ?? "crew_duty_expired" };
        }
        RequestRoleZero(own, trainId); revision++;
        return decision.Reason ?? "crew_duty_expired";
    }

    private void EndRoleTenure(Guid principalId, Guid targetId)
    {
        // Matches any role for this principal and target.
        int index = dutyLedger.FindLastIndex(row => row.PrincipalId == principalId &&
            row.TargetId == targetId && row.Status is "Active" or "Rest");
        if (index < 0) return;
        var row = dutyLedger[index];
        // A resting tenure stays Rest and only gains a stop time when its train is at rest. An
        // active one is Released at the current time. If the duty clock cannot be read, the row is
        // left unchanged.
        if (row.Status == "Rest")
        {
            if (row.TrainId is { } train && AtRest(train) &&
                TryDutyUtc(out var stopped, out bool stoppedUnavailable) && !stoppedUnavailable)
                dutyLedger[index] = row with { StoppedUtc = stopped };
            return;
        }
        if (TryDutyUtc(out var at, out bool unavailable) && !unavailable)
            dutyLedger[index] = row with { EndedUtc = at, Status = "Released" };
    }

    private void RequestRoleZero(OrganizationCrewDutyTenureState row, Guid? trainId)
    {
        // Without a train there is nothing to stop; the explicit train id outranks the tenure's
        // own.
        if ((trainId ?? row.TrainId) is not { } train) return;
        // The tenure's own job is used when it still exists, else the first job on that train. A
        // found job gets a graceful engineer stop; otherwise the train is stopped directly.
        var job = jobs.ContainsKey(row.JobId) ? row.JobId :
            jobs.Values.FirstOrDefault(job => job.State.TrainId == train)?.State.JobId;
        if (job is { } assignedJob && assignedJob != Guid.Empty)
            trains.RequestEngineerGracefulStop(assignedJob, train);
        else trains.Stop(train);
    }

    /// <summary>
    /// The engineer's claim of a job: the operator's tenure on the job's train for the next
    /// assignment generation, prepared without changing the ledger.
    /// </summary>
    private string? PrepareClaim(Job job, out ClaimCandidate? candidate)
    {
        candidate = null;
        // Refused at long.MaxValue - 1, so the next generation, current + 1, stays below
        // long.MaxValue; at MaxValue - 2 the claim proceeds with MaxValue - 1.
        if (job.State.AssignmentGeneration >= long.MaxValue - 1) return "simulation_operations_capacity";
        var refusal = PrepareRoleClaim(operatorId, NativeCrewDutyPrincipalKind.Human, "Engineer", job.State.JobId,
            job.State.TrainId, job.State.AssignmentGeneration + 1, dutyEra, out var role);
        if (refusal is not null) return refusal;
        candidate = new ClaimCandidate(role.Tenure.TenureId, role.Tenure.AssignedUtc, role.Tenure.OperatingUtc, role.Tenure);
        return null;
    }

    /// <summary>
    /// Prepares a role tenure without changing the ledger: both clocks must be readable and the
    /// crew duty rules must authorize the assignment for the principal's current crew status. An
    /// active tenure of the same role on the same target is superseded when the claim commits.
    /// </summary>
    private string? PrepareRoleClaim(Guid principalId, NativeCrewDutyPrincipalKind kind, string role,
        Guid targetId, Guid? trainId, long generation, string era, out RoleClaimCandidate candidate)
    {
        candidate = null!;
        // An unreadable clock refuses the claim before any rule is consulted.
        if (!TryDutyUtc(out var at, out bool dutyUnavailable) || dutyUnavailable ||
            !TryOperatingUtc(out var operatingAt, out bool operatingUnavailable) || operatingUnavailable)
            return NativeCrewDutyDefaults.Hook.Reason("context_invalid");
        // Status is taken before the new tenure exists, so a principal still at Rest is evaluated
        // as resting.
        var status = CrewStatus(principalId);
        NativeCrewDutyRulesResult decision;
        try
        {
            // The rules know human and NPC principals; a dispatcher persona is staffed as an NPC.
            decision = dutyRules.EvaluateAssignment(status, operatingAt, principalId,
                kind == NativeCrewDutyPrincipalKind.Human ? kind : NativeCrewDutyPrincipalKind.Npc, role, null, targetId);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            return NativeCrewDutyDefaults.Hook.Reason("context_invalid");
        }
        // True authorizes, false denies, and null could not decide.
        if (decision.Matched != true)
            return decision.Reason ?? NativeCrewDutyDefaults.Hook.Reason(decision.Matched is null ? "capture_required" : "denied");
        // The last Active tenure for this role and target, whoever holds it, is the one the claim
        // replaces; its release time is this claim's duty reading.
        var superseded = dutyLedger.FindLast(row => row.Role == role && row.TargetId == targetId && row.Status == "Active");
        var tenure = new OrganizationCrewDutyTenureState(Guid.NewGuid(), principalId, scope.SessionId, targetId, trainId,
            generation, at, operatingAt, null, null, "Active", Slot(decision, status, operatingAt), null, null,
            dutyRules.ActiveTenureReserveBytes)
        {
            PrincipalKind = kind.ToString(),
            Role = role,
            TargetId = targetId,
            Era = era,
        };
        // SupersededUtc stays default when nothing is superseded.
        candidate = new RoleClaimCandidate(tenure, superseded?.TenureId, superseded is null ? default : at);
        return null;
    }

    /// <summary>
    /// Unlike CommitRoleClaim, this appends without releasing any other tenure, then clears the
    /// job's expired and fault flags for the new tenure.
    /// </summary>
    private void CommitClaim(Job job, ClaimCandidate candidate)
    {
        dutyLedger.Add(candidate.Tenure);
        job.TenureId = candidate.TenureId;
        job.DutyExpired = false;
        job.DutyFault = false;
    }

    /// <summary>
    /// A resting tenure keeps Rest and only records a stop time for the "stopped" transition. An
    /// active tenure without an expiry is Released, or faulted with context_invalid when the clock
    /// is unreadable. The job always drops its tenure and flags, even when the row is not found.
    /// </summary>
    private void EndTenure(Job job, string transition)
    {
        if (job.TenureId is not { } tenureId) return;
        int index = dutyLedger.FindIndex(row => row.TenureId == tenureId);
        if (index >= 0)
        {
            var row = dutyLedger[index];
            bool utc = TryDutyUtc(out var at, out bool unavailable);
            if (row.Status == "Rest")
            {
                if (transition == "stopped" && utc && !unavailable)
                    dutyLedger[index] = row with { StoppedUtc = at };
            }
            else if (row.Expiry is null)
            {
                if (!utc || unavailable)
                {
                    RecordFault(job, index, row, new(null,
                        NativeCrewDutyDefaults.Hook.Reason("context_invalid"), dutyRules.Provenance,
                        ImmutableArray<NativeOperatingRuleEvidence>.Empty, null), null, null, true, false);
                }
                else dutyLedger[index] = row with { EndedUtc = at, Status = "Released" };
            }
        }
        job.TenureId = null;
        job.DutyExpired = false;
        job.DutyFault = false;
    }

    internal bool ObserveDuty()
    {
        bool changed = false;
        // Jobs are copied to an array first, and every assigned non-terminal job is observed even
        // after an earlier one reports a change.
        foreach (var job in jobs.Values.Where(row => row.Assigned && !Terminal(row.State.Stage)).ToArray())
            if (ObserveDuty(job)) changed = true;
        return changed;
    }
}

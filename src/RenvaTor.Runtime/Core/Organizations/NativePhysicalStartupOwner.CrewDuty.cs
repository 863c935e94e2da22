/*
 * Keeps a ledger of crew duty tenures for train movement roles and the dispatcher, one row per
 * session, principal, role and target. A staged duty command is shown alongside the ledger by
 * ProjectPhysicalDuty, then applied or dropped by CommitPhysicalDutyCommand depending on whether
 * it was accepted. Observation runs the duty rules from a row's assignment time to now: an Active
 * row either stays clear, gains a fault when the result is indeterminate, or moves to Rest with an
 * expiry record. Hold checks re-observe a train's live rows, retire assignments of resting crews
 * once the train stops, and report the reason movement should be held. Most row rewrites also bump
 * operatingRevision and set operatingDirty.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private void CommitPhysicalDutyCommand(bool accepted)
    {
        // The staged duty and queued ends are taken and cleared before acceptance is checked, so a
        // rejected or empty commit still leaves nothing staged.
        var duty = pendingPhysicalDuty;
        pendingPhysicalDuty = null;
        var ends = pendingPhysicalDutyEnds.ToArray();
        pendingPhysicalDutyEnds.Clear();
        if (!accepted || duty is null)
        {
            return;
        }

        // A claim appends the candidate row, end and observe-end release the matching row, and any
        // other transition applies only the queued ends.
        if (duty.Transition == "claim")
        {
            physicalDutyLedger.Add(duty.Candidate!);
        }
        else if (duty.Transition is "end" or "observe-end")
        {
            EndPhysicalDuty(duty);
        }
        // Queued ends run after the main transition, each releasing its own matching Active row.
        foreach (var end in ends)
        {
            EndPhysicalDuty(end);
        }
    }

    /// <summary>
    /// The staged candidate goes after the ledger rows, so callers see the post-commit view without
    /// the ledger changing; with nothing staged it is a plain copy.
    /// </summary>
    private ImmutableArray<OrganizationCrewDutyTenureState> ProjectPhysicalDuty()
    {
        var candidate = pendingPhysicalDuty?.Candidate;
        return candidate is null
            ? [.. physicalDutyLedger]
            : [.. physicalDutyLedger, candidate];
    }

    /// <summary>
    /// Returns null to allow movement; otherwise returns a reason. Outside an active session with
    /// an id, nothing is held.
    /// </summary>
    private string PhysicalDutyHoldReason(Guid trainId)
    {
        if (operatingStatus != "active" || operatingSessionId is null)
        {
            return null;
        }

        // The snapshot is taken before observation because ObservePhysicalDuty replaces ledger
        // rows, and the lookup below needs each row's status as it was before this call.
        var observed = physicalDutyLedger
            .Where(row => row.SessionId == operatingSessionId
                          && row.TrainId == trainId
                          && PhysicalMovementRole(row.Role)
                          && PhysicalDutyAssignmentLive(row)
                          && row.Status is "Active"
                                or "Rest")
            .ToArray();
        // Only Active rows are re-evaluated. Rest rows already carry their expiry, and the command
        // rebuilds the principal kind from the row's string.
        foreach (var row in observed)
        {
            if (row.Status == "Active")
            {
                var observation = new PhysicalDutyCommand(
                    "observe", row.PrincipalId,
                    row.PrincipalKind == "Npc" ? NativeCrewDutyPrincipalKind.Npc : NativeCrewDutyPrincipalKind.Human,
                    row.Role, row.TargetId, row.TrainId, row.AssignmentGeneration, row.Era, null);
                ObservePhysicalDuty(observation);
            }
        }

        // Stopping a resting train stamps StoppedUtc and retires those assignments before the
        // reason lookup below.
        if (controls.TryGetValue(trainId, out var control) && PhysicalTrainStopped(control))
        {
            MarkPhysicalDutyStopped(trainId);
        }
        // The first lookup finds the last live row that is resting or faulted. The fallback does
        // not require a live assignment, so it still finds a row that went from Active to Rest
        // during this call even after its assignment was retired.
        var current = physicalDutyLedger.LastOrDefault(row =>
                           row.SessionId == operatingSessionId
                           && row.TrainId == trainId
                           && PhysicalMovementRole(row.Role)
                           && PhysicalDutyAssignmentLive(row)
                           && (row.Status == "Rest" || row.Fault is not null))
                       ?? physicalDutyLedger.LastOrDefault(row =>
                           row.Status == "Rest"
                           && observed.Any(prior => prior.TenureId == row.TenureId
                                                   && prior.Status == "Active"));
        // Expiry reason wins, then fault reason, then a generic reason for Rest. For example, an
        // Active row with a fault reason of "x" gives "x", and a Rest row with no expiry gives
        // crew_duty_expired.
        return current?.Expiry?.Reason ?? current?.Fault?.Reason ?? (current?.Status == "Rest" ? "crew_duty_expired" : null);
    }

    private static bool PhysicalMovementRole(string role)
        => role is "Engineer" or "Conductor"
            or "Hostler" or "Switchman"
            or "Brakeman";

    /// <summary>
    /// A row counts only while its assignment still has the same actor and generation. A job
    /// reassigned to someone else, or bumped to a new generation, makes older rows stop counting.
    /// </summary>
    private bool PhysicalDutyAssignmentLive(OrganizationCrewDutyTenureState row)
    {
        if (row.Role == "Engineer")
        {
            var engineerJob = physicalJobs.GetValueOrDefault(row.TargetId);
            return engineerJob?.Actor == row.PrincipalId
                   && engineerJob.State.AssignmentGeneration == row.AssignmentGeneration;
        }
        if (row.Role == "Hostler")
        {
            var job = physicalHostlers.GetValueOrDefault(row.TargetId);
            return job?.Actor == row.PrincipalId
                   && job.State.AssignmentGeneration == row.AssignmentGeneration;
        }

        // This capture serves the Conductor check. Roles other than Engineer, Hostler and
        // Conductor fall through to the ground work checks, which take a fresh capture.
        var observation = physicalConductors?.Capture()
            .FirstOrDefault(item => item.ConductorJobId == row.TargetId);
        if (row.Role == "Conductor")
        {
            return observation?.AssignedOperatorId == row.PrincipalId
                   && observation.AssignmentGeneration == row.AssignmentGeneration;
        }
        // NPC ground roles with a registered coordinator are checked against the coordinator's
        // persona, generation and current state. If the capture has no coordinator for that ground
        // job, the ground work check below decides.
        if (row.PrincipalKind == "Npc"
            && groundCoordinators.TryGetValue(row.TargetId, out var current))
        {
            var coordinator = physicalConductors?.CaptureState()
                .FirstOrDefault(item => item.GroundWork?.GroundJobId == row.TargetId);
            if (coordinator is not null)
            {
                return current.PersonaId == row.PrincipalId
                    && current.Generation == row.AssignmentGeneration
                    && GroundCoordinatorCurrent(coordinator, current);
            }
        }
        var groundWork = physicalConductors?.Capture()
            .Select(item => item.GroundWork)
            .FirstOrDefault(item => item?.GroundJobId == row.TargetId);
        return groundWork?.AssignedOperatorId == row.PrincipalId
               && groundWork.AssignmentGeneration == row.AssignmentGeneration;
    }

    /// <summary>
    /// Rest takes priority over Active: a principal with any Rest row anywhere in the ledger
    /// reports Rest, even if it has another Active row.
    /// </summary>
    private string PhysicalCrewStatus(Guid principalId)
        => physicalDutyLedger.Any(row => row.PrincipalId == principalId && row.Status == "Rest")
            ? "Rest"
            : physicalDutyLedger.Any(row => row.PrincipalId == principalId
                                           && row.Status == "Active")
                ? "OnDuty"
                : "Available";

    private void MarkPhysicalDutyStopped(Guid trainId)
    {
        // Every row stamped in one call shares this instant.
        var now = PhysicalDutyUtc();
        var marked = false;
        var settled = new List<OrganizationCrewDutyTenureState>();
        for (var index = 0; index < physicalDutyLedger.Count; index++)
        {
            var row = physicalDutyLedger[index];
            if (row.SessionId != operatingSessionId
                || row.TrainId != trainId
                || row.Status != "Rest"
                || row.StoppedUtc is not null
                || !PhysicalDutyAssignmentLive(row))
            {
                continue;
            }
            // Retirement waits until after the loop. Retiring during the loop could change a
            // shared job's actor, and later rows in the same scan would then fail the liveness
            // check.
            physicalDutyLedger[index] = row with { StoppedUtc = now };
            marked = true;
            // The pre-stamp row is kept because retirement reads only role, target, principal and
            // generation.
            settled.Add(row);
        }
        if (!marked)
        {
            return;
        }
        foreach (var row in settled)
        {
            RetireSettledPhysicalDutyAssignment(row);
        }
        // The revision is bumped once per call, however many rows were stamped.
        operatingRevision++;
        operatingDirty = true;
    }

    private void RetireSettledPhysicalDutyAssignment(OrganizationCrewDutyTenureState row)
    {
        // Before acting, each branch checks the job's actor and generation again, so a job already
        // handed to another assignment is left alone. Roles other than Engineer and Hostler, and
        // jobs that fail the check, go to the conductor release.
        if (row.Role == "Engineer"
            && physicalJobs.GetValueOrDefault(row.TargetId) is { } job
            && job.Actor == row.PrincipalId
            && job.State.AssignmentGeneration == row.AssignmentGeneration)
        {
            DetachPhysicalJob(job);
            RevokeCabOnJobChangeLocked();
            return;
        }

        if (row.Role == "Hostler"
            && physicalHostlers.GetValueOrDefault(row.TargetId) is { } hostlerJob
            && hostlerJob.Actor == row.PrincipalId
            && hostlerJob.State.AssignmentGeneration == row.AssignmentGeneration)
        {
            hostlerJob.Actor = null;
            RevokeHostlerOutput(hostlerJob.State.TrainId, false);
            ApplyHostlerOverlay(hostlerJob);
            ApplyLiveHostlerProtection();
            RevokeCabOnJobChangeLocked();
            return;
        }

        physicalConductors?.ReleaseDutyAssignment(
            row.Role, row.TargetId, row.PrincipalId, row.AssignmentGeneration);
    }

    private string ObservePhysicalDuty(PhysicalDutyCommand duty)
    {
        // The match ignores assignment generation and takes the most recent Active or Rest row for
        // this principal, role and target in the session.
        var index = physicalDutyLedger.FindLastIndex(row =>
            row.SessionId == operatingSessionId
            && row.PrincipalId == duty.PrincipalId
            && row.Role == duty.Role
            && row.TargetId == duty.TargetId
            && row.Status is "Active" or "Rest");
        if (index < 0)
        {
            return "crew_assignment_required";
        }
        var existing = physicalDutyLedger[index];
        if (existing.Status == "Rest")
        {
            // A resting row returns its stored reason without running the rules again.
            return existing.Expiry?.Reason ?? "crew_duty_expired";
        }
        var now = PhysicalDutyUtc();
        var observationClock = PhysicalOperatingTime(now);
        NativeCrewDutyRulesResult evaluation;
        try
        {
            // The rules judge the span from the row's AssignedUtc to now, using the current era
            // and operating time.
            evaluation = physicalDutyRules.Evaluate(new NativeCrewDutyFacts(
                existing.TenureId, duty.PrincipalId, duty.Kind, duty.Role,
                existing.AssignedUtc, now, PhysicalDutyEra), observationClock, null, duty.TargetId, null);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            // Argument, data and IO errors become a result with no match decision and a
            // context_invalid reason. That sends them down the fault path below; other exceptions
            // propagate.
            evaluation = new NativeCrewDutyRulesResult(
                null, NativeCrewDutyDefaults.Hook.Reason("context_invalid"),
                physicalDutyRules.Provenance, [], null);
        }
        // Still within duty: a leftover fault is cleared, and the revision changes only if there
        // was one.
        if (evaluation.Matched == false)
        {
            if (existing.Fault is not null)
            {
                physicalDutyLedger[index] = existing with { Fault = null };
                operatingRevision++;
                operatingDirty = true;
            }
            return null;
        }
        // An undecided result keeps the row Active but records a fault. The hold check reads that
        // fault to block movement, and the same side effects as expiry follow.
        if (evaluation.Matched is null)
        {
            physicalDutyLedger[index] = existing with
            {
                Fault = new OrganizationCrewDutyFaultState(
                    now, observationClock, false, false, evaluation.Provenance.Kind,
                    evaluation.Provenance.CatalogRevision,
                    evaluation.Provenance.SelectedCatalogDigest,
                    evaluation.Provenance.DefaultTemplateVersion,
                    evaluation.Provenance.DefaultTemplateSha256,
                    evaluation.Provenance.ImportedDigest,
                    evaluation.Reason, CopyPhysicalDutyEvidence(evaluation.Evidence))
            };
            operatingRevision++;
            operatingDirty = true;
            if (duty.Role == "Dispatcher") RevokePhysicalDispatcher();
            if (duty.Kind == NativeCrewDutyPrincipalKind.Npc && duty.Role is "Switchman" or "Brakeman")
            {
                groundCoordinatorLeases.Remove(duty.TargetId);
            }
            return evaluation.Reason ?? NativeCrewDutyDefaults.Hook.Reason("capture_required");
        }
        // A matched rule ends the tenure: the row moves to Rest and keeps an expiry record with
        // the rule provenance, reason and copied evidence.
        physicalDutyLedger[index] = existing with
        {
            Status = "Rest",
            EndedUtc = now,
            Expiry = new OrganizationCrewDutyExpiryState(
                now, observationClock, evaluation.Provenance.Kind,
                evaluation.Provenance.CatalogRevision,
                evaluation.Provenance.SelectedCatalogDigest,
                evaluation.Provenance.DefaultTemplateVersion,
                evaluation.Provenance.DefaultTemplateSha256,
                evaluation.Provenance.ImportedDigest,
                true, evaluation.Reason, CopyPhysicalDutyEvidence(evaluation.Evidence))
        };
        operatingRevision++;
        operatingDirty = true;
        if (duty.Role == "Dispatcher") RevokePhysicalDispatcher();
        if (duty.Kind == NativeCrewDutyPrincipalKind.Npc && duty.Role is "Switchman" or "Brakeman")
        {
            groundCoordinatorLeases.Remove(duty.TargetId);
        }
        return evaluation.Reason ?? "crew_duty_expired";
    }

    private string ObservePhysicalDispatcherDuty()
    {
        var assignment = physicalDispatcherAssignment;
        // Dispatcher duty has no train, so the train id is null. With no dispatcher assignment
        // there is nothing to observe.
        return assignment is null ? null : ObservePhysicalDuty(new PhysicalDutyCommand(
            "observe", assignment.PersonaId, NativeCrewDutyPrincipalKind.Npc,
            "Dispatcher", assignment.AssignmentId, null,
            assignment.Generation, assignment.Era, null));
    }

    /// <summary>
    /// Captures rules, clock and era now so the returned check judges later instants against this
    /// snapshot; Rest or a missing row gives a fixed reason. As in observation, Matched false
    /// admits and only that returns null.
    /// </summary>
    private Func<DateTimeOffset, string> CapturePhysicalDispatcherDutyAdmission()
    {
        var assignment = physicalDispatcherAssignment;
        if (assignment is null)
        {
            return _ => "crew_assignment_required";
        }
        // Unlike observation, this match requires NPC kind and the current generation, and it
        // takes the last such row in any status.
        var row = physicalDutyLedger.LastOrDefault(candidate =>
            candidate.SessionId == operatingSessionId
            && candidate.PrincipalId == assignment.PersonaId
            && candidate.PrincipalKind == "Npc"
            && candidate.Role == "Dispatcher"
            && candidate.TargetId == assignment.AssignmentId
            && candidate.AssignmentGeneration == assignment.Generation);
        if (row is null)
        {
            return _ => "crew_assignment_required";
        }
        if (row.Status == "Rest")
        {
            var reason = row.Expiry?.Reason ?? "crew_duty_expired";
            return _ => reason;
        }
        var rules = physicalDutyRules;
        var clock = physicalDutyClock;
        var era = PhysicalDutyEra;
        return instant =>
        {
            var observationClock = PhysicalOperatingTime(instant);
            try
            {
                var evaluation = rules.Evaluate(new NativeCrewDutyFacts(
                    row.TenureId, assignment.PersonaId,
                    NativeCrewDutyPrincipalKind.Npc, "Dispatcher",
                    row.AssignedUtc, instant, era), observationClock);
                // A positive match with no reason gives rule_matched, and an undecided result
                // gives capture_required. The check never writes to the ledger.
                return evaluation.Matched == false ? null : evaluation.Reason
                    ?? (evaluation.Matched == true
                        ? NativeCrewDutyDefaults.Hook.Reason("rule_matched")
                        : NativeCrewDutyDefaults.Hook.Reason("capture_required"));
            }
            catch (Exception exception)
                when (exception is ArgumentException or InvalidDataException or IOException)
            {
                // The same exception types that observation turns into a fault become a plain
                // refusal reason here.
                return NativeCrewDutyDefaults
                       .Hook.Reason("context_invalid");
            }
        };
    }

    /// <summary>
    /// Marks the matching Active row Released. A missing row is ignored, and a Rest row is kept as
    /// it is so its expiry record is preserved. This method does not touch the revision.
    /// </summary>
    private void EndPhysicalDuty(PhysicalDutyCommand duty)
    {
        var index = physicalDutyLedger.FindLastIndex(row =>
            row.SessionId == operatingSessionId
            && row.PrincipalId == duty.PrincipalId
            && row.Role == duty.Role
            && row.TargetId == duty.TargetId
            && row.Status is "Active" or "Rest");
        if (index < 0)
        {
            return;
        }
        var existing = physicalDutyLedger[index];
        if (existing.Status == "Rest")
        {
            return;
        }
        physicalDutyLedger[index] = existing with
        {
            Status = "Released",
            EndedUtc = PhysicalDutyUtc()
        };
    }
}

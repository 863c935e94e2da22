/*
 * Applies operator commands to a live simulation session: dispatch and control commands, train
 * composition changes and industry changes, followed by asynchronous teardown. Each public entry
 * point first tries to take the `lifecycle` semaphore without waiting. Under the `gate` lock it
 * then checks disposal, session id, scope and status, and applies the change through the
 * automation, dispatch or engine owner, bumping `revision` on success. After the lock is released,
 * the session is persisted through `SaveCoreAsync`. Teardown closes the session, stops
 * maintenance, the scheduler and the running loop, and then retires the owners and marks the
 * session disposed under the same lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    public async Task<string?> DispatchAsync(
        SimulationDispatchCommand command,
        CancellationToken cancellationToken = default)
    {
        // The span is disposed in the outer finally, so it is closed on every path, including a
        // refused acquisition.
        var span = RuntimeBoundaryTrace.Measure(
            diagnostic,
            diagnosticOwner,
            RuntimeBoundaryKind.SessionLifecycle,
            8,
            -1);
        try
        {
            // A zero timeout makes a concurrent command fail at once with "simulation_busy"
            // instead of queueing. The caller's token is not consulted.
            if (!await lifecycle.WaitAsync(0, CancellationToken.None)
                .ConfigureAwait(false))
            {
                span.Refused();
                return "simulation_busy";
            }
            // Reached only when the semaphore was taken, so the inner finally's release always
            // pairs with a successful wait.
            span.Acquired();

            try
        {
            string? result;
            var changed = false;
            lock (gate)
            {
                // A disposed session, or a command aimed at another session id, is rejected before
                // any owner is touched.
                if (disposed || command.SessionId != sessionId)
                {
                    return "simulation_session_changed";
                }
                // A stale scope is handed to `Hold` but does not end the command by itself; the
                // status test that follows decides whether it proceeds.
                if (!scopeCurrent())
                {
                    Hold("simulation_scope_changed");
                }
                if (status is not ("running" or "paused"))
                {
                    return reason ?? "simulation_session_ended";
                }
                if (command.Action == "control")
                {
                    // Control needs a parseable route Guid and must carry no train or manual
                    // report; `Position` is passed through as given, including null.
                    if (!Guid.TryParse(command.ResourceId, out var routeId) ||
                        command.TrainId is not null || command.ManualReport is not null)
                    {
                        return "simulation_dispatch_command_invalid";
                    }
                    result = automation is null
                        ? "automation_owner_unavailable"
                        : automation.CommandControl(routeId, command.Position);
                    // A null result means the automation owner accepted the command. The checked
                    // increment throws on overflow instead of wrapping.
                    changed = result is null;
                    if (changed) revision = checked(revision + 1);
                }
                else if (command.Action == "flagman-reset")
                {
                    // Flagman reset is stricter than control: it also rejects `Guid.Empty` and any
                    // position.
                    if (!Guid.TryParse(command.ResourceId, out var rule) || rule == Guid.Empty ||
                        command.TrainId is not null || command.Position is not null ||
                        command.ManualReport is not null)
                    {
                        return "simulation_dispatch_command_invalid";
                    }
                    result = automation is null
                        ? "automation_owner_unavailable"
                        : automation.ResetFlagman(rule);
                    changed = result is null;
                    if (changed) revision = checked(revision + 1);
                }
                else
                {
                    ManualSwitchActor? actor = null;
                    string? actorError = null;
                    // Only a manual report from a role other than "Dispatcher" needs an operations
                    // profile. A Dispatcher report leaves both actor and error null.
                    if (command.ManualReport is { } report && report.Role != "Dispatcher")
                    {
                        // The authority error is not returned here; it is passed into
                        // `dispatch.Command`, which decides how to report it.
                        actorError = operations is null
                            ? "simulation_operations_profile_required"
                            : operations.ManualReportAuthority(report, out actor);
                    }
                    var before = dispatch!.Capture().Revision;
                    result = dispatch.Command(command, actor, actorError);
                    // The change is detected from the dispatch owner's own revision. For example,
                    // 4 before and 5 after counts as changed even when an error string comes back.
                    changed = dispatch.Capture().Revision != before;
                    // A successful command that left the dispatch revision unchanged still bumps
                    // the session revision, but it is not saved, because `changed` stays false.
                    if (result is null || changed) revision = checked(revision + 1);
                }
            }
            if (!changed)
            {
                return result;
            }
            // Saving happens outside the lock. A save error takes precedence, and a null save
            // result returns the command's own result.
            return await SaveCoreAsync(false, false).ConfigureAwait(false) ?? result;
        }
        finally
        {
            lifecycle.Release();
        }
        }
        finally
        {
            span.Dispose();
        }
    }

    public async Task<(string? Error, TrainCompositionSnapshot? Snapshot)>
        CompositionAsync(SimulationCompositionCommand command, CancellationToken cancellationToken = default)
    {
        if (!await lifecycle.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
        {
            return ("simulation_busy", null);
        }
        try
        {
            // Malformed requests are rejected before the lock is taken.
            if (!TrainCompositionProtocol.Valid(command.Action, command.Request))
            {
                return ("simulation_request_invalid", null);
            }
            var requested = command.Request.SecondaryTrainId;
            var answer = command.Action is "confirm-step" or "decline-step";
            TrainCompositionOutcome? answered = null;
            TrainCoupleVerdict? coupleVerdict = null;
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
                if (answer)
                {
                    var answerError = engine.AnswerStep(
                        sessionId,
                        operatorId,
                        command.TrainId,
                        command.Request.ConfirmationId!.Value,
                        command.Action == "confirm-step",
                        Now(),
                        out answered);
                    if (answerError is not null)
                    {
                        return (answerError, null);
                    }
                }
                else
                {
                    // The primary train's refusal is checked first, then the requested secondary
                    // train's; the first non-null refusal wins.
                    var refusal = FormationRefusal(command.TrainId) ??
                        (requested is { } target ? FormationRefusal(target) : null);
                    // A read returns a snapshot that carries the refusal. It leaves the revision
                    // alone and skips the save.
                    if (command.Action == "read")
                    {
                        var inspected = engine.CaptureComposition(
                            sessionId,
                            command.TrainId,
                            requested,
                            refusal);
                        return inspected is null
                            ? ("simulation_train_unknown", null)
                            : (null, inspected);
                    }
                    // A refusal short-circuits `ChangeComposition`, so the engine is not called
                    // and `answered` and `coupleVerdict` stay null.
                    var error = refusal ?? engine.ChangeComposition(
                        sessionId,
                        operatorId,
                        command.Action,
                        command.TrainId,
                        command.Request,
                        Now(),
                        out answered,
                        out coupleVerdict);
                    if (error is not null)
                    {
                        var failed = engine.CaptureComposition(
                            sessionId,
                            command.TrainId,
                            null,
                            refusal);
                        // On failure, the caller still gets the primary train's current snapshot,
                        // with any couple verdict attached.
                        return (error, failed is null ? null : failed with { Verdict = coupleVerdict });
                    }
                }
                revision = revision + 1;
            }
            var persistence = await SaveCoreAsync(false, false).ConfigureAwait(false);
            if (answer)
            {
                // A confirm or decline answer returns only the persistence result, with no
                // snapshot.
                return (persistence, null);
            }
            lock (gate)
            {
                // The lock is taken again to capture after saving. The train id comes from the
                // answered outcome when there is one, so the snapshot follows the train that the
                // step concerned.
                return (persistence, engine.CaptureComposition(
                    sessionId,
                    answered?.TrainId ?? command.TrainId,
                    null,
                    null) is { } captured
                    ? captured with { Outcome = answered, Verdict = coupleVerdict }
                    : null);
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private async Task DisposeCoreAsync()
    {
        string? closeError = null;
        try
        {
            // The close error is held back until every later teardown step has run, and it is then
            // raised as an `IOException`.
            closeError = await CloseAsync().ConfigureAwait(false);
        }
        finally
        {
            // Cancellation comes before the maintenance task is awaited, so that await can finish.
            stopMaintenance.Cancel();
            try
            {
                if (maintenance is not null)
                {
                    await maintenance.ConfigureAwait(false);
                }
            }
            finally
            {
                try
                {
                    await scheduler.DisposeAsync().ConfigureAwait(false);
                }
                // The scheduler's recorded fault, which its stop raises again, is the session's
                // reported reason already, so it is swallowed here as the running loop's is.
                catch (InvalidOperationException) when (scheduler.Snapshot.Fault is not null)
                {
                }
                finally
                {
                    if (running is not null)
                    {
                        try
                        {
                            // Any fault from the running loop is discarded so that owner
                            // retirement and token disposal still happen.
                            await running.ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    // Retiring the owners and setting `disposed` under the gate makes any later
                    // command that takes the lock return "simulation_session_changed".
                    lock (gate)
                    {
                        automation?.Retire();
                        dispatch?.Retire();
                        disposed = true;
                    }
                    // The token source is disposed last, after the maintenance task it cancelled
                    // has finished.
                    stopMaintenance.Dispose();
                }
            }
        }
        if (closeError is not null)
        {
            throw new IOException(closeError);
        }
    }

    public async Task<(string? Error, SimulationIndustrySnapshot? Snapshot)> IndustryAsync(
        SimulationIndustryCommand command, CancellationToken cancellationToken)
    {
        if (!await lifecycle.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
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
                if (command.Action == "read")
                {
                    // Reads report against `savedIndustryRevision` and do not change the session
                    // revision.
                    return (null, engine.CaptureIndustry(sessionId, savedIndustryRevision));
                }
                // The decision time falls back in order: the live clock (captured as running only
                // when status is "running"), then the historical fast clock time, then the
                // session's creation time.
                var decidedAt = clock?.Capture(status == "running").Time ??
                    historicalState?.FastClockTime ?? createdAt;
                var error = engine.ChangeIndustry(command, operatorId, decidedAt);
                if (error is not null)
                {
                    // A rejected change still returns the current industry snapshot alongside the
                    // error.
                    return (error, engine.CaptureIndustry(sessionId, savedIndustryRevision));
                }
                revision = revision + 1;
            }
            var persistence = await SaveCoreAsync(false, false).ConfigureAwait(false);
            // The snapshot is taken after the save, under the lock, so it reflects the saved
            // industry revision.
            lock (gate)
            {
                return (persistence, engine.CaptureIndustry(sessionId, savedIndustryRevision));
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }
}

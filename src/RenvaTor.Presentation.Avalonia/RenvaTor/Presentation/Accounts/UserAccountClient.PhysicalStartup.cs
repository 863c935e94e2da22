/*
 * Sends physical startup actions to their own server paths through one shared admission routine,
 * and takes physical schedule requests from admission through a background worker to publication.
 * AdmitPhysicalSchedule works under the gate lock. It checks that the session is live, that the
 * request is valid, and that the last observed schedule, control or startup still covers the
 * requested startup scope. Mutations must also run locally, keep the same native selection and
 * match the schedule revision. A mutation takes the session's single Pending slot and marks the
 * account busy, while observations are shared per owner and request. RunPhysicalScheduleAsync
 * sends through the session transport, cleans up its deadline, and publishes through
 * PublishPhysicalScheduleLocked, which checks the reply and stores the newest snapshots for the
 * owning session.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;
/// <summary>Owns server-authored startup observations, mutations, and release without host interpretation.</summary>
internal sealed partial class UserAccountClient
{
    /// <summary>Current owner-scoped startup snapshot for host display, or null after ownership changes.</summary>
    public PhysicalStartupSnapshot? CurrentPhysicalStartup { get { lock (gate) return session is { Closing: false } s && ReferenceEquals(physicalStartupObservationOwner, s) ? physicalStartupObserved : null; } }
    /// <summary>Admits contributor-clock facts exactly as confirmed by the server.</summary>
    public Task<PhysicalStartupResult> SendPhysicalClockAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/clock", request, cancellationToken);
    /// <summary>Requests one server-owned coherent startup observation.</summary>
    public Task<PhysicalStartupResult> ReadPhysicalStartupAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/read", request, cancellationToken);
    /// <summary>Restamps an explicitly host-approved stale episode under server ownership.</summary>
    public Task<PhysicalStartupResult> RefreshPhysicalEpisodeAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/refresh-episode", request, cancellationToken);
    /// <summary>Runs one event-owned preflight action or promotion under durable contributor ownership.</summary>
    public Task<PhysicalStartupResult> PreparePhysicalStartupAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/prepare", request, cancellationToken);
    /// <summary>Accepts a fully read visible fixed-actuator state only through the server authority gate.</summary>
    public Task<PhysicalStartupResult> AcceptPhysicalStartupStateAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/accept-state", request, cancellationToken);
    /// <summary>Starts a bounded full-duration reset for all admitted fixed actuators.</summary>
    public Task<PhysicalStartupResult> ResetPhysicalDevicesAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/reset-devices", request, cancellationToken);
    /// <summary>Stops the active server-supervised reset and applies off corrections.</summary>
    public Task<PhysicalStartupResult> StopPhysicalDeviceResetAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/stop-reset", request, cancellationToken);
    /// <summary>Releases the physical startup through the server.</summary>
    public Task<PhysicalStartupResult> ReleasePhysicalStartupAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/release", request, cancellationToken);
    /// <summary>Adopts the exact locomotive ask still selecting an observed pending-adoption startup.</summary>
    public Task<PhysicalStartupResult> AdoptPhysicalLocomotiveAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/adopt-locomotive", request, cancellationToken);
    /// <summary>Places the exact train ask still selecting its observed pending-placement startup.</summary>
    public Task<PhysicalStartupResult> PlacePhysicalTrainAsync(PhysicalStartupRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalStartup("/api/v1/organization-files/physical-startup/place-train", request, cancellationToken);
    /// <summary>Waits until active startup/schedule mutations and follow-up observations have drained.</summary>
    public Task DrainPhysicalStartupAsync() { lock (gate) return physicalStartupWorker; }
    /// <summary>
    /// Admission failures come back as a completed failure result with a reason code, not as an
    /// exception. The returned task stops waiting when token is cancelled, but the worker and its
    /// server call keep running under their own deadline.
    /// </summary>
    private Task<PhysicalScheduleResult> AdmitPhysicalSchedule(string path, PhysicalScheduleRequest request, CancellationToken token, bool observe = false)
    {
        token.ThrowIfCancellationRequested();
        // The optional connection check runs outside the lock, both before admission and again
        // after each send.
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing) return Task.FromResult(ScheduleFailure("account_disconnected"));
            if (!PhysicalScheduleProtocol.ValidRequest(request, path)) return Task.FromResult(ScheduleFailure("physical_schedule_request_invalid"));
            // Observations may run beside a pending mutation, but a second mutation is refused
            // because Pending holds only one task.
            if (!observe && owner.Pending is not null) return Task.FromResult(ScheduleFailure("account_busy"));
            var startup = request.Startup;
            // A cached snapshot counts only if it was recorded for this same session object, so
            // snapshots from an earlier session are treated as absent.
            var previousSchedule = ReferenceEquals(physicalScheduleObservationOwner, owner) ? physicalScheduleObserved : null;
            var previousStartup = ReferenceEquals(physicalStartupObservationOwner, owner) ? physicalStartupObserved : null;
            var control = ReferenceEquals(physicalControlObservationOwner, owner) ? physicalControlObserved : null;
            // The scope is accepted through the schedule's control, then through the standalone
            // control, and then through a runtime-owning startup with the expected session id and
            // the same mount, layout, revisions and runtime. If none of these match, the request
            // fails with physical_startup_changed.
            if (previousSchedule is null || !ControlScope(previousSchedule.Control, startup))
            {
                if ((control is null || !ControlScope(control, startup))
                    && (previousStartup is not { OwnsRuntime: true } || previousStartup.SessionId != startup.ExpectedSessionId
                        || !SamePhysicalStartupScope(new PhysicalStartupRequest(previousStartup.MountId, previousStartup.LayoutId, previousStartup.CatalogRevision, previousStartup.DefinitionRevision, previousStartup.RuntimeId, null), startup)))
                    return Task.FromResult(ScheduleFailure("physical_startup_changed"));
            }
            var selection = default(NativeSimulationContext?);
            var actor = current.Snapshot.UserId;
            if (PhysicalScheduleProtocol.IsMutation(path))
            {
                // Mutations need a signed-in user on a locally operating account; observations
                // skip this check but still carry the actor for reply validation.
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) || actor is null) return Task.FromResult(ScheduleFailure("auth_required"));
                var currentSelection = CurrentNativeSelectionLocked();
                // For example, if the current selection is at definition revision 4 while the
                // request expects 5, the request fails before anything is sent.
                if (currentSelection is null || currentSelection.MountId != startup.MountId || currentSelection.LayoutId != startup.LayoutId
                    || currentSelection.DefinitionRevision != startup.ExpectedDefinitionRevision || currentFiles.CatalogRevision != startup.ExpectedCatalogRevision)
                    return Task.FromResult(ScheduleFailure("organization_layout_selection_changed"));
                // This is optimistic concurrency: if the observed schedule is at revision 7 and
                // the request expects 6, it fails with physical_schedule_changed.
                if (previousSchedule is null || !ControlScope(previousSchedule.Control, startup) || previousSchedule.Revision != request.ExpectedRevision)
                    return Task.FromResult(ScheduleFailure("physical_schedule_changed"));
                if (path is "/api/v1/organization-files/physical-schedules/start" or "/api/v1/organization-files/physical-schedules/run-to")
                {
                    // Start and run-to require an active control whose output is not held. The
                    // standalone control observation takes precedence over the one embedded in the
                    // schedule.
                    var held = control ?? previousSchedule.Control;
                    if (held is null || !held.Active || held.OutputHeld) return Task.FromResult(ScheduleFailure("physical_schedule_control_held"));
                }
                // The selection is captured only for mutations, so that publication can detect if
                // it changed while the request was in flight.
                selection = currentSelection;
            }
            // An identical observation already running for this owner is shared instead of sent
            // again.
            if (observe && physicalScheduleObservation is (var observedOwner, var observedRequest, var observedTask) && ReferenceEquals(observedOwner, owner)
                && observedRequest == request) return observedTask.WaitAsync(token);
            // RunContinuationsAsynchronously keeps caller continuations from running inline while
            // the worker completes the source inside the gate lock.
            var completion = new TaskCompletionSource<PhysicalScheduleResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (observe)
            {
                physicalScheduleObservation = (owner, request, completion.Task);
                var worker = Task.Run(() => RunPhysicalScheduleAsync(owner, path, request, previousSchedule, null, actor, owner.AccountOperation, completion, observe: true));
                // Unfinished observation workers build up in a WhenAll chain. The chain is
                // replaced by the new worker once the earlier work has completed.
                physicalScheduleObserveWorker = physicalScheduleObserveWorker.IsCompleted ? worker : Task.WhenAll(physicalScheduleObserveWorker, worker);
                return completion.Task.WaitAsync(token);
            }
            // The account is marked busy and a notification is queued before the worker starts, so
            // the host sees the pending state at once.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var operation = owner.AccountOperation;
            // The worker is stored both as the session's Pending, which blocks further mutations,
            // and as the schedule worker.
            physicalScheduleWorker = owner.Pending = Task.Run(() => RunPhysicalScheduleAsync(owner, path, request, previousSchedule, selection, actor, operation, completion, observe));
            return completion.Task.WaitAsync(token);
        }
    }
    private async Task RunPhysicalScheduleAsync(Session owner, string path, PhysicalScheduleRequest intent, PhysicalScheduleSnapshot? previous, NativeSimulationContext? selection, Guid? actor, long operation, TaskCompletionSource<PhysicalScheduleResult> completion, bool observe = false)
    {
        Task<PhysicalScheduleResult>? request = null;
        // The deadline joins the session stop token with the timeout, and its token goes to the
        // transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalScheduleResult result;
        try
        {
            // The send runs on the thread pool, so even a synchronous throw from the transport
            // surfaces through the awaited task.
            request = Task.Run(() => owner.Transport.SendPhysicalScheduleAsync(path, intent, deadline.Token));
            // The wait is bounded by the timeout and by session stop even if the transport ignores
            // its token.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Session stop maps to account_disconnected. A timeout or cancellation maps to
            // account_outcome_uncertain, because the send may already have reached the server. Any
            // other error maps to physical_schedule_unavailable.
            var failure = owner.Stop.Token.IsCancellationRequested ? "account_disconnected" : exception is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "physical_schedule_unavailable";
            result = ScheduleFailure(failure); verifyConnection?.Invoke();
            // On failure the caller is released at once and marked early, so the final publication
            // below is skipped.
            lock (gate) { completion.TrySetResult(PublishPhysicalScheduleLocked(owner, path, intent, previous, selection, actor, operation, result, observe)); early = true; }
        }
        var clean = true;
        // Cleanup runs on every path: it cancels the deadline, waits out the send with its errors
        // ignored, then awaits cancellation and disposal. A failure in either of the last two
        // marks the cleanup as unclean.
        var cancellation = deadline.RequestAsync();
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The observation slot is cleared only if it still points to this completion, since a
            // different request may have replaced it.
            if (observe) { if (physicalScheduleObservation?.Item3 == completion.Task) physicalScheduleObservation = null; }
            else owner.Pending = null;
            // Unclean cleanup overrides even a successful reply, but it reaches the caller only
            // when nothing was published early.
            if (!clean) result = ScheduleFailure("account_cleanup_failed");
            if (!early) completion.TrySetResult(PublishPhysicalScheduleLocked(owner, path, intent, previous, selection, actor, operation, result, observe));
            // Busy is recomputed after Pending is cleared, and only while this session is still
            // current and open.
            if (!observe && ReferenceEquals(session, owner) && !owner.Closing) { current = current with { IsBusy = owner.Pending is not null }; QueueNotificationLocked(); }
        }
    }
    private PhysicalScheduleResult PublishPhysicalScheduleLocked(Session owner, string path, PhysicalScheduleRequest intent, PhysicalScheduleSnapshot? previous, NativeSimulationContext? selection, Guid? actor, long operation, PhysicalScheduleResult result, bool observe = false)
    {
        // Replies for a session that is no longer current are discarded and not stored.
        if (!ReferenceEquals(session, owner) || owner.Closing) return ScheduleFailure("account_disconnected");
        // The reply must match the intent, path, actor and previous snapshot. Its control
        // organization must also equal the observed startup's organization when both are present.
        if (!PhysicalScheduleValidation.Matches(result, intent, path, actor, previous) || result.Schedules is { } startupSnapshot && ReferenceEquals(physicalStartupObservationOwner, owner) && physicalStartupObserved is { } observedStartup && startupSnapshot.Control.OrganizationId != observedStartup.OrganizationId) result = ScheduleFailure("account_payload_invalid");
        if (result.Schedules is { } observed)
        {
            // If the stored snapshot is at revision 9 and a reply for the same control session
            // arrives at revision 8, the reply is reported as superseded and the stored snapshot
            // is kept.
            if (ReferenceEquals(physicalScheduleObservationOwner, owner) && physicalScheduleObserved is { } old && old.Control.SessionId == observed.Control.SessionId && old.Revision > observed.Revision) return ScheduleFailure("physical_schedule_response_superseded");
            physicalScheduleObservationOwner = owner;
            physicalScheduleObserved = observed;
            // The control snapshot is replaced unless the existing one, for the same owner and
            // control session, has a higher revision. An equal revision still replaces it.
            if (!ReferenceEquals(physicalControlObservationOwner, owner) || physicalControlObserved is not { } existing || existing.SessionId != observed.Control.SessionId || observed.Control.Revision >= existing.Revision)
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = observed.Control;
            }
        }
        // A successful mutation becomes auth_account_changed if the user, local operation, native
        // selection or account operation changed during the request. Its schedules have already
        // been stored above.
        if (result.Success && PhysicalScheduleProtocol.IsMutation(path) && (!UserAccountOperating.OperatesLocally(current.Snapshot) || current.Snapshot.UserId != actor || CurrentNativeSelectionLocked() != selection || owner.AccountOperation != operation)) result = new(false, result.Schedules, "auth_account_changed");
        // For mutations this refreshes busy while Pending is still set, and the worker refreshes
        // it again after clearing Pending.
        if (!observe) { current = current with { IsBusy = owner.Pending is not null }; QueueNotificationLocked(); }
        return result;
    }
    /// <summary>
    /// Failure results never carry schedules, so publication stores nothing for them.
    /// </summary>
    private static PhysicalScheduleResult ScheduleFailure(string reason) => new(false, null, reason);
}

using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Navigation;

/// <summary>
/// The desktop's holder of the single native operating-session tenure: admits it over the
/// credential-bearing simulation surface, keeps its lease renewed (so it cannot expire while
/// held), ends it on session switch or close — and drops it the moment the simulation steps
/// down from the exact engine session.
///
/// There are no saved operating-session receipts on this computer. Admission is a live
/// simulation call in its own right and leaves the simulation holding the session as its
/// single writer; the receipt-reclaim path (<see cref="ReclaimAsync"/>) therefore declines
/// outright rather than guess.
/// </summary>
public sealed class NativeSessionContextCoordinator : ISessionContextCoordinator, IAsyncDisposable
{
    private readonly ISimulationSessionClient client;
    private readonly TimeSpan renewInterval;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object reader = new();
    private ActiveSessionContext? current;
    private Guid engineSessionId = Guid.Empty;
    private CancellationTokenSource? renewCts;
    private Task renewLoop = Task.CompletedTask;
    private bool disposed;

    /// <param name="profileChoice">The profile this workstation's next operating session is
    /// admitted under; it is held while a session is admitted and released when it ends.</param>
    public NativeSessionContextCoordinator(
        ISimulationSessionClient client,
        TimeSpan? renewInterval = null,
        NativeSessionProfileChoice? profileChoice = null)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        // Defaults to renewing every 20 seconds when no interval is given.
        this.renewInterval = renewInterval ?? TimeSpan.FromSeconds(20);
        this.profileChoice = profileChoice;
    }

    private readonly NativeSessionProfileChoice? profileChoice;
    public string? RequestedProfile => profileChoice?.Profile;

    public ActiveSessionContext? Current { get { lock (reader) return current; } }

    public event EventHandler? AuthorityLost;

    /// <summary>Raised on any net change to <see cref="Current"/>: activation, release,
    /// abandonment, loss, or the lease generation having advanced. Consumers re-derive their
    /// live authority from the coordinator; no lifecycle decision is made for them.</summary>
    public event EventHandler? ContextChanged;

    private void RaiseContextChanged()
    {
        var handler = ContextChanged;
        if (handler is null) return;
        // Handler exceptions are swallowed because this runs on the renewal loop and inside gated
        // operations.
        try { handler(this, EventArgs.Empty); }
        catch { /* a consumer fault must not unwind the renewal loop */ }
    }

    /// <summary>
    /// The exact held simulation engine session id.
    /// </summary>
    public Guid EngineSessionId { get { lock (reader) return engineSessionId; } }

    public async Task<SessionContextActivation> ActivateAsync(Guid opsSessionId, Guid layoutId, CancellationToken cancellationToken = default)
    {
        if (opsSessionId == Guid.Empty)
            return SessionContextActivation.Fail("This session has no operating authority, so it cannot be operated.");
        if (layoutId == Guid.Empty)
            return SessionContextActivation.Fail("This session names no layout, so it cannot be operated.");

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (disposed)
                return SessionContextActivation.Fail("RenvaTor is closing.");

            // The scope this desktop actually holds: the session's layout must be exactly
            // the layout opened here.
            var scope = client.SimulationContext;
            if (scope is null)
                return SessionContextActivation.Fail(
                    "No layout is open on this computer, so there is nothing to operate this session on. " +
                    "Open the layout from the Layout Library, then resume the session.");
            if (scope.LayoutId != layoutId)
                return SessionContextActivation.Fail(
                    $"This session is for another layout. {scope.LayoutName} is open on this computer — " +
                    "open the session's layout from the Layout Library, then resume it.");

            // A resumed session is adopted exactly; only a genuinely absent session starts
            // fresh (under the requested profile).
            SimulationSessionResult observed;
            try { observed = await client.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { observed = Refused("transport_" + error.GetType().Name); }
            if (!observed.Success)
                return SessionContextActivation.Fail(Sentence("The simulation's session state could not be read", observed.ErrorMessage));

            var running = observed.Session;
            // An existing session is adopted only if it is live and on this exact layout; an ended
            // one or one on another layout is treated as absent and a new session is started.
            SimulationSessionSnapshot? held = running is not null
                && running.Status != "ended"
                && running.LayoutId == layoutId ? running : null;

            if (held is null)
            {
                var wanted = RequestedProfile;
                if (wanted is null)
                    return SessionContextActivation.Fail(
                        "This session does not say whether it is an Arcade or an operating session (session_kind_unknown). " +
                        "Close this session and start a new one to choose its kind.");
                SimulationSessionResult started;
                try
                {
                    started = await client.StartSimulationSessionAsync(
                        new StartSimulationSessionRequest(scope.OrganizationId, scope.MountId, scope.LayoutId, scope.DefinitionRevision) { Profile = wanted },
                        cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { started = Refused("transport_" + error.GetType().Name); }
                if (!started.Success)
                    return SessionContextActivation.Fail(Sentence("The simulation would not take this operating session", started.ErrorMessage));
                held = started.Session;
            }

            // Re-checked for both paths, since a started session comes straight from the
            // simulation's answer; a revision of zero or less cannot seed a positive lease
            // generation, which the commit path requires.
            if (held is null || held.SessionId == Guid.Empty || held.LayoutId != layoutId ||
                held.Status == "ended" || held.Revision <= 0)
                return SessionContextActivation.Fail("The simulation answered without the exact running session for this layout.");

            // Record the admitted session's own profile: a known profile is held, any other
            // releases the hold.
            var profile = profileChoice;
            if (profile is not null)
            {
                // An unrecognised profile string releases the hold rather than keeping the one
                // that was requested.
                var admitted = SimulationOperationsProtocol.KnownProfile(held.Profile);
                if (admitted is not null) profile.Hold(admitted);
                else profile.Release();
            }

            lock (reader)
            {
                // The context and engine id are set together under the reader lock so property
                // readers never see one without the other.
                current = new ActiveSessionContext(opsSessionId, layoutId, held.Revision);
                engineSessionId = held.SessionId;
            }
            // StartRenewLoop does nothing if a loop is already running, so activating again reuses
            // the existing timer.
            StartRenewLoop();
            RaiseContextChanged();
            return SessionContextActivation.Ok;
        }
        finally { gate.Release(); }
    }

    public Task<SessionContextActivation> ReclaimAsync(OperateSessionAdmissionReceipt admissionReceipt, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // There are no saved operating-session receipts on this computer: admission is a
        // live simulation call, so a receipt-based reclaim is refused outright.
        return Task.FromResult(SessionContextActivation.Fail(
            "Saved operating-session admission receipts are not issued on this computer, so this session cannot be reclaimed. " +
            "Resume it from Resume Session instead."));
    }

    public async Task<SessionContextActivation> CommitCurrentAsync(
        Guid opsSessionId,
        Guid layoutId,
        Func<ActiveSessionContext, CancellationToken, Task<bool>> commit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (opsSessionId == Guid.Empty || layoutId == Guid.Empty)
            return SessionContextActivation.Fail("The operating-session tenure cannot be committed without an exact session and layout.");
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var held = current;
            // A lease generation of zero or less means the tenure was never admitted with a real
            // revision.
            if (held is null || held.OpsSessionId != opsSessionId || held.LayoutId != layoutId || held.LeaseGeneration <= 0)
                return SessionContextActivation.Fail("The simulation no longer holds the exact operating-session tenure being committed.");

            bool committed;
            try { committed = await commit(held, cancellationToken).ConfigureAwait(false); }
            catch
            {
                // A thrown commit step is as uncertain as a refused one — the durable write
                // may have landed without its answer reaching us. The simulation must not
                // keep holding the session with no app authority behind it.
                await AbandonAsync(held).ConfigureAwait(false);
                throw;
            }
            // A commit that reports success still fails if a renewal or abandon replaced the
            // context while it ran; only the same instance that was handed to the commit step
            // counts as committed.
            if (committed && ReferenceEquals(current, held))
                return SessionContextActivation.Ok;

            await AbandonAsync(held).ConfigureAwait(false);
            return SessionContextActivation.Fail("The exact operating-session tenure could not be durably committed.");
        }
        finally { gate.Release(); }
    }

    public async Task<SessionContextRelease> DeactivateAsync(Guid opsSessionId, CancellationToken cancellationToken = default)
    {
        // An empty id can own no tenure, so there is nothing to release and success is reported.
        if (opsSessionId == Guid.Empty) return SessionContextRelease.Ok;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Release only our own exact tenure.
            var held = current;
            // Another session's id, or no tenure at all, is reported as released without touching
            // the simulation.
            if (held is null || held.OpsSessionId != opsSessionId) return SessionContextRelease.Ok;

            SimulationSessionResult ended;
            try
            {
                ended = await client.SendSimulationCommandAsync(
                    new SimulationSessionCommand(engineSessionId, "end"),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { ended = Refused("transport_" + error.GetType().Name); }
            // On a refused end the tenure and renew loop are kept, so the lease keeps being
            // renewed and a later deactivate can retry.
            if (!ended.Success)
                return SessionContextRelease.Fail(Sentence("The simulation would not end the operating session", ended.ErrorMessage));

            lock (reader)
            {
                current = null;
                engineSessionId = Guid.Empty;
            }
            RaiseContextChanged();
            // The simulation has committed the end, so the profile hold goes with it.
            profileChoice?.Release();
            // The loop is stopped after state is cleared; a renewal already waiting on the gate
            // then sees no current context and returns.
            await StopRenewLoopAsync().ConfigureAwait(false);
            return SessionContextRelease.Ok;
        }
        finally { gate.Release(); }
    }

    private void StartRenewLoop()
    {
        // A non-null source means a loop is already running; at most one renew loop exists at a
        // time.
        if (renewCts is not null) return;
        var cts = new CancellationTokenSource();
        renewCts = cts;
        renewLoop = RenewLoopAsync(cts.Token);
    }

    private async Task StopRenewLoopAsync()
    {
        var cts = renewCts;
        if (cts is null) return;
        renewCts = null;
        // Cancel first, then await the loop so no renewal outlives the stop; the source is
        // disposed only after the loop has finished.
        await cts.CancelAsync().ConfigureAwait(false);
        try { await renewLoop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { cts.Dispose(); renewLoop = Task.CompletedTask; }
    }

    private async Task RenewLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(renewInterval);
        try
        {
            // With the default interval of 20 seconds, the first renewal happens 20 seconds after
            // activation, not immediately.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                await RenewOnceAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One renewal: re-reads the simulation's single session, which renews its lease — a
    /// successful exchange renews. A failed probe never decides consumer authority
    /// (a transient blip must not drop a responsive desktop), but a session that has
    /// <em>proven</em> it is gone — ended, absent, or replaced — drops this coordinator and
    /// raises <see cref="ContextChanged"/> and <see cref="AuthorityLost"/>.
    /// </summary>
    internal async Task RenewOnceAsync(CancellationToken cancellationToken = default)
    {
        var surrendered = false;
        var advanced = false;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var held = current;
            if (held is null) return;

            SimulationSessionResult observed;
            try { observed = await client.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { observed = Refused("transport_" + error.GetType().Name); }
            // The probe awaited outside any state change, so a concurrent deactivate, abandon or
            // new activation may have replaced the tenure meanwhile; acting on a stale observation
            // would drop or advance the wrong one.
            if (!ReferenceEquals(current, held)) return;

            if (!observed.Success)
            {
                // Transient — keep the tenure (never presume the simulation is gone). The
                // next probe decides.
                return;
            }
            var s = observed.Session;
            // Any of these proves the held session is gone: no session, a different engine
            // session, another layout, an ended status, or this desktop no longer having the same
            // layout open. Each drops the tenure rather than waiting for another probe.
            if (s is null || s.SessionId != engineSessionId || s.LayoutId != held.LayoutId ||
                s.Status == "ended" ||
                client.SimulationContext?.LayoutId != held.LayoutId)
            {
                lock (reader)
                {
                    current = null;
                    engineSessionId = Guid.Empty;
                }
                // The simulation dropped the hold with the session, whichever path got here
                // (expiry, end, or a replaced session): the profile behind it goes too.
                profileChoice?.Release();
                surrendered = true;
                advanced = true;
            }
            else if (s.Revision > held.LeaseGeneration)
            {
                // Lease renewals advance the simulation revision while our tenure stays
                // live: track its generation.
                lock (reader) { current = held with { LeaseGeneration = s.Revision }; }
                advanced = true;
            }
        }
        finally { gate.Release(); }

        // Events are raised after the gate is released, so a handler that calls back into the
        // coordinator does not deadlock on the gate.
        if (advanced) RaiseContextChanged();
        if (surrendered)
        {
            try { AuthorityLost?.Invoke(this, EventArgs.Empty); }
            catch { /* a consumer fault must not unwind the renewal loop */ }
        }
    }

    /// <summary>
    /// Drops app state and ends the simulation session, so the simulation does not keep
    /// holding a session this coordinator cannot justify. Used when a commit fails after a
    /// grant: the durable write may have landed without its answer reaching us, but the
    /// app's answer is "no", and the app must not keep holding authority it says it lost.
    /// </summary>
    private async Task AbandonAsync(ActiveSessionContext held)
    {
        Guid session;
        bool wasCurrent;
        lock (reader)
        {
            session = engineSessionId;
            // Reference equality decides whether this call still owns the tenure; if another path
            // already replaced it, local state is left alone, but the engine session read here is
            // still ended.
            wasCurrent = ReferenceEquals(current, held);
            if (wasCurrent) { current = null; engineSessionId = Guid.Empty; }
        }
        if (wasCurrent)
        {
            // Stopping the renew loop here is safe because callers hold the gate: the loop's
            // pending RenewOnceAsync is waiting on the gate and cancels out of it.
            await StopRenewLoopAsync().ConfigureAwait(false);
            RaiseContextChanged();
        }
        if (session == Guid.Empty) return;
        try
        {
            // CancellationToken.None keeps the end command going even when the caller's token is
            // cancelled, since this is cleanup after a failed commit.
            await client.SendSimulationCommandAsync(
                new SimulationSessionCommand(session, "end"),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* best-effort: the simulation's own expiry reclaims the hold */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose waits on the gate so it cannot interleave with an activation, commit or renewal
        // in progress. A second dispose returns before it, so the disposed semaphore is not
        // touched again.
        if (disposed) return;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            // Deliberately do NOT release the simulation: the hold ends by lease expiry, or
            // by the explicit end the deactivation path performs.
            lock (reader) { current = null; engineSessionId = Guid.Empty; }
            await StopRenewLoopAsync().ConfigureAwait(false);
            // Handlers are cleared so subscribers are not kept alive or called after disposal.
            AuthorityLost = null;
            ContextChanged = null;
        }
        finally { gate.Release(); gate.Dispose(); }
    }

// — helpers —

    private SimulationSessionResult Refused(string reason) =>
        new(false, client.AccountObservation.Snapshot, null, reason);

    /// <summary>
    /// Example: lead "Could not read" with reason "timeout" gives "Could not read — timeout"; an
    /// empty or whitespace reason gives "Could not read.".
    /// </summary>
    private static string Sentence(string lead, string reason) =>
        string.IsNullOrWhiteSpace(reason) ? lead + "." : lead + " — " + reason;
}

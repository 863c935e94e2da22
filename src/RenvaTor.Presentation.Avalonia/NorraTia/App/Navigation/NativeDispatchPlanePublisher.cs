/*
 * Runs a background loop that sends dispatch-plane reports for the current session. The
 * constructor wires context changes and board changes to Nudge, which sets a one-slot semaphore,
 * and starts RunAsync on the thread pool. Each loop pass computes, under gate, when the next send
 * is due from the spacing, the backoff, the keep-alive and any stopped session. It then waits for
 * that time or a nudge, or calls PassAsync. PassAsync reads the board, composes the report, skips
 * unchanged content, validates and sends, and records the outcome under gate. DisposeAsync
 * unsubscribes, cancels the loop and awaits it before releasing its resources.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The dispatch plane reporter. While a session context with a session and
/// layout is held, it reads CtcLiveState and projects it through
/// DispatchPlaneReportComposer. It offers the report to
/// INativeDispatchPlaneClient.ReportDispatchPlaneAsync on each board or context
/// change, with a 2 s keep-alive. A refusal is absorbed, never thrown. Retries
/// back off from 1 s, doubling up to 30 s. A refusal that is final for the
/// session stops reports for that session.
/// </summary>
public sealed class NativeDispatchPlanePublisher : IAsyncDisposable
{
    /// <summary>The keep-alive cadence.</summary>
    public static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Even when nudges arrive rapidly, sends are at least this far apart. For example, a board
    /// change 100 ms after a send waits until 250 ms have passed.
    /// </summary>
    public static readonly TimeSpan MinimumSpacing = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The backoff grows 1, 2, 4, 8, 16, then 30 s, where it stays.
    /// </summary>
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaximumBackoff = TimeSpan.FromSeconds(30);

    private readonly ISessionContextCoordinator context;
    private readonly ICtcPanelCatalog board;
    private readonly INativeDispatchPlaneClient website;
    private readonly TimeProvider clock;
    private readonly IDisposable boardSubscription;
    private readonly CancellationTokenSource stopping = new();
    private readonly Task loop;
    private readonly object gate = new();
    /// <summary>
    /// The semaphore has a maximum of 1 and acts as a latch, so any number of nudges between passes
    /// collapse into one wake.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// The context the per-session fields belong to; only its session and layout ids are compared.
    /// </summary>
    private ActiveSessionContext? reporting;
    /// <summary>
    /// Holds the session id after a final refusal; Guid.Empty means no session is stopped.
    /// </summary>
    private Guid stoppedSession;
    /// <summary>
    /// StartLocked does not reset this, so sequence numbers keep increasing across context changes.
    /// </summary>
    private long lastSequence;
    /// <summary>
    /// The serialized content of the last send; null forces the next pass to send even if the board
    /// is unchanged.
    /// </summary>
    private string? lastContent;
    private DateTimeOffset nextAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset lastSent = DateTimeOffset.MinValue;
    private TimeSpan backoff = TimeSpan.Zero;
    private bool disposed;

    public NativeDispatchPlanePublisher(
        ISessionContextCoordinator context,
        ICtcPanelCatalog board,
        INativeDispatchPlaneClient website,
        TimeProvider? clock = null)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        this.board = board ?? throw new ArgumentNullException(nameof(board));
        this.website = website ?? throw new ArgumentNullException(nameof(website));
        this.clock = clock ?? TimeProvider.System;
        this.context.ContextChanged += OnContextChanged;
        boardSubscription = this.board.SubscribeLiveStateChanged(Nudge);
        // The loop starts on the thread pool only after both subscriptions exist, so no change is
        // missed before it runs.
        loop = Task.Run(RunAsync);
        Nudge();
    }

    /// <summary>The last report the plane accepted (diagnostics and tests).</summary>
    public CloudDispatchPlaneReport? LastAccepted { get; private set; }
    /// <summary>The last refusal (diagnostics and tests).</summary>
    public string? LastRefusal { get; private set; }
    public int AcceptedCount { get; private set; }
    /// <summary>
    /// Counted only for passes that reached a send or a transport failure, not for passes skipped
    /// as unchanged or invalid.
    /// </summary>
    public int AttemptCount { get; private set; }

    /// <summary>Raised on the threadpool after each completed attempt.</summary>
    public event EventHandler? Reported;

    /// <summary>
    /// CurrentCount is checked under gate so Release never goes past the maximum of 1, which would
    /// throw. After disposal it does nothing.
    /// </summary>
    public void Nudge()
    {
        lock (gate)
        {
            if (disposed || wake.CurrentCount > 0) return;
            wake.Release();
        }
    }

    /// <summary>
    /// Setting the flag under gate stops Nudge from touching the semaphore once disposal starts,
    /// and makes a second call return. The token source and semaphore are disposed only after the
    /// loop has ended.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        context.ContextChanged -= OnContextChanged;
        boardSubscription.Dispose();
        stopping.Cancel();
        try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        stopping.Dispose();
        wake.Dispose();
    }

    private void OnContextChanged(object? sender, EventArgs e) => Nudge();

    private async Task RunAsync()
    {
        var token = stopping.Token;
        // Starts true so the first usable context gets a pass without waiting for a nudge.
        var pending = true;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Takes any latched nudge without blocking.
                if (wake.Wait(0)) pending = true;
                var held = context.Current;
                DateTimeOffset due;
                lock (gate)
                {
                    if (held is null || held.OpsSessionId == Guid.Empty || held.LayoutId == Guid.Empty)
                    {
                        // A session stopped by a final refusal keeps its context, so the same
                        // session and layout returning do not resume reports.
                        if (stoppedSession == Guid.Empty) reporting = null;
                        due = DateTimeOffset.MaxValue;
                    }
                    else
                    {
                        if (IsNewContext(held))
                        {
                            StartLocked(held);
                            pending = true;
                        }
                        // Takes the later of the spacing floor and the backoff time.
                        var floor = Later(lastSent + MinimumSpacing, nextAttempt);
                        // For example, with nothing pending, a prior send at t and no backoff, the
                        // next pass is due at t+2 s. A stopped session waits only for nudges.
                        due = held.OpsSessionId == stoppedSession
                            ? DateTimeOffset.MaxValue
                            : (pending || lastContent is null
                                ? floor
                                : Later(floor, lastSent + KeepAlive));
                    }
                }
                var now = clock.GetUtcNow();
                if (due > now)
                {
                    // The linked source lets the losing wait be cancelled without cancelling the
                    // loop.
                    using var waiting = CancellationTokenSource.CreateLinkedTokenSource(token);
                    var nudged = wake.WaitAsync(waiting.Token);
                    var tasks = due == DateTimeOffset.MaxValue
                        ? new[] { nudged }
                        : new Task[] { nudged, Task.Delay(due - now, clock, waiting.Token) };
                    await Task.WhenAny(tasks).ConfigureAwait(false);
                    // Read before cancelling, so a nudge that won the race is not lost.
                    var woken = nudged.IsCompletedSuccessfully;
                    waiting.Cancel();
                    // Both tasks are awaited so the loser's cancellation is observed.
                    try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch (OperationCanceledException) { }
                    if (woken) pending = true;
                    continue;
                }
                // Cleared before the pass, so a nudge during the pass latches and causes another
                // pass.
                pending = false;
                // held is non-null here, because due is finite only when a usable context was
                // found.
                await PassAsync(held!, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other failures, such as a failed board read, log only the exception type and
                // back off.
                RuntimeDiagnostics.Trace("dispatch plane report failed on this computer: " + ex.GetType().Name);
                lock (gate)
                {
                    ScheduleBackoffLocked();
                }
            }
        }
    }

    private static DateTimeOffset Later(DateTimeOffset first, DateTimeOffset second) => first > second ? first : second;

    private bool IsNewContext(ActiveSessionContext held) => reporting is null
        || reporting.OpsSessionId != held.OpsSessionId || reporting.LayoutId != held.LayoutId;

    /// <summary>
    /// Resets the backoff, timing and last content for a fresh session and layout, and clears any
    /// stop.
    /// </summary>
    private void StartLocked(ActiveSessionContext held)
    {
        reporting = held;
        stoppedSession = Guid.Empty;
        backoff = TimeSpan.Zero;
        nextAttempt = DateTimeOffset.MinValue;
        lastSent = DateTimeOffset.MinValue;
        lastContent = null;
    }

    private async Task PassAsync(ActiveSessionContext held, CancellationToken token)
    {
        var state = await board.GetLiveStateAsync(held.LayoutId, token).ConfigureAwait(false);
        var current = context.Current;
        // The context is checked again after the await, because it can change while the board is
        // read.
        if (current is null || current.OpsSessionId != held.OpsSessionId
            || current.LayoutId != held.LayoutId)
        {
            // The session changed while the board was read; the next pass reports it.
            Nudge();
            return;
        }
        var now = clock.GetUtcNow();
        CloudDispatchPlaneReport report;
        lock (gate)
        {
            // For example, with lastSequence 5000 and the clock at 5000 ms, the sequence is 5001,
            // so it rises even within one millisecond.
            var sequence = Math.Max(lastSequence + 1, now.ToUnixTimeMilliseconds());
            report = DispatchPlaneReportComposer.Compose(
                held.OpsSessionId, held.LayoutId, sequence, state, now);
            var content = Content(report);
            // An unchanged board inside the keep-alive window returns without counting an attempt
            // or raising Reported.
            if (content == lastContent && now < lastSent + KeepAlive) return;
            // Recorded before validation and sending, so a failed pass still delays the next one
            // by the spacing.
            lastSequence = sequence;
            lastContent = content;
            lastSent = now;
        }
        // An invalid report is not sent and not counted, and the loop backs off.
        if (!CloudDispatchPlaneValidation.Valid(report))
        {
            // Never an operational failure and never a silent success.
            RuntimeDiagnostics.Trace("dispatch plane report not sent: the composed board is outside the contract");
            lock (gate)
            {
                ScheduleBackoffLocked();
            }
            return;
        }
        CloudDispatchPlaneReportResult result;
        try
        {
            result = await website.ReportDispatchPlaneAsync(report, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the loop's own cancellation propagates, so RunAsync can stop.
            throw;
        }
        catch (Exception ex)
        {
            // A transport exception becomes a refusal named after the exception type, and then
            // follows the same refusal path.
            result = new CloudDispatchPlaneReportResult(
                false,
                new UserAccountSnapshot(UserAccountStatus.Unavailable, null, null, null, null, false),
                null,
                "transport_" + ex.GetType().Name);
        }
        lock (gate)
        {
            ++AttemptCount;
            if (result.Success)
            {
                LastAccepted = report;
                LastRefusal = null;
                ++AcceptedCount;
                backoff = TimeSpan.Zero;
                nextAttempt = DateTimeOffset.MinValue;
            }
            else
            {
                LastRefusal = result.ErrorMessage;
                // Clearing the content makes the retry send even if the board is unchanged.
                lastContent = null;
                if (CloudDispatchPlaneProtocol.IsFinalForSession(result.ErrorMessage))
                {
                    // No backoff is scheduled; reports for this session wait until another session
                    // or layout is held.
                    stoppedSession = held.OpsSessionId;
                    RuntimeDiagnostics.Trace("dispatch plane reports stopped for this session: " + result.ErrorMessage);
                }
                else
                {
                    ScheduleBackoffLocked();
                    RuntimeDiagnostics.Trace(
                        $"dispatch plane report not taken ({result.ErrorMessage ?? "no reason"}); " +
                        $"next attempt in {backoff.TotalSeconds:0} s");
                }
            }
        }
        // Raised outside gate, on the loop's thread-pool thread.
        Reported?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleBackoffLocked()
    {
        // Doubles from zero: 0 becomes 1 s, 16 s becomes 30 s instead of 32 s, and 30 s stays 30
        // s.
        backoff = backoff == TimeSpan.Zero ? FirstBackoff
            : (backoff + backoff > MaximumBackoff ? MaximumBackoff : backoff + backoff);
        nextAttempt = clock.GetUtcNow() + backoff;
    }

    /// <summary>
    /// The comparison behind the 2 s keep-alive: the report with its per-report
    /// fields held still, so an unchanged board is detectable.
    /// </summary>
    private static string Content(CloudDispatchPlaneReport report) => JsonSerializer.Serialize(
        report with
        {
            StateSequence = 1,
            CreatedAtUtc = DateTimeOffset.UnixEpoch,
            FreshnessDeadlineUtc = DateTimeOffset.UnixEpoch,
        },
        AccountProtocol.Json);
}

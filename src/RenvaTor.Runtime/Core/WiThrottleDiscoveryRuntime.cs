/*
 * Runs a multicast DNS responder that advertises one listener. It opens UDP sockets on port 5353,
 * joins the multicast group on each admitted interface, probes a name, announces it, answers
 * queries, and sends prepared goodbye packets when it withdraws or shuts down. A 50 ms tick loop
 * and one receive loop per socket write items into a bounded channel, and one reader takes them
 * one at a time, so the probe, announce and withdraw state moves forward serially. Values that
 * other threads read are copied into an immutable snapshot under gate. A socket generation counter
 * marks queued packets, publications and per-family progress from replaced sockets as out of date.
 * RunAsync may be called once, and shutdown sends goodbyes, disposes the sockets and joins all I/O
 * before termination completes.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

/// <summary>The owned mDNS responder that advertises one WiThrottle listener.</summary>
internal sealed class WiThrottleDiscoveryRuntime
{
    /// <summary>
    /// The multicast DNS port, used for binding and group destinations; a query whose source port
    /// differs from it is answered on the unicast path in HandlePacketAsync.
    /// </summary>
    internal const int MulticastPort = 5353;
    /// <summary>
    /// Set as both the IPv4 multicast TTL and the IPv6 multicast hop limit on every opened socket.
    /// </summary>
    internal const int HopLimit = 255;
    /// <summary>
    /// Successful probe sends needed per link and family before announcing; a failed send does not
    /// count toward it.
    /// </summary>
    internal const int ProbeCount = 3;
    /// <summary>
    /// Attempts are numbered from 1, so names for attempts 1, 2 and 3 are tried, and a conflict
    /// while on attempt 3 latches collisionExhausted.
    /// </summary>
    internal const int MaximumNameAttempts = 3;
    /// <summary>
    /// Sizes the receive buffer and also caps every outgoing packet, including prepared goodbye
    /// packets.
    /// </summary>
    internal const int MaximumReceiveBytes = 9000;
    /// <summary>
    /// Channel capacity; when it is full the oldest queued item, whether packet or tick, is dropped
    /// to admit the new one.
    /// </summary>
    internal const int MaximumQueuedDatagrams = 32;

    /// <summary>
    /// The standard multicast DNS group addresses for IPv4 and link-local IPv6.
    /// </summary>
    private static readonly IPAddress MulticastV4 = IPAddress.Parse("224.0.0.251");
    private static readonly IPAddress MulticastV6 = IPAddress.Parse("ff02::fb");
    /// <summary>
    /// Gap between probes on one family, and the fallback wait when no family produced a deadline.
    /// </summary>
    private static readonly TimeSpan ProbeSpacing = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan AnnounceSpacing = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Ticks are only wake-ups; real work runs only when nextActionTimestamp has been reached.
    /// </summary>
    private static readonly TimeSpan TickPeriod = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan RefreshPeriod = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Upper bound on how long shutdown spends sending goodbyes.
    /// </summary>
    private static readonly TimeSpan GoodbyeBudget = TimeSpan.FromSeconds(2);
    private readonly TimeProvider clock;
    /// <summary>
    /// Source of the instance and host labels, which is why an empty Guid is rejected.
    /// </summary>
    private readonly Guid tenureId;
    private readonly int boundPort;
    private readonly IPAddress boundAddress;
    private readonly AddressFamily boundFamily;
    private readonly bool dualMode;
    private readonly bool enabled;
    /// <summary>
    /// Guards the snapshot fields, additions to and removals from publications, and the io and
    /// receives task lists.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One reader (OwnWorkAsync); writers are the receive loops, the tick loop and RequestStop.
    /// RequestStop also cancels lifetime, so the reader still ends through cancellation if its Stop
    /// item is evicted by DropOldest.
    /// </summary>
    private readonly Channel<Work> work = Channel.CreateBounded<Work>(new BoundedChannelOptions(MaximumQueuedDatagrams)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest,
        AllowSynchronousContinuations = false,
    });

    /// <summary>
    /// Every background task started here, so JoinIoAsync can wait for all of them at shutdown.
    /// </summary>
    private readonly List<Task> io = [];
    private readonly CancellationTokenSource lifetime = new();
    private readonly ImmutableArray<string> advertiseOn;
    private readonly DnsSdServiceProfile profile;
    private Socket? v4;
    private Socket? v6;
    /// <summary>
    /// Links this runtime currently tracks; ReconcileMembershipAsync replaces the whole list rather
    /// than editing it.
    /// </summary>
    private List<Link> links = [];
    /// <summary>
    /// One entry per generation, socket generation, link and family that was announced, each
    /// holding its ready goodbye bytes; an entry leaves only once its goodbye has been sent.
    /// </summary>
    private readonly List<WiThrottleDiscoveryPublication> publications = [];
    private WiThrottleDiscoveryPhase phase = WiThrottleDiscoveryPhase.Requested;
    private string? reason;
    private string instanceLabel;
    private string hostLabel;
    private int nameAttempt = 1;
    /// <summary>
    /// Incremented by each BeginProbe; publications tagged with an older value count as stale.
    /// </summary>
    private int generation;
    /// <summary>
    /// The advertisement being probed and announced; BeginProbe clears published, and the first
    /// registered announcement sets published to it.
    /// </summary>
    private WiThrottleDiscoveryAdvertisement? candidate;
    private WiThrottleDiscoveryAdvertisement? published;
    private long packetsSent;
    private long responsesSent;
    private long transmitAttempts;
    private string? lastFailureStage;
    private string? lastFailureCode;
    private bool withdrawn;
    /// <summary>
    /// These flags are volatile because Snapshot readers and shutdown observe them alongside the
    /// work loop.
    /// </summary>
    private volatile bool retired;
    private volatile bool stopRequested;
    private bool sendingWithdrawal;
    /// <summary>
    /// Once true, SendOnLinkAsync refuses to send and SendPublicationGoodbyeAsync refuses outside a
    /// withdrawal.
    /// </summary>
    private volatile bool withdrawalFinished;
    /// <summary>
    /// The receive-loop subset of io, so a receiver failure can wait for those loops without
    /// waiting for the tick loop.
    /// </summary>
    private readonly List<Task> receives = [];
    /// <summary>
    /// Continuations run asynchronously so awaiting callers of StopAsync or RunAsync are not
    /// resumed inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource termination = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when termination was completed without the runtime ever running.
    /// </summary>
    private bool abandoned;
    /// <summary>
    /// Zero until RunAsync commits to running; a second RunAsync call throws.
    /// </summary>
    private int started;
    private int tickStarted;
    /// <summary>
    /// An int so the receive loops can set it with Interlocked; stays 1 until RecoverTransportAsync
    /// reopens sockets.
    /// </summary>
    private int receiverFailed;
    /// <summary>
    /// Incremented on each successful socket open and on each receiver failure; packets,
    /// publications and per-family progress carry the value they were created under.
    /// </summary>
    private int socketGeneration;
    private bool v4Receiving;
    private bool v6Receiving;
    private bool pendingCollisionRename;
    private bool collisionExhausted;
    /// <summary>
    /// The linked token, kept so receive loops restarted after recovery stop with the same
    /// cancellation.
    /// </summary>
    private CancellationToken ioToken;
    /// <summary>
    /// In TimeProvider timestamp units; a tick arriving before it returns without work.
    /// </summary>
    private long nextActionTimestamp;
    /// <summary>
    /// The last built snapshot; always replaced whole under gate, never edited.
    /// </summary>
    private WiThrottleDiscoverySnapshot view;

    /// <summary>
    /// Uses no interface filter and the default profile.
    /// </summary>
    internal WiThrottleDiscoveryRuntime(
        Guid tenureId,
        int boundPort,
        IPAddress boundAddress,
        AddressFamily boundFamily,
        bool dualMode,
        bool enabled,
        TimeProvider clock)
        : this(
            tenureId,
            boundPort,
            boundAddress,
            boundFamily,
            dualMode,
            enabled,
            clock,
            ImmutableArray<string>.Empty,
            null)
    {
    }

    /// <summary>Binds one <see cref="DnsSdServiceProfile"/> responder to the pinned tenure for exactly one listener.</summary>
    /// <param name="advertiseOn">Interfaces allowed to carry this responder.</param>
    internal WiThrottleDiscoveryRuntime(
        Guid tenureId,
        int boundPort,
        IPAddress boundAddress,
        AddressFamily boundFamily,
        bool dualMode,
        bool enabled,
        TimeProvider clock,
        ImmutableArray<string> advertiseOn,
        DnsSdServiceProfile? profile = null)
    {
        // A default (uninitialized) array is normalised to Empty so later enumeration of
        // advertiseOn does not throw.
        this.profile = profile ?? DnsSdServiceProfile.WiThrottle;
        this.advertiseOn = advertiseOn.IsDefault ? ImmutableArray<string>.Empty : advertiseOn;
        if (tenureId == Guid.Empty)
        {
            throw new InvalidDataException("withrottle_discovery_identity_invalid");
        }
        // Valid TCP/UDP ports only; 0 is rejected as well as values above 65535.
        if (boundPort is < 1 or > 65535)
        {
            throw new InvalidDataException("withrottle_discovery_port_invalid");
        }

        ArgumentNullException.ThrowIfNull(boundAddress);
        this.tenureId = tenureId;
        this.boundPort = boundPort;
        this.boundAddress = boundAddress;
        this.boundFamily = boundFamily;
        this.dualMode = dualMode;
        this.enabled = enabled;
        this.clock = clock ?? TimeProvider.System;
        // Attempt-1 labels are set now so the snapshot reports an instance name before any probe
        // runs.
        instanceLabel = InstanceLabel(this.profile, tenureId, 1);
        hostLabel = HostLabel(tenureId, 1);
        // A disabled runtime reports this phase from construction; RunAsync will only wait for
        // stop.
        if (!enabled)
        {
            phase = WiThrottleDiscoveryPhase.Disabled;
            reason = "withrottle_discovery_disabled";
        }

        // Gives Snapshot a value before RunAsync is ever called.
        view = BuildSnapshot();
    }

    /// <summary>Atomic snapshot for health and publish-status reads.</summary>
    internal WiThrottleDiscoverySnapshot Snapshot()
    {
        // The lock orders this read against writers that replace view under the same lock.
        lock (gate)
        {
            return view;
        }
    }

    /// <summary>Mark stop requested, cancel the lifetime and wake the work loop.</summary>
    internal void RequestStop()
    {
        // Written under gate so Publish, which checks stopRequested under gate, cannot publish
        // Advertised after this point.
        lock (gate)
        {
            stopRequested = true;
        }

        // Cancel can race TryCompleteIfNeverStarted disposing lifetime, so the disposed case is
        // ignored.
        try
        {
            lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Wakes a reader that is waiting on an empty channel; once the channel is completed the
        // write fails silently.
        work.Writer.TryWrite(Work.Stop());
    }

    /// <summary>
    /// Runs the responder once: the tick loop opens the sockets and drives probing and
    /// announcement, the work loop handles packets and ticks until stop or cancellation, and the
    /// owned shutdown then sends the goodbye and joins the I/O before termination completes. A
    /// runtime stopped before it started does nothing, and a disabled one only waits for stop.
    /// </summary>
    internal async Task RunAsync(CancellationToken cancellation)
    {
        bool run;
        lock (gate)
        {
            // Throws on any second call, including after the first run has finished.
            if (started != 0)
            {
                throw new InvalidOperationException("withrottle_discovery_already_started");
            }

            // If stop came first, the runtime never starts. For example, StopAsync before RunAsync
            // sets abandoned and completes termination, so here TryCompleteIfNeverStarted returns
            // at once and the await below finishes immediately.
            run = !abandoned && !stopRequested;
            if (run)
            {
                started = 1;
            }
        }

        if (!run)
        {
            TryCompleteIfNeverStarted();
            await termination.Task.ConfigureAwait(false);
            return;
        }

        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
            if (enabled)
            {
                // Only the tick loop starts here because no sockets are open yet; the first due
                // tick opens them through RecoverTransportAsync, which then starts the receive
                // loops.
                StartIo(linked.Token);
                await OwnWorkAsync(linked.Token).ConfigureAwait(false);
            }
            else
            {
                await RunUntilStopAsync(linked.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                // Shutdown runs whether the loop ended by Stop, by cancellation or by an
                // exception.
                await CompleteOwnedShutdownAsync().ConfigureAwait(false);
            }
            finally
            {
                // The inner finally completes termination even if shutdown itself throws, so
                // StopAsync callers are never left waiting.
                termination.TrySetResult();
            }
        }

        // After a full shutdown, a caller cancellation surfaces as OperationCanceledException; a
        // stop made only through RequestStop returns normally.
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>Request termination and await completion.</summary>
    internal Task StopAsync()
    {
        // If RunAsync is running, termination completes from its finally; if it never started,
        // TryCompleteIfNeverStarted completes it here.
        RequestStop();
        TryCompleteIfNeverStarted();
        return termination.Task;
    }

    /// <summary>
    /// Completes termination for a runtime that will never run, at most once, and returns early if
    /// RunAsync already claimed it.
    /// </summary>
    private void TryCompleteIfNeverStarted()
    {
        bool mustCompleteHere = false;
        lock (gate)
        {
            if (started != 0 || abandoned || termination.Task.IsCompleted)
            {
                return;
            }

            abandoned = true;
            mustCompleteHere = true;
            retired = true;
            WiThrottleDiscoveryPhase prior = phase;
            // Only a phase that claims activity is rewritten to Retired; Requested and Disabled
            // keep their phase and reason.
            if (prior is WiThrottleDiscoveryPhase.Advertised or WiThrottleDiscoveryPhase.Probing or WiThrottleDiscoveryPhase.Announcing)
            {
                phase = WiThrottleDiscoveryPhase.Retired;
                reason = "withrottle_discovery_nothing_to_withdraw";
                withdrawn = false;
            }

            view = BuildSnapshot();
        }

        if (!mustCompleteHere)
        {
            return;
        }

        try
        {
            // lifetime is disposed only on this path, where no linked token source was ever built
            // from it.
            lifetime.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }

        termination.TrySetResult();
    }

    /// <summary>
    /// Order matters: goodbyes go out first, then sockets are disposed, which ends pending
    /// receives; then the channel is closed, and only after that are the I/O tasks awaited.
    /// </summary>
    private async Task CompleteOwnedShutdownAsync()
    {
        lock (gate)
        {
            // retired makes the tick and packet handlers return and makes Publish ignore any phase
            // other than Retired; sendingWithdrawal lets goodbye sends through.
            retired = true;
            sendingWithdrawal = true;
        }

        try
        {
            // Skips the goodbye pass if it already finished.
            if (!withdrawalFinished)
            {
                using CancellationTokenSource goodbye = new(GoodbyeBudget);
                // The budget token is fresh and separate from the run token, which is usually
                // already cancelled here, so goodbyes can still be sent for up to two seconds.
                await TransmitWithdrawalAsync(goodbye.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (gate)
            {
                sendingWithdrawal = false;
                withdrawalFinished = true;
            }

            // Disposal makes the pending receive calls fail, so the receive loops exit; completing
            // the writer stops any further items being queued.
            DisposeSockets();
            work.Writer.TryComplete();
        }

        await JoinIoAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Handles items strictly one at a time, so no two handlers run concurrently over the
    /// advertising state.
    /// </summary>
    private async Task OwnWorkAsync(CancellationToken cancellation)
    {
        try
        {
            await foreach (Work item in work.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                if (item.Kind is WorkKind.Stop)
                {
                    break;
                }

                // A receiver failure is handled before the item, so a packet is never processed
                // against sockets being torn down.
                if (Volatile.Read(ref receiverFailed) != 0)
                {
                    await HandleReceiverFailedAsync(cancellation).ConfigureAwait(false);
                }

                // A Packet item without buffer or remote is skipped.
                if (item.Kind is WorkKind.Packet && item.Buffer is not null && item.Remote is not null)
                {
                    await HandlePacketAsync(item, cancellation).ConfigureAwait(false);
                }
                else if (item.Kind is WorkKind.Tick)
                {
                    await HandleTickAsync(cancellation).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Holds a disabled runtime until cancellation; it opens no sockets and sends nothing.
    /// </summary>
    private async Task RunUntilStopAsync(CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(Timeout.Infinite, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Checks a received datagram first for a conflict with this responder's unique records and
    /// then, if it is a query, for answers. Each early return drops the packet silently.
    /// </summary>
    private async Task HandlePacketAsync(Work item, CancellationToken cancellation)
    {
        // Packets are ignored during shutdown and after a receiver failure until new sockets are
        // open.
        if (retired || stopRequested || withdrawalFinished || Volatile.Read(ref receiverFailed) != 0)
        {
            return;
        }

        // Packets queued from sockets of an earlier generation are discarded, so stale interface
        // indexes are never matched.
        if (item.SocketGeneration != Volatile.Read(ref socketGeneration))
        {
            return;
        }

        if (item.Remote is null)
        {
            return;
        }

        // The family comes from the receive loop that produced the item, falling back to the
        // remote address family.
        AddressFamily family = item.Family != AddressFamily.Unspecified ? item.Family : item.Remote.AddressFamily;
        // The interface index reported with the packet must match a link joined for that family;
        // an index of 0 finds no link.
        Link? link = FindLink(family, item.InterfaceIndex);
        if (link is null)
        {
            return;
        }

        // Conflicts are checked against the candidate while probing and against published
        // otherwise, limited to the addresses joined on the receiving link.
        WiThrottleDiscoveryAdvertisement? local = candidate ?? published;
        if (local is null)
        {
            return;
        }

        WiThrottleDiscoveryAdvertisement plan = local.WithAddresses(link.ParticipatingAddresses());
        if (plan.Addresses.Length == 0)
        {
            return;
        }

        Makaretu.Dns.Message? message = WiThrottleDiscoveryResponder.TryParseMessage(item.Buffer!, item.Length);
        if (message is null)
        {
            return;
        }

        // Runs before the query checks, so a conflicting response also triggers a rename, and it
        // still runs after exhaustion.
        if (WiThrottleDiscoveryResponder.ConflictsUnique(message, plan))
        {
            await HandleConflictAsync(cancellation).ConfigureAwait(false);
            return;
        }

        if (collisionExhausted)
        {
            return;
        }

        // Only queries that carry questions are answered.
        if (!message.IsQuery || message.Questions.Count == 0)
        {
            return;
        }

        // Answers require an established, current and non-stale publication on this link and
        // family, and no rename in progress.
        if (!FamilyCanAnswer(link, family))
        {
            return;
        }

        // Answers use published, not candidate, so nothing is answered while a new name is still
        // being probed.
        WiThrottleDiscoveryAdvertisement? answerPlan = published?.WithAddresses(link.ParticipatingAddresses());
        if (answerPlan is null || answerPlan.Addresses.Length == 0)
        {
            return;
        }

        // For example, a query from port 5353 is not unicast, while one from port 49152 is, and
        // may receive a unicast reply to that port.
        bool unicast = item.Remote.Port != MulticastPort;
        WiThrottleDiscoveryAnswerPlan decided = WiThrottleDiscoveryResponder.TryAnswer(
            new WiThrottleDiscoveryAnswerRequest(message, unicast, true),
            answerPlan);

        if (decided.Multicast is not null)
        {
            // The multicast answer goes out on the family the query arrived on, with the query's
            // destination address as the preferred source.
            await SendOnLinkAsync(
                    decided.Multicast,
                    link,
                    null,
                    family,
                    item.Local,
                    cancellation)
                .ConfigureAwait(false);
        }

        if (decided.Unicast is not null)
        {
            // The unicast answer is sent back to the querier's endpoint from a joined address of
            // the same family.
            await SendOnLinkAsync(
                    decided.Unicast,
                    link,
                    item.Remote,
                    family,
                    item.Local,
                    cancellation)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Performs the periodic maintenance in a fixed order: receiver failure, the due-time gate,
    /// transport recovery, stale withdrawal, membership reconciliation, a pending rename, and
    /// finally probe and announce progress.
    /// </summary>
    private async Task HandleTickAsync(CancellationToken cancellation)
    {
        if (retired || withdrawalFinished)
        {
            return;
        }

        // The failure handler sets a 60 s delay, so this tick stops at the timestamp check below
        // and sockets reopen on a later tick.
        if (Volatile.Read(ref receiverFailed) != 0)
        {
            await HandleReceiverFailedAsync(cancellation).ConfigureAwait(false);
        }

        if (stopRequested)
        {
            return;
        }

        // For example, after Delay(RefreshPeriod) roughly 1,200 ticks at 50 ms return here before
        // work resumes.
        long now = clock.GetTimestamp();
        if (now < nextActionTimestamp)
        {
            return;
        }

        // Reopens sockets when both are closed; on failure it sets a delay and the steps below
        // still run this tick.
        await RecoverTransportAsync(cancellation).ConfigureAwait(false);
        if (stopRequested || retired || withdrawalFinished)
        {
            return;
        }

        // Stale entries are withdrawn before membership is reconciled. A failed goodbye leaves the
        // phase Unavailable; if all stale entries went out and nothing on the current sockets
        // remains, the phase returns to Probing while the candidate is kept.
        if (publications.Count > 0)
        {
            List<WiThrottleDiscoveryPublication> stale = StalePublications();
            if (stale.Count > 0)
            {
                await WithdrawExactAsync(stale, cancellation).ConfigureAwait(false);
                if (HasUnresolved(stale))
                {
                    Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_withdraw_failed", false);
                }
                else if (!HasCurrentPublications() && candidate is not null && !collisionExhausted)
                {
                    Publish(WiThrottleDiscoveryPhase.Probing, null, false);
                }
            }
        }

        // Membership is reconciled on every due tick, so interface changes are picked up about as
        // often as actions run.
        await ReconcileMembershipAsync().ConfigureAwait(false);

        // A rename left pending by HandleConflictAsync is retried here: all publications are
        // withdrawn first, and the new name is probed only once none remain.
        if (pendingCollisionRename)
        {
            if (publications.Count > 0)
            {
                await WithdrawExactAsync(publications.ToArray(), cancellation).ConfigureAwait(false);
                if (publications.Count > 0)
                {
                    Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_collision", false);
                    Delay(RefreshPeriod);
                    return;
                }
            }

            // For example, conflicts on attempts 1 and 2 lead to labels ending in -2 and -3; a
            // conflict on attempt 3 latches exhaustion.
            if (nameAttempt >= MaximumNameAttempts)
            {
                LatchCollisionExhausted();
                Delay(RefreshPeriod);
                return;
            }

            nameAttempt++;
            pendingCollisionRename = false;
            BeginProbe(clock.GetTimestamp());
            return;
        }

        // After exhaustion only maintenance runs, rechecked every 60 s; no new name is probed.
        if (collisionExhausted)
        {
            Delay(RefreshPeriod);
            return;
        }

        // Without any joined interface there is nowhere to advertise.
        bool anyJoined = links.Any(row => row.Joined);
        if (!anyJoined)
        {
            Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_no_multicast_interface", false);
            Delay(RefreshPeriod);
            return;
        }

        // BeginProbe refuses while publications remain, so in that case this waits for them to be
        // withdrawn before probing.
        if (candidate is null)
        {
            if (publications.Count > 0)
            {
                Delay(RefreshPeriod);
                return;
            }

            BeginProbe(clock.GetTimestamp());
            return;
        }

        await AdvanceFamiliesAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts probing the name for the current attempt: it builds a new candidate from all joined
    /// addresses, raises generation so older publications become stale, and resets every link's
    /// progress to start after a random delay.
    /// </summary>
    private void BeginProbe(long now)
    {
        if (collisionExhausted || publications.Count > 0)
        {
            return;
        }

        // Labels are rebuilt for nameAttempt, so a rename changes both the instance and the host
        // name.
        instanceLabel = InstanceLabel(profile, tenureId, nameAttempt);
        hostLabel = HostLabel(tenureId, nameAttempt);
        ImmutableArray<IPAddress> addresses = AllJoinedAddresses();
        if (addresses.Length == 0)
        {
            Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_no_multicast_interface", false);
            Delay(RefreshPeriod);
            return;
        }

        generation++;
        candidate = WiThrottleDiscoveryAdvertisement.Create(instanceLabel, hostLabel, boundPort, addresses, profile);
        // Clearing published stops query answers until the new candidate's first announcement is
        // registered.
        published = null;
        int socketToken = Volatile.Read(ref socketGeneration);
        // The delay is 0 to 250 ms inclusive. For example, 120 with a timestamp frequency of
        // 10,000,000 gives 1,200,000 ticks, that is 120 ms, applied to every link alike.
        int jitter = Random.Shared.Next(0, 251);
        foreach (Link link in links)
        {
            link.ResetProgress(socketToken, now + (jitter * clock.TimestampFrequency / 1000));
        }

        nextActionTimestamp = now + (jitter * clock.TimestampFrequency / 1000);
        Publish(WiThrottleDiscoveryPhase.Probing, null, false);
    }

    /// <summary>
    /// Reacts to a conflicting packet by withdrawing everything and moving to the next name, or, if
    /// goodbyes fail, leaving the rename for the tick path to retry.
    /// </summary>
    private async Task HandleConflictAsync(CancellationToken cancellation)
    {
        if (stopRequested || retired || withdrawalFinished)
        {
            return;
        }

        // Set before the withdrawal so FamilyCanAnswer refuses answers during it.
        pendingCollisionRename = true;
        if (publications.Count > 0)
        {
            await WithdrawExactAsync(publications.ToArray(), cancellation).ConfigureAwait(false);
        }

        // Sent records refer to the old name, so they are dropped for every link.
        foreach (Link link in links)
        {
            link.ClearSent();
        }

        // Some goodbyes failed, so the rename stays pending and HandleTickAsync retries after 60
        // s.
        if (publications.Count > 0)
        {
            Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_collision", false);
            Delay(RefreshPeriod);
            return;
        }

        if (nameAttempt >= MaximumNameAttempts)
        {
            LatchCollisionExhausted();
            Delay(RefreshPeriod);
            return;
        }

        nameAttempt++;
        pendingCollisionRename = false;
        BeginProbe(clock.GetTimestamp());
    }

    /// <summary>
    /// Used only by shutdown to send the final goodbyes and set the Retired state. With nothing
    /// published there is nothing to send, and only a phase that claims activity is rewritten.
    /// </summary>
    private async Task TransmitWithdrawalAsync(CancellationToken cancellation)
    {
        if (publications.Count == 0)
        {
            lock (gate)
            {
                withdrawn = false;
                if (phase is WiThrottleDiscoveryPhase.Advertised or WiThrottleDiscoveryPhase.Probing or WiThrottleDiscoveryPhase.Announcing)
                {
                    phase = WiThrottleDiscoveryPhase.Retired;
                    reason = "withrottle_discovery_nothing_to_withdraw";
                }

                view = BuildSnapshot();
            }

            return;
        }

        // Every remaining entry is tried once within the goodbye budget.
        await WithdrawExactAsync(publications.ToArray(), cancellation).ConfigureAwait(false);
        lock (gate)
        {
            // withdrawn is reported true only when every goodbye was sent; the phase becomes
            // Retired either way, and the reason says whether the withdrawal failed.
            bool clean = publications.Count == 0;
            withdrawn = clean;
            phase = WiThrottleDiscoveryPhase.Retired;
            reason = clean ? "withrottle_discovery_retired" : "withrottle_discovery_withdraw_failed";
            view = BuildSnapshot();
        }
    }

    /// <summary>
    /// Advances probe and announce state for each joined family of each link on its own, then sets
    /// the next action to the earliest deadline any of them asked for.
    /// </summary>
    private async Task AdvanceFamiliesAsync(CancellationToken cancellation)
    {
        if (candidate is null || collisionExhausted)
        {
            return;
        }

        long now = clock.GetTimestamp();
        int sockets = Volatile.Read(ref socketGeneration);
        // Interfaces are enumerated once per pass and reused for every stale check in it.
        List<Link> eligible = EnumerateLinks();
        // Zero means no deadline yet; MergeDeadline treats it as unset.
        long earliest = 0;
        foreach (Link link in links)
        {
            if (!link.Joined)
            {
                continue;
            }

            if (link.JoinedV4)
            {
                long progressAt = await AdvanceFamilyAsync(link, AddressFamily.InterNetwork, sockets, now, eligible, cancellation).ConfigureAwait(false);
                earliest = MergeDeadline(earliest, progressAt);
            }

            if (link.JoinedV6)
            {
                long progressAt = await AdvanceFamilyAsync(link, AddressFamily.InterNetworkV6, sockets, now, eligible, cancellation).ConfigureAwait(false);
                earliest = MergeDeadline(earliest, progressAt);
            }
        }

        if (earliest > 0)
        {
            nextActionTimestamp = earliest;
        }
        else
        {
            // No family produced a deadline, so the next attempt comes one probe spacing later.
            Delay(ProbeSpacing);
        }
    }

    /// <summary>
    /// Per-family state machine: three successful probes spaced 250 ms apart, then two initial
    /// announcements 1 s apart, then a refresh every 60 s. For example, probes at t, t+250 ms and
    /// t+500 ms; at t+750 ms the window closes and announcement 1 goes out; announcement 2 follows
    /// at t+1750 ms, then refreshes. Times follow the 50 ms tick granularity.
    /// </summary>
    private async Task<long> AdvanceFamilyAsync(
        Link link,
        AddressFamily family,
        int sockets,
        long now,
        List<Link> eligible,
        CancellationToken cancellation)
    {
        WiThrottleDiscoveryFamilyProgress progress = link.Progress(family);
        progress.Bind(sockets, now);
        // Not yet due, so the family only reports when it next wants to act.
        if (progress.NextAt > now)
        {
            return progress.NextAt;
        }

        // An unwithdrawn stale publication for this link and family blocks progress for 60 s,
        // giving the tick's stale withdrawal time to clear it.
        if (FamilyHasUnresolved(link.Id, family, eligible))
        {
            progress.NextAt = now + Stamp(RefreshPeriod);
            return progress.NextAt;
        }

        if (progress.ProbeSuccesses < ProbeCount)
        {
            // A failed send is not counted and is retried after the same 250 ms spacing.
            bool sent = await SendFamilyProbeAsync(link, family, cancellation).ConfigureAwait(false);
            if (sent)
            {
                progress.ProbeSuccesses++;
                progress.NextAt = now + Stamp(ProbeSpacing);
                if (progress.ProbeSuccesses >= ProbeCount)
                {
                    // The third success opens the window close-out; the next due pass marks it
                    // complete and starts announcing.
                    progress.WindowComplete = false;
                }
            }
            else
            {
                progress.NextAt = now + Stamp(ProbeSpacing);
            }

            return progress.NextAt;
        }

        if (!progress.WindowComplete)
        {
            progress.WindowComplete = true;
            progress.NextAt = now; // begin initial announcements immediately
        }

        if (progress.InitialAnnouncements < 2)
        {
            bool sent = await AnnounceFamilyAsync(link, family, cancellation).ConfigureAwait(false);
            // A failed initial announcement is not counted and is retried only after 60 s.
            if (!sent)
            {
                progress.NextAt = now + Stamp(RefreshPeriod);
                return progress.NextAt;
            }

            progress.InitialAnnouncements++;
            progress.NextAt = now + Stamp(progress.InitialAnnouncements < 2 ? AnnounceSpacing : RefreshPeriod);
            return progress.NextAt;
        }

        // A refresh announcement is rescheduled 60 s later whether or not it was sent.
        await AnnounceFamilyAsync(link, family, cancellation).ConfigureAwait(false);
        progress.NextAt = now + Stamp(RefreshPeriod);
        return progress.NextAt;
    }

    /// <summary>
    /// Builds the probe from the candidate limited to this link's joined addresses; a build failure
    /// is recorded under its stage and counts as not sent.
    /// </summary>
    private async Task<bool> SendFamilyProbeAsync(Link link, AddressFamily family, CancellationToken cancellation)
    {
        if (candidate is null)
        {
            return false;
        }

        WiThrottleDiscoveryAdvertisement scoped = candidate.WithAddresses(link.ParticipatingAddresses());
        if (scoped.Addresses.Length == 0)
        {
            return false;
        }

        Makaretu.Dns.Message message;
        try
        {
            message = WiThrottleDiscoveryResponder.CreateProbe(scoped);
        }
        catch (Exception exception)
        {
            NoteFailure("probe_create", exception);
            return false;
        }

        return await SendOnLinkAsync(message, link, null, family, null, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Prepares the goodbye before sending the announcement, so a publication is registered only if
    /// its withdrawal bytes already exist and the announcement was actually sent.
    /// </summary>
    private async Task<bool> AnnounceFamilyAsync(Link link, AddressFamily family, CancellationToken cancellation)
    {
        if (candidate is null)
        {
            return false;
        }

        WiThrottleDiscoveryAdvertisement local = candidate.WithAddresses(link.ParticipatingAddresses());
        if (local.Addresses.Length == 0)
        {
            return false;
        }

        // The first joined source of this family is recorded with the publication and later used
        // to send its goodbye.
        IPAddress? source = link.PickJoinedSource(family, null);
        if (source is null)
        {
            return false;
        }

        Makaretu.Dns.Message goodbye;
        byte[] goodbyePacket;
        Makaretu.Dns.Message product;
        try
        {
            goodbye = WiThrottleDiscoveryResponder.CreateGoodbye(local);
            goodbyePacket = WiThrottleDiscoveryResponder.ToBytes(goodbye);
            product = WiThrottleDiscoveryResponder.CreateAnnouncement(local, true);
        }
        catch (Exception exception)
        {
            NoteFailure("announce_prepare", exception);
            return false;
        }

        // The goodbye must fit the same size limit that SendOnLinkAsync applies, or it could never
        // be sent.
        if (goodbyePacket.Length > MaximumReceiveBytes || goodbyePacket.Length == 0)
        {
            NoteFailure("announce_prepare", "length");
            return false;
        }

        bool sent = await SendOnLinkAsync(product, link, null, family, null, cancellation).ConfigureAwait(false);
        if (!sent)
        {
            return false;
        }

        RegisterPreparedPublication(link, family, source, local, goodbye, goodbyePacket);
        return true;
    }

    /// <summary>
    /// Records one announced link and family together with its ready goodbye, unless shutdown
    /// already finished or an entry with the same key exists.
    /// </summary>
    private void RegisterPreparedPublication(
        Link link,
        AddressFamily family,
        IPAddress source,
        WiThrottleDiscoveryAdvertisement local,
        Makaretu.Dns.Message goodbye,
        byte[] goodbyePacket)
    {
        ImmutableArray<string> endpoints = EndpointsOf(local, family);
        ImmutableArray<IPAddress> eligible = local.Addresses;
        int sockets = Volatile.Read(ref socketGeneration);
        lock (gate)
        {
            if (withdrawalFinished)
            {
                // A concurrent exact goodbye already finished; do not re-register publication state.
                return;
            }

            // The key is generation, socket generation, link and family, so a refresh announcement
            // lands here and leaves exactly one entry.
            bool duplicate = publications.Find(row =>
                row.Generation == generation
                && row.SocketGeneration == sockets
                && row.LinkId == link.Id
                && row.Family == family) is not null;
            if (duplicate)
            {
                return;
            }

            publications.Add(new WiThrottleDiscoveryPublication(
                generation,
                sockets,
                link.Id,
                family,
                link.Ipv4Index,
                link.Ipv6Index,
                source,
                link.Addresses,
                eligible,
                endpoints,
                goodbye,
                goodbyePacket));

            // Only addresses of the announced family are marked, and MarkSent ignores addresses
            // that are not joined.
            foreach (IPAddress address in local.Addresses)
            {
                if (address.AddressFamily == family)
                {
                    link.MarkSent(address);
                }
            }

            // The first registration in a generation makes the candidate the published
            // advertisement; later ones keep it.
            published ??= candidate;
            view = BuildSnapshot();
        }

        // Publish takes gate itself and refuses Advertised once stop was requested.
        Publish(WiThrottleDiscoveryPhase.Advertised, null, false);
    }

    /// <summary>
    /// Sends the goodbye for each listed entry that is still present and removes an entry only when
    /// its goodbye was sent, so failed ones stay for a later attempt.
    /// </summary>
    private async Task WithdrawExactAsync(IReadOnlyList<WiThrottleDiscoveryPublication> entries, CancellationToken cancellation)
    {
        sendingWithdrawal = true;
        try
        {
            // Withdraw only entries still present; an entry stays present until its goodbye is sent.
            foreach (WiThrottleDiscoveryPublication entry in entries)
            {
                // An earlier pass may already have withdrawn this entry.
                if (!publications.Contains(entry))
                {
                    continue;
                }

                bool ok = false;
                try
                {
                    ok = await SendPublicationGoodbyeAsync(entry, cancellation).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    ok = false;
                }

                if (ok)
                {
                    lock (gate)
                    {
                        publications.Remove(entry);
                        view = BuildSnapshot();
                    }
                }
            }
        }
        finally
        {
            sendingWithdrawal = false;
        }
    }

    /// <summary>
    /// Resends the stored goodbye through the current socket of the entry's family, using the
    /// stored source and IPv6 interface index; with no socket open it reports failure and the entry
    /// is kept.
    /// </summary>
    private async Task<bool> SendPublicationGoodbyeAsync(WiThrottleDiscoveryPublication entry, CancellationToken cancellation)
    {
        // After shutdown's withdrawal finished, only a withdrawal in progress may still send.
        if (withdrawalFinished && !sendingWithdrawal)
        {
            return false;
        }

        Socket? socket;
        IPEndPoint destination;
        if (entry.Family == AddressFamily.InterNetwork)
        {
            socket = v4;
            destination = V4Destination();
        }
        else
        {
            socket = v6;
            // The IPv6 group destination carries the entry's interface index as its scope.
            destination = V6Destination(entry.Ipv6Index);
        }

        if (socket is null)
        {
            return false;
        }

        return await TransmitAsync(socket, entry.GoodbyePacket, destination, entry.Source, entry.Ipv6Index, cancellation)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Collects every publication that PublicationIsStale rejects, checking all of them against one
    /// interface enumeration.
    /// </summary>
    private List<WiThrottleDiscoveryPublication> StalePublications()
    {
        List<Link> enumerated = EnumerateLinks();
        List<WiThrottleDiscoveryPublication> stale = [];
        foreach (WiThrottleDiscoveryPublication entry in publications)
        {
            if (PublicationIsStale(entry, enumerated))
            {
                stale.Add(entry);
            }
        }

        return stale;
    }

    /// <summary>
    /// A publication is stale once it no longer matches the transport, the name or the interface it
    /// was announced on. The checks are, in order: the sockets were reopened, the name generation
    /// changed, the interface disappeared, its indexes changed, its address set changed, or the
    /// family has no address left.
    /// </summary>
    private bool PublicationIsStale(WiThrottleDiscoveryPublication entry, List<Link> enumerated)
    {
        if (entry.SocketGeneration != Volatile.Read(ref socketGeneration))
        {
            return true;
        }

        if (entry.Generation != generation)
        {
            return true;
        }

        Link? link = enumerated.FirstOrDefault(row => row.Id == entry.LinkId);
        if (link is null)
        {
            return true;
        }

        if (link.Ipv4Index != entry.Ipv4Index || link.Ipv6Index != entry.Ipv6Index)
        {
            return true;
        }

        // The comparison ignores order, so a re-enumeration that returns the same addresses in
        // another order does not make the entry stale.
        if (!AddressSetsEqual(entry.EligibleAddresses, link.Addresses))
        {
            return true;
        }

        if (entry.Family == AddressFamily.InterNetwork)
        {
            return !link.Addresses.Any(row => row.AddressFamily == AddressFamily.InterNetwork);
        }

        if (entry.Family == AddressFamily.InterNetworkV6)
        {
            return !link.Addresses.Any(row => row.AddressFamily == AddressFamily.InterNetworkV6);
        }

        // A family other than IPv4 or IPv6 is always treated as stale.
        return true;
    }

    /// <summary>
    /// True when any publication for this link and family is stale, which blocks that family's
    /// progress in AdvanceFamilyAsync.
    /// </summary>
    private bool FamilyHasUnresolved(string linkId, AddressFamily family, List<Link> eligible)
    {
        foreach (WiThrottleDiscoveryPublication publication in publications)
        {
            if (publication.LinkId != linkId || publication.Family != family)
            {
                continue;
            }

            if (PublicationIsStale(publication, eligible))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks only the socket generation, not the name generation.
    /// </summary>
    private bool HasCurrentPublications()
    {
        int sockets = Volatile.Read(ref socketGeneration);
        foreach (WiThrottleDiscoveryPublication publication in publications)
        {
            if (publication.SocketGeneration == sockets)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any listed entry is still present, meaning its goodbye has not gone out.
    /// </summary>
    private bool HasUnresolved(IReadOnlyList<WiThrottleDiscoveryPublication> entries)
    {
        foreach (WiThrottleDiscoveryPublication entry in entries)
        {
            if (publications.Contains(entry))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether queries on this link and family may be answered: the family's progress must
    /// belong to the current sockets and be established, no entry for the pair may be stale, and at
    /// least one entry must match both the current sockets and the current name.
    /// </summary>
    private bool FamilyCanAnswer(Link link, AddressFamily family)
    {
        if (collisionExhausted || pendingCollisionRename)
        {
            return false;
        }

        int sockets = Volatile.Read(ref socketGeneration);
        WiThrottleDiscoveryFamilyProgress progress = link.Progress(family);
        if (progress.SocketGeneration != sockets || !progress.Established)
        {
            return false;
        }

        List<Link> eligible = EnumerateLinks();
        bool currentPublication = false;
        foreach (WiThrottleDiscoveryPublication publication in publications)
        {
            if (publication.LinkId != link.Id || publication.Family != family)
            {
                continue;
            }

            if (PublicationIsStale(publication, eligible))
            {
                return false;
            }

            if (publication.SocketGeneration == sockets && publication.Generation == generation)
            {
                currentPublication = true;
            }
        }

        return currentPublication;
    }

    /// <summary>
    /// Stops all probing: candidate is cleared so AdvanceFamiliesAsync returns early, and the
    /// pending rename is dropped.
    /// </summary>
    private void LatchCollisionExhausted()
    {
        collisionExhausted = true;
        pendingCollisionRename = false;
        candidate = null;
        Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_collision", false);
    }

    /// <summary>
    /// Zero means unset. For example, merging 500 into 0 gives 500, and merging 300 into 500 gives
    /// 300.
    /// </summary>
    private static long MergeDeadline(long earliest, long next)
    {
        return earliest == 0 || next < earliest ? next : earliest;
    }

    /// <summary>
    /// Converts a duration into clock timestamp units; for example, 250 ms at a frequency of
    /// 1,000,000,000 gives 250,000,000.
    /// </summary>
    private long Stamp(TimeSpan span)
    {
        return (long)(span.TotalSeconds * clock.TimestampFrequency);
    }

    /// <summary>
    /// Serializes a message once and sends it on one or both families of a link. It succeeds if any
    /// send succeeded and then counts one packet, plus one response when it was unicast.
    /// </summary>
    private async Task<bool> SendOnLinkAsync(
        Makaretu.Dns.Message message,
        Link link,
        IPEndPoint? unicast,
        AddressFamily? family,
        IPAddress? localHint,
        CancellationToken cancellation)
    {
        if (withdrawalFinished)
        {
            return false;
        }

        // During stop or retirement only withdrawal traffic is allowed.
        if ((retired || stopRequested) && !sendingWithdrawal)
        {
            return false;
        }

        byte[] packet;
        try
        {
            packet = WiThrottleDiscoveryResponder.ToBytes(message);
        }
        catch (Exception exception)
        {
            NoteFailure("serialize", exception);
            return false;
        }

        if (packet.Length > MaximumReceiveBytes || packet.Length == 0)
        {
            NoteFailure("serialize", "length");
            return false;
        }

        // A null family sends on both families; otherwise only on the named one.
        bool sendV4 = family is null or AddressFamily.InterNetwork;
        bool sendV6 = family is null or AddressFamily.InterNetworkV6;
        bool ok = false;
        if (sendV4 && await SendFamilyOnLinkAsync(link, packet, unicast, AddressFamily.InterNetwork, localHint, cancellation).ConfigureAwait(false))
        {
            ok = true;
        }

        if (sendV6 && await SendFamilyOnLinkAsync(link, packet, unicast, AddressFamily.InterNetworkV6, localHint, cancellation).ConfigureAwait(false))
        {
            ok = true;
        }

        if (ok)
        {
            lock (gate)
            {
                packetsSent++;
                if (unicast is not null)
                {
                    responsesSent++;
                }

                view = BuildSnapshot();
            }
        }

        return ok;
    }

    /// <summary>
    /// Sends on one family of a link. IPv4 multicast goes out once per joined IPv4 source, so a
    /// link with two IPv4 addresses gets two copies. IPv6 goes out once by interface index. A
    /// unicast reply is sent only when the destination family matches.
    /// </summary>
    private async Task<bool> SendFamilyOnLinkAsync(
        Link link,
        byte[] packet,
        IPEndPoint? unicast,
        AddressFamily family,
        IPAddress? localHint,
        CancellationToken cancellation)
    {
        if (family == AddressFamily.InterNetwork)
        {
            if (v4 is null || !link.JoinedV4)
            {
                return false;
            }

            if (unicast is not null)
            {
                if (unicast.AddressFamily != AddressFamily.InterNetwork)
                {
                    return false;
                }

                IPAddress? source = link.PickJoinedSource(AddressFamily.InterNetwork, localHint);
                if (source is null)
                {
                    return false;
                }

                return await TransmitAsync(v4, packet, unicast, source, 0, cancellation).ConfigureAwait(false);
            }

            bool any = false;
            foreach (IPAddress source in link.JoinedSources(AddressFamily.InterNetwork))
            {
                if (await TransmitAsync(v4, packet, V4Destination(), source, 0, cancellation).ConfigureAwait(false))
                {
                    any = true;
                }
            }

            return any;
        }

        // IPv6 needs a joined membership and a positive interface index, since the index selects
        // both the scope and the outgoing interface.
        if (v6 is null || !link.JoinedV6 || link.Ipv6Index <= 0)
        {
            return false;
        }

        if (unicast is not null)
        {
            if (unicast.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            IPAddress? source = link.PickJoinedSource(AddressFamily.InterNetworkV6, localHint);
            if (source is null)
            {
                return false;
            }

            return await TransmitAsync(v6, packet, unicast, source, link.Ipv6Index, cancellation).ConfigureAwait(false);
        }

        IPEndPoint destination = V6Destination(link.Ipv6Index);
        // The chosen address only confirms that a joined IPv6 source exists, because TransmitAsync
        // selects the IPv6 interface by index.
        IPAddress? chosen = link.PickJoinedSource(AddressFamily.InterNetworkV6, localHint);
        if (chosen is null)
        {
            return false;
        }

        return await TransmitAsync(v6, packet, destination, chosen, link.Ipv6Index, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts the attempt, points the shared socket's outgoing multicast interface at this send's
    /// link, then sends. The interface is set on every send because one socket serves all links. It
    /// returns false on a short write or on a listed exception; other exceptions propagate.
    /// </summary>
    private async Task<bool> TransmitAsync(
        Socket socket,
        byte[] packet,
        IPEndPoint destination,
        IPAddress local,
        int ipv6Index,
        CancellationToken cancellation)
    {
        NoteAttempt();
        try
        {
            if (local.AddressFamily == AddressFamily.InterNetwork)
            {
                // IPv4 picks the outgoing interface by its local address bytes.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
            }
            else
            {
                // IPv6 picks the outgoing interface by index.
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, ipv6Index);
            }
        }
        catch (Exception exception)
            when (exception is SocketException or ObjectDisposedException or OperationCanceledException
                      or System.Net.NetworkInformation.NetworkInformationException)
        {
            NoteFailure("set_multicast_interface", exception);
            return false;
        }

        try
        {
            // A send that writes fewer bytes than the packet holds counts as a failure.
            int sent = await socket.SendToAsync(packet, SocketFlags.None, destination, cancellation).ConfigureAwait(false);
            if (sent == packet.Length)
            {
                return true;
            }

            NoteFailure("send_to", "short_write");
            return false;
        }
        catch (Exception exception)
            when (exception is SocketException or ObjectDisposedException or OperationCanceledException
                      or System.Net.NetworkInformation.NetworkInformationException)
        {
            NoteFailure("send_to", exception);
            return false;
        }
    }

    /// <summary>
    /// The snapshot is rebuilt on every attempt, so health reads see the count at once.
    /// </summary>
    private void NoteAttempt()
    {
        lock (gate)
        {
            transmitAttempts++;
            view = BuildSnapshot();
        }
    }

    private void NoteFailure(string stage, Exception error)
    {
        NoteFailure(stage, FailureCode(error));
    }

    /// <summary>
    /// Only the most recent failure is kept; each call overwrites the previous stage and code.
    /// </summary>
    private void NoteFailure(string stage, string code)
    {
        lock (gate)
        {
            lastFailureStage = stage;
            lastFailureCode = code;
            view = BuildSnapshot();
        }
    }

    /// <summary>
    /// A SocketException becomes the SocketError name, a slash and the native error code in
    /// invariant digits; any other exception becomes its type name.
    /// </summary>
    private static string FailureCode(Exception error)
    {
        if (error is SocketException socketException)
        {
            return socketException.SocketErrorCode.ToString() + "/"
                + socketException.NativeErrorCode.ToString(CultureInfo.InvariantCulture);
        }

        return error.GetType().Name;
    }

    private static IPEndPoint V4Destination() => new(MulticastV4, MulticastPort);

    /// <summary>
    /// The scope id on the group address pins the send to one interface; for example, index 7 gives
    /// the group scoped to interface 7.
    /// </summary>
    private static IPEndPoint V6Destination(int index) =>
        new(new IPAddress(MulticastV6.GetAddressBytes(), index), MulticastPort);

    /// <summary>
    /// Saves the token for later receive restarts; the Interlocked exchange makes the tick loop
    /// start only once.
    /// </summary>
    private void StartIo(CancellationToken cancellation)
    {
        ioToken = cancellation;
        if (Interlocked.Exchange(ref tickStarted, 1) == 0)
        {
            ObserveIo(TickLoopAsync(cancellation));
        }

        StartReceives();
    }

    /// <summary>
    /// Starts one receive loop per open socket that has none; DisposeSockets clears the flags so
    /// reopened sockets get fresh loops.
    /// </summary>
    private void StartReceives()
    {
        if (v4 is not null && !v4Receiving)
        {
            v4Receiving = true;
            ObserveReceive(ReceiveLoopAsync(v4, AddressFamily.InterNetwork, ioToken));
        }

        if (v6 is not null && !v6Receiving)
        {
            v6Receiving = true;
            ObserveReceive(ReceiveLoopAsync(v6, AddressFamily.InterNetworkV6, ioToken));
        }
    }

    /// <summary>
    /// The timer runs on the injected TimeProvider; each tick only queues a wake-up item, and the
    /// write fails silently after the channel completes.
    /// </summary>
    private async Task TickLoopAsync(CancellationToken cancellation)
    {
        using PeriodicTimer timer = new(TickPeriod, clock);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation).ConfigureAwait(false))
            {
                work.Writer.TryWrite(Work.Tick());
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Receives until cancellation or until the sockets are replaced. It copies each datagram out
    /// of the shared buffer and queues it with the interface index, destination address and socket
    /// generation from the packet information.
    /// </summary>
    private async Task ReceiveLoopAsync(Socket socket, AddressFamily family, CancellationToken cancellation)
    {
        // Captured once; every packet from this loop carries it, and the loop exits once the
        // counter moves on.
        int generation = Volatile.Read(ref socketGeneration);
        byte[] buffer = new byte[MaximumReceiveBytes];
        EndPoint remote = family == AddressFamily.InterNetwork
            ? new IPEndPoint(IPAddress.Any, 0)
            : new IPEndPoint(IPAddress.IPv6Any, 0);

        while (!cancellation.IsCancellationRequested)
        {
            if (Volatile.Read(ref socketGeneration) != generation)
            {
                return;
            }

            SocketReceiveMessageFromResult result;
            try
            {
                result = await socket.ReceiveMessageFromAsync(buffer.AsMemory(), SocketFlags.None, remote, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is ObjectDisposedException or OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // Only a failure on the current sockets raises the flag, so errors from a loop
                // that is being replaced do not tear down new sockets.
                if (Volatile.Read(ref socketGeneration) == generation)
                {
                    Interlocked.Exchange(ref receiverFailed, 1);
                }

                break;
            }

            int received = result.ReceivedBytes;
            // Datagrams shorter than the 12-byte DNS header are dropped.
            if (received < 12 || received > MaximumReceiveBytes)
            {
                continue;
            }

            if (result.RemoteEndPoint is not IPEndPoint endpoint)
            {
                continue;
            }

            // A copy is needed because the next receive overwrites the shared buffer.
            byte[] datagram = new byte[result.ReceivedBytes];
            Buffer.BlockCopy(buffer, 0, datagram, 0, result.ReceivedBytes);
            work.Writer.TryWrite(Work.Packet(
                datagram,
                result.ReceivedBytes,
                endpoint,
                result.PacketInformation.Address,
                family,
                result.PacketInformation.Interface,
                generation));
        }
    }

    /// <summary>
    /// Opens the sockets the bound listener needs. For example, an IPv4 listener gets only an IPv4
    /// socket, and an IPv6 dual-mode listener gets both. A failure on either disposes both; success
    /// bumps the socket generation.
    /// </summary>
    private bool TryOpenSockets(out string? refusal)
    {
        refusal = null;
        bool openV4 = boundFamily == AddressFamily.InterNetwork
            || (boundFamily == AddressFamily.InterNetworkV6 && dualMode);
        bool openV6 = boundFamily == AddressFamily.InterNetworkV6;

        Socket? first = null;
        Socket? second = null;
        try
        {
            if (openV4)
            {
                first = OpenMulticastSocket(AddressFamily.InterNetwork);
            }

            if (openV6)
            {
                second = OpenMulticastSocket(AddressFamily.InterNetworkV6);
            }
        }
        catch (SocketException)
        {
            first?.Dispose();
            second?.Dispose();
            refusal = "withrottle_discovery_socket_failed";
            return false;
        }

        // Reached when the bound family is neither IPv4 nor IPv6.
        if (first is null && second is null)
        {
            refusal = "withrottle_discovery_socket_failed";
            return false;
        }

        v4 = first;
        v6 = second;
        Interlocked.Increment(ref socketGeneration);
        return true;
    }

    /// <summary>
    /// Creates a UDP socket bound to the wildcard address on port 5353, with multicast TTL or hop
    /// limit 255 and packet information enabled so each receive reports its interface. The socket
    /// is disposed if any step throws.
    /// </summary>
    private static Socket OpenMulticastSocket(AddressFamily family)
    {
        Socket socket = new(family, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            try
            {
                // Requests non-exclusive use of the port; platforms that reject the setting are
                // ignored.
                socket.ExclusiveAddressUse = false;
            }
            catch (SocketException)
            {
            }

            if (family == AddressFamily.InterNetworkV6)
            {
                try
                {
                    // Keeps the IPv6 socket IPv6-only so IPv4 traffic arrives only on the IPv4
                    // socket.
                    socket.DualMode = false;
                }
                catch (SocketException)
                {
                }

                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, HopLimit);
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.PacketInformation, true);
            }
            else
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, HopLimit);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            }

            IPAddress wildcard = family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
            socket.Bind(new IPEndPoint(wildcard, MulticastPort));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Enumerates admitted interfaces and joins each one, storing the list even when no join
    /// succeeded; the refusal tells an empty enumeration apart from failed joins.
    /// </summary>
    private bool JoinEligibleLinks(out string? refusal)
    {
        refusal = null;
        List<Link> current = EnumerateLinks();
        if (current.Count == 0)
        {
            refusal = "withrottle_discovery_no_multicast_interface";
            return false;
        }

        int joined = 0;
        foreach (Link link in current)
        {
            if (JoinLink(link))
            {
                joined++;
            }
        }

        links = current;
        if (joined == 0)
        {
            refusal = "withrottle_discovery_socket_failed";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Brings links in line with a fresh enumeration. Unchanged, joined links on the current
    /// sockets keep their state, changed or vanished links that still hold publications are kept as
    /// they are until withdrawn, and the rest are left or joined anew. Afterwards both
    /// advertisements are rebased on all joined addresses.
    /// </summary>
    private Task ReconcileMembershipAsync()
    {
        List<Link> current = EnumerateLinks();
        int socketToken = Volatile.Read(ref socketGeneration);
        List<Link> retained = [];

        foreach (Link prior in links)
        {
            bool stillEnumerated = current.Any(row => row.Id == prior.Id);
            if (!stillEnumerated)
            {
                // A vanished link with publications is kept so its entries stay visible until
                // their goodbyes go out.
                if (publications.Any(row => row.LinkId == prior.Id))
                {
                    retained.Add(prior);
                }
                else
                {
                    LeaveLink(prior);
                }

                continue;
            }
        }

        foreach (Link link in current)
        {
            Link? prior = links.FirstOrDefault(row => row.Id == link.Id);
            bool hasPublications = prior is not null && publications.Any(row => row.LinkId == prior.Id);
            bool changed = prior is not null
                && (prior.Ipv4Index != link.Ipv4Index
                    || prior.Ipv6Index != link.Ipv6Index
                    || !AddressesEqual(prior.Addresses, link.Addresses));

            // The new form of the link is not joined yet; once its stale entries are withdrawn, a
            // later pass leaves the prior form and joins this one.
            if (hasPublications && changed)
            {
                // Exact goodbyes for this link stay on the prior socket set until withdrawal finishes.
                if (!retained.Contains(prior!))
                {
                    retained.Add(prior!);
                }

                continue;
            }

            // The fresh Link object inherits membership, sent records and progress, so an
            // unchanged interface is not probed again.
            if (prior is not null && !changed && prior.Joined && prior.SocketGeneration == socketToken)
            {
                link.TakeMembership(prior);
                retained.Add(link);
                continue;
            }

            if (prior is not null && !hasPublications)
            {
                LeaveLink(prior);
            }

            if (JoinLink(link))
            {
                retained.Add(link);
            }
        }

        links = retained;
        ImmutableArray<IPAddress> allJoined = AllJoinedAddresses();
        // Addresses are only replaced when some remain, so an empty join set never produces an
        // empty advertisement.
        if (candidate is not null && allJoined.Length > 0)
        {
            candidate = candidate.WithAddresses(allJoined);
        }

        if (published is not null && allJoined.Length > 0)
        {
            published = published.WithAddresses(allJoined);
        }

        CommitView();
        return Task.CompletedTask;
    }

    /// <summary>Joins each address family independently; one family may fail without the other.</summary>
    private bool JoinLink(Link link)
    {
        // IPv4 joins once per local address, each join naming that address as the interface; a
        // failed join skips only that address.
        if (v4 is not null)
        {
            foreach (IPAddress address in link.Addresses)
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                try
                {
                    v4.SetSocketOption(
                        SocketOptionLevel.IP,
                        SocketOptionName.AddMembership,
                        new MulticastOption(MulticastV4, address));
                    link.MarkJoined(address);
                }
                catch (SocketException)
                {
                }
            }
        }

        // IPv6 joins once per interface index; on success every IPv6 address of the link counts as
        // joined.
        if (v6 is not null && link.Ipv6Index > 0)
        {
            try
            {
                v6.SetSocketOption(
                    SocketOptionLevel.IPv6,
                    SocketOptionName.AddMembership,
                    new IPv6MulticastOption(MulticastV6, link.Ipv6Index));
                foreach (IPAddress address in link.Addresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        link.MarkJoined(address);
                    }
                }
            }
            catch (Exception exception)
                when (exception is SocketException or System.Net.NetworkInformation.NetworkInformationException)
            {
            }
        }

        // The socket generation is recorded only when at least one family joined.
        if (link.Joined)
        {
            link.AttachSockets(Volatile.Read(ref socketGeneration), clock.GetTimestamp());
        }

        return link.Joined;
    }

    /// <summary>
    /// Drops group membership for every joined IPv4 source and the IPv6 index, ignoring failures,
    /// then resets the link's join state and progress to generation 0.
    /// </summary>
    private void LeaveLink(Link link)
    {
        if (v4 is not null && link.JoinedV4)
        {
            foreach (IPAddress address in link.JoinedSources(AddressFamily.InterNetwork))
            {
                try
                {
                    v4.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(MulticastV4, address));
                }
                catch (SocketException)
                {
                }
            }
        }

        if (v6 is not null && link.JoinedV6 && link.Ipv6Index > 0)
        {
            try
            {
                v6.SetSocketOption(
                    SocketOptionLevel.IPv6,
                    SocketOptionName.DropMembership,
                    new IPv6MulticastOption(MulticastV6, link.Ipv6Index));
            }
            catch (Exception exception)
                when (exception is SocketException or System.Net.NetworkInformation.NetworkInformationException)
            {
            }
        }

        link.ClearMembership();
    }

    /// <summary>
    /// Builds links from the interfaces that WiThrottleDiscoveryInterfacePolicy admits, keeping
    /// only addresses that pass AddressEligible; an interface with no eligible address is left out.
    /// </summary>
    private List<Link> EnumerateLinks()
    {
        List<Link> rows = [];
        foreach (System.Net.NetworkInformation.NetworkInterface nic in WiThrottleDiscoveryInterfacePolicy.Admit(SafeInterfaces(), LinkFacts, advertiseOn))
        {
            int v4Index = TryInterfaceIndex(() => nic.GetIPProperties().GetIPv4Properties().Index);
            int v6Index = TryInterfaceIndex(() => nic.GetIPProperties().GetIPv6Properties().Index);
            List<IPAddress> eligible = new();
            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                // IPv6 link-local addresses are rebuilt with the interface's IPv6 index as scope,
                // so they compare and send with the right scope; without an index they are
                // skipped.
                if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal)
                {
                    if (v6Index <= 0)
                    {
                        continue;
                    }

                    address = new IPAddress(address.GetAddressBytes(), v6Index);
                }

                if (AddressEligible(unicast, address))
                {
                    eligible.Add(address);
                }
            }

            if (eligible.Count == 0)
            {
                continue;
            }

            rows.Add(new Link(nic.Id, v4Index, v6Index, eligible.ToArray().ToImmutableArray()));
        }

        return rows;
    }

    /// <summary>
    /// Zero stands for no index; FindLink and the IPv6 paths treat any index of 0 or less as
    /// absent.
    /// </summary>
    private static int TryInterfaceIndex(Func<int> read)
    {
        try
        {
            return read();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return 0;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    private bool AddressEligible(System.Net.NetworkInformation.UnicastIPAddressInformation unicast, IPAddress address)
    {
        if (address.IsIPv6Multicast || address.IsIPv4MappedToIPv6)
        {
            return false;
        }

        if (IPAddress.IsLoopback(address) || IsWildcard(address))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] bytes = address.GetAddressBytes();
            if (bytes is { Length: 4 } && bytes[0] == 169 && bytes[1] == 254)
            {
                return false;
            }
        }

        if (OperatingSystem.IsWindows()
            && unicast.DuplicateAddressDetectionState is System.Net.NetworkInformation.DuplicateAddressDetectionState.Tentative
                or System.Net.NetworkInformation.DuplicateAddressDetectionState.Duplicate)
        {
            return false;
        }

        if (boundFamily == AddressFamily.InterNetwork)
        {
            return address.AddressFamily == AddressFamily.InterNetwork && MatchesBound(address);
        }

        if (boundFamily == AddressFamily.InterNetworkV6)
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return MatchesBound(address);
            }

            return dualMode && address.AddressFamily == AddressFamily.InterNetwork && MatchesBound(address);
        }

        return false;
    }

    /// <summary>
    /// A wildcard bind matches every address. A scoped IPv6 bind needs the same bytes and scope.
    /// Otherwise equality is tried as is and with the candidate's scope removed; for example, a
    /// bind to fe80::1 without scope matches fe80::1%4.
    /// </summary>
    private bool MatchesBound(IPAddress address)
    {
        if (IsWildcard(boundAddress))
        {
            return true;
        }

        if (boundAddress.AddressFamily == AddressFamily.InterNetworkV6 && boundAddress.ScopeId != 0)
        {
            return address.AddressFamily == AddressFamily.InterNetworkV6
                && boundAddress.GetAddressBytes().AsSpan().SequenceEqual(address.GetAddressBytes())
                && boundAddress.ScopeId == address.ScopeId;
        }

        return boundAddress.Equals(address) || boundAddress.Equals(StripScope(address));
    }

    private static IPAddress StripScope(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || address.ScopeId == 0)
        {
            return address;
        }

        return new IPAddress(address.GetAddressBytes());
    }

    private bool IsLoopbackOnlyBind() => IPAddress.IsLoopback(boundAddress);

    /// <summary>
    /// Union of joined addresses across all links, deduplicated, in first-seen order.
    /// </summary>
    private ImmutableArray<IPAddress> AllJoinedAddresses()
    {
        List<IPAddress> unique = [];
        foreach (Link link in links)
        {
            foreach (IPAddress address in link.ParticipatingAddresses())
            {
                if (!unique.Contains(address))
                {
                    unique.Add(address);
                }
            }
        }

        return unique.ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Deduplicated and ordinally sorted so the snapshot lists endpoints the same way each time.
    /// </summary>
    private ImmutableArray<string> EndpointsFromPublications()
    {
        List<string> endpoints = new();
        foreach (WiThrottleDiscoveryPublication publication in publications)
        {
            foreach (string endpoint in publication.Endpoints)
            {
                if (!endpoints.Contains(endpoint, StringComparer.Ordinal))
                {
                    endpoints.Add(endpoint);
                }
            }
        }

        endpoints.Sort(StringComparer.Ordinal);
        return endpoints.ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Formats only the addresses of the given family, each paired with the advertised port, sorted
    /// ordinally.
    /// </summary>
    private static ImmutableArray<string> EndpointsOf(WiThrottleDiscoveryAdvertisement local, AddressFamily family)
    {
        List<string> endpoints = new();
        foreach (IPAddress address in local.Addresses)
        {
            if (address.AddressFamily != family)
            {
                continue;
            }

            endpoints.Add(WiThrottleListenerRuntime.FormatEndpoint(address, local.Port));
        }

        endpoints.Sort(StringComparer.Ordinal);
        return endpoints.ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Returns the first link joined for the family whose index matches; a non-positive index never
    /// matches.
    /// </summary>
    private Link? FindLink(AddressFamily family, int interfaceIndex)
    {
        if (interfaceIndex <= 0)
        {
            return null;
        }

        foreach (Link candidate in links)
        {
            if (family == AddressFamily.InterNetwork && candidate.JoinedV4 && candidate.Ipv4Index == interfaceIndex)
            {
                return candidate;
            }

            if (family == AddressFamily.InterNetworkV6 && candidate.JoinedV6 && candidate.Ipv6Index == interfaceIndex)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Order-sensitive: [a, b] and [b, a] differ here, which makes ReconcileMembershipAsync treat a
    /// reordered interface as changed.
    /// </summary>
    private static bool AddressesEqual(ImmutableArray<IPAddress> left, ImmutableArray<IPAddress> right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (int index = 0; index < left.Length; index++)
        {
            if (!left[index].Equals(right[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Order-insensitive: equal lengths and every left address found in the right one, so [a, b]
    /// equals [b, a].
    /// </summary>
    private static bool AddressSetsEqual(ImmutableArray<IPAddress> left, ImmutableArray<IPAddress> right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        foreach (IPAddress address in left)
        {
            if (!right.Contains(address))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The delay is measured from the current timestamp, not added to an existing deadline.
    /// </summary>
    private void Delay(TimeSpan span)
    {
        nextActionTimestamp = clock.GetTimestamp() + (long)(span.TotalSeconds * clock.TimestampFrequency);
    }

    /// <summary>
    /// A retired runtime accepts only Retired, and once stop was requested or withdrawal finished
    /// Advertised is refused; otherwise phase, reason and the withdrawn flag are replaced together.
    /// </summary>
    private void Publish(WiThrottleDiscoveryPhase next, string? token, bool withdrawn)
    {
        lock (gate)
        {
            if (retired && next != WiThrottleDiscoveryPhase.Retired)
            {
                return;
            }

            if ((stopRequested || withdrawalFinished) && next is WiThrottleDiscoveryPhase.Advertised)
            {
                return;
            }

            phase = next;
            reason = token;
            this.withdrawn = withdrawn;
            view = BuildSnapshot();
        }
    }

    private void CommitView()
    {
        lock (gate)
        {
            view = BuildSnapshot();
        }
    }

    /// <summary>
    /// Called under gate. The instance name prefers published, then candidate, then the current
    /// label joined with the service type text.
    /// </summary>
    private WiThrottleDiscoverySnapshot BuildSnapshot()
    {
        WiThrottleDiscoveryPhase currentPhase = phase;
        string? currentReason = reason;
        string instance = published?.Instance.ToString()
            ?? candidate?.Instance.ToString()
            ?? instanceLabel + "." + profile.ServiceTypeText;
        return new WiThrottleDiscoverySnapshot(
            currentPhase,
            currentReason,
            instance,
            boundPort,
            EndpointsFromPublications(),
            packetsSent,
            responsesSent,
            withdrawn)
        {
            TransmitAttempts = transmitAttempts,
            LastFailureStage = lastFailureStage,
            LastFailureCode = lastFailureCode,
        };
    }

    /// <summary>
    /// Tears down transport after a receive loop failed: it reports Unavailable, bumps the socket
    /// generation so queued packets and progress become stale, disposes the sockets, clears
    /// memberships and waits for the receive loops. Reopening is left to a tick at least 60 s
    /// later.
    /// </summary>
    private async Task HandleReceiverFailedAsync(CancellationToken cancellation)
    {
        if (retired || withdrawalFinished)
        {
            return;
        }

        // With no sockets the teardown already happened; the flag stays set until
        // RecoverTransportAsync reopens.
        if (v4 is null && v6 is null)
        {
            return;
        }

        Publish(WiThrottleDiscoveryPhase.Unavailable, "withrottle_discovery_socket_failed", false);
        Interlocked.Increment(ref socketGeneration);
        DisposeSockets();
        foreach (Link link in links)
        {
            link.ClearMembership();
        }

        await JoinReceivesAsync(cancellation).ConfigureAwait(false);
        PruneCompletedIo();
        Delay(RefreshPeriod);
    }

    /// <summary>
    /// Opens sockets only when both are closed, clearing the failure flag only after success and
    /// then starting receive loops with the saved token.
    /// </summary>
    private async Task RecoverTransportAsync(CancellationToken cancellation)
    {
        if (retired || stopRequested || withdrawalFinished)
        {
            return;
        }

        if (v4 is null && v6 is null)
        {
            if (!TryOpenSockets(out string? refusal))
            {
                Publish(WiThrottleDiscoveryPhase.Unavailable, refusal ?? "withrottle_discovery_socket_failed", false);
                Delay(RefreshPeriod);
                return;
            }

            Interlocked.Exchange(ref receiverFailed, 0);
            StartReceives();
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Receive loops are tracked in both lists: io for shutdown, receives for failure recovery.
    /// </summary>
    private void ObserveReceive(Task task)
    {
        ObserveIo(task);
        lock (gate)
        {
            receives.Add(task);
        }
    }

    /// <summary>
    /// Waits for the receive loops still running, ignores their faults, then removes every
    /// completed entry.
    /// </summary>
    private async Task JoinReceivesAsync(CancellationToken cancellation)
    {
        Task[] snapshot;
        lock (gate)
        {
            snapshot = receives.Where(row => !row.IsCompleted).ToArray();
        }

        if (snapshot.Length == 0)
        {
            return;
        }

        try
        {
            await Task.WhenAll(snapshot).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        lock (gate)
        {
            for (int index = receives.Count - 1; index >= 0; index--)
            {
                if (receives[index].IsCompleted)
                {
                    receives.RemoveAt(index);
                }
            }
        }
    }

    /// <summary>
    /// Keeps io from growing across repeated failure recoveries.
    /// </summary>
    private void PruneCompletedIo()
    {
        lock (gate)
        {
            for (int index = io.Count - 1; index >= 0; index--)
            {
                if (io[index].IsCompleted)
                {
                    io.RemoveAt(index);
                }
            }
        }
    }

    /// <summary>Track a background owned-socket task.</summary>
    private void ObserveIo(Task task)
    {
        lock (gate)
        {
            io.Add(task);
        }
    }

    /// <summary>Await owned socket and timer I/O until none remains.</summary>
    private async Task JoinIoAsync()
    {
        // Repeats because tasks may be added while an earlier batch is awaited.
        while (true)
        {
            Task[] pending;
            lock (gate)
            {
                pending = io.ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            try
            {
                await Task.WhenAll(pending).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            lock (gate)
            {
                foreach (Task task in pending)
                {
                    io.Remove(task);
                }

                if (io.Count == 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Nulling the fields lets RecoverTransportAsync reopen, and clearing the flags lets new
    /// receive loops start.
    /// </summary>
    private void DisposeSockets()
    {
        try
        {
            v4?.Dispose();
        }
        catch (Exception)
        {
        }

        try
        {
            v6?.Dispose();
        }
        catch (Exception)
        {
        }

        v4 = null;
        v6 = null;
        v4Receiving = false;
        v6Receiving = false;
    }

    /// <summary>
    /// An enumeration failure yields no interfaces, so no links and an Unavailable state follow.
    /// </summary>
    private static IEnumerable<System.Net.NetworkInformation.NetworkInterface> SafeInterfaces()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return [];
        }
    }

    /// <summary>
    /// The facts the interface policy decides on; operational status is reduced to whether it is
    /// Up.
    /// </summary>
    internal static WiThrottleDiscoveryLinkFacts LinkFacts(System.Net.NetworkInformation.NetworkInterface nic)
    {
        return new WiThrottleDiscoveryLinkFacts(
            nic.Id,
            nic.Name,
            nic.Description,
            nic.NetworkInterfaceType,
            nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
            nic.SupportsMulticast,
            CarriesDefaultRoute(nic));
    }

    /// <summary>
    /// True when any gateway is neither wildcard nor loopback; enumeration errors count as no
    /// default route.
    /// </summary>
    private static bool CarriesDefaultRoute(System.Net.NetworkInformation.NetworkInterface nic)
    {
        try
        {
            foreach (System.Net.NetworkInformation.GatewayIPAddressInformation gateway in
                     nic.GetIPProperties().GatewayAddresses)
            {
                IPAddress? address = gateway.Address;
                if (address is not null && !IsWildcard(address) && !IPAddress.IsLoopback(address))
                {
                    return true;
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }

        return false;
    }

    private static bool IsWildcard(IPAddress address)
        => IPAddress.Any.Equals(address) || IPAddress.IPv6Any.Equals(address);

    /// <summary>
    /// The Guid's N form is its 32 hex digits; attempt 1 is the stem, a hyphen and those digits,
    /// and later attempts add a hyphen and the attempt number, such as -2.
    /// </summary>
    private static string InstanceLabel(DnsSdServiceProfile profile, Guid id, int attempt)
    {
        string baseLabel = profile.InstanceStem + "-" + id.ToString("N");
        return attempt <= 1 ? baseLabel : baseLabel + "-" + attempt.ToString(CultureInfo.InvariantCulture);
    }

    private static string HostLabel(Guid id, int attempt)
    {
        // Uses the first 12 hex digits of the Guid, so two tenures sharing that prefix get the
        // same host label.
        string baseLabel = "rc-" + id.ToString("N")[..12];
        return attempt <= 1 ? baseLabel : baseLabel + "-" + attempt.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One admitted interface as enumerated, plus this runtime's group memberships, sent records
    /// and per-family probe and announce progress for it.
    /// </summary>
    private sealed class Link
    {
        internal List<IPAddress> Sent { get; } = [];

        internal WiThrottleDiscoveryFamilyProgress V4 { get; } = new();

        internal WiThrottleDiscoveryFamilyProgress V6 { get; } = new();

        internal Link(string id, int ipv4Index, int ipv6Index, ImmutableArray<IPAddress> addresses)
        {
            Id = id;
            Ipv4Index = ipv4Index;
            Ipv6Index = ipv6Index;
            Addresses = addresses;
        }

        internal string Id { get; }

        internal int Ipv4Index { get; }

        internal int Ipv6Index { get; }

        internal ImmutableArray<IPAddress> Addresses { get; }

        internal bool JoinedV4 { get; private set; }

        internal bool JoinedV6 { get; private set; }

        internal bool Joined => JoinedV4 || JoinedV6;

        internal int SocketGeneration { get; private set; }

        private readonly List<IPAddress> joinedSources = [];

        /// <summary>
        /// Any family other than IPv6 maps to the IPv4 progress.
        /// </summary>
        internal WiThrottleDiscoveryFamilyProgress Progress(AddressFamily family)
            => family == AddressFamily.InterNetworkV6 ? V6 : V4;

        /// <summary>
        /// Sets the family flag and records the address once; other families are ignored.
        /// </summary>
        internal void MarkJoined(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                JoinedV4 = true;
            }
            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                JoinedV6 = true;
            }
            else
            {
                return;
            }

            if (!joinedSources.Contains(address))
            {
                joinedSources.Add(address);
            }
        }

        internal bool HasJoined(IPAddress address) => joinedSources.Contains(address);

        internal IEnumerable<IPAddress> JoinedSources(AddressFamily family)
            => joinedSources.Where(row => row.AddressFamily == family);

        /// <summary>
        /// Joined sources of both families, in join order; these limit every probe, announcement
        /// and answer on the link.
        /// </summary>
        internal ImmutableArray<IPAddress> ParticipatingAddresses()
            => joinedSources.ToArray().ToImmutableArray();

        /// <summary>
        /// Prefers the hint when it is a joined source of the family, otherwise the first joined
        /// source of that family, or null.
        /// </summary>
        internal IPAddress? PickJoinedSource(AddressFamily family, IPAddress? hint)
        {
            if (hint is not null && hint.AddressFamily == family && joinedSources.Contains(hint))
            {
                return hint;
            }

            return joinedSources.FirstOrDefault(row => row.AddressFamily == family);
        }

        /// <summary>
        /// Copies everything from the prior object so an unchanged interface keeps its place in the
        /// probe and announce sequence.
        /// </summary>
        internal void TakeMembership(Link prior)
        {
            JoinedV4 = prior.JoinedV4;
            JoinedV6 = prior.JoinedV6;
            joinedSources.Clear();
            joinedSources.AddRange(prior.joinedSources);
            Sent.Clear();
            Sent.AddRange(prior.Sent);
            SocketGeneration = prior.SocketGeneration;
            V4.CopyFrom(prior.V4);
            V6.CopyFrom(prior.V6);
        }

        /// <summary>
        /// Restarts both families under the given sockets at the given start time; BeginProbe
        /// passes the jittered start.
        /// </summary>
        internal void ResetProgress(int sockets, long now)
        {
            SocketGeneration = sockets;
            V4.Reset(sockets, now);
            V6.Reset(sockets, now);
        }

        internal void AttachSockets(int sockets, long now)
        {
            SocketGeneration = sockets;
            V4.Bind(sockets, now);
            V6.Bind(sockets, now);
        }

        /// <summary>
        /// Generation 0 never equals a live socket generation, so the cleared link cannot answer or
        /// count as current.
        /// </summary>
        internal void ClearMembership()
        {
            JoinedV4 = false;
            JoinedV6 = false;
            joinedSources.Clear();
            SocketGeneration = 0;
            V4.Reset(0, 0);
            V6.Reset(0, 0);
        }

        /// <summary>
        /// Only joined addresses are recorded, each once.
        /// </summary>
        internal void MarkSent(IPAddress address)
        {
            if (!HasJoined(address))
            {
                return;
            }

            if (!Sent.Contains(address))
            {
                Sent.Add(address);
            }
        }

        internal void ClearSent()
        {
            Sent.Clear();
        }
    }

    private enum WorkKind
    {
        Packet,
        Tick,
        Stop,
    }

    /// <summary>
    /// One queued item; the packet fields are set only for Packet items.
    /// </summary>
    private sealed class Work
    {
        internal WorkKind Kind { get; init; }

        internal byte[]? Buffer { get; init; }

        internal int Length { get; init; }

        internal IPEndPoint? Remote { get; init; }

        internal IPAddress? Local { get; init; }

        internal AddressFamily Family { get; init; }

        internal int InterfaceIndex { get; init; }

        /// <summary>
        /// The socket generation of the receive loop that produced the item, compared against the
        /// current one before handling.
        /// </summary>
        internal int SocketGeneration { get; init; }

        internal static Work Packet(
            byte[] buffer,
            int length,
            IPEndPoint remote,
            IPAddress? local,
            AddressFamily family,
            int index,
            int socketGeneration)
        {
            return new Work
            {
                Kind = WorkKind.Packet,
                Buffer = buffer,
                Length = length,
                Remote = remote,
                Local = local,
                Family = family,
                InterfaceIndex = index,
                SocketGeneration = socketGeneration,
            };
        }

        internal static Work Tick()
        {
            return new Work { Kind = WorkKind.Tick };
        }

        internal static Work Stop()
        {
            return new Work { Kind = WorkKind.Stop };
        }
    }
}

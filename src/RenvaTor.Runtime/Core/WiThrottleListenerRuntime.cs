using System.Buffers;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

// Serves WiThrottle clients on top of the hosted owner: mounts one cab source, identifies each
// client with its own device identity, and grants addresses against the shared custody authority.
// It enforces protocol correctness; a session that disappears or overruns the heartbeat releases
// its dials first through its own cab.
//
// This listener never opens or closes a hardware link and never starts hardware. A source change
// abandons the previous source's custody and republishes every client. Track power stays a human
// operation: "PPA1" is refused, and "PPA0" asks the owner to stop the layout.
internal sealed partial class WiThrottleListenerRuntime {
    private readonly Guid connectionId;
    private readonly WiThrottleListenerOptions options;
    private readonly TimeProvider clock;
    private readonly WiThrottleCabInputHistory history;

    /// <summary>
    /// Rejects the empty Guid because the connection identity stamps every cab event and history
    /// reset; a zero identity could never be told apart from an unset one.
    /// </summary>
    internal WiThrottleListenerRuntime(
        Guid connectionId,
        WiThrottleListenerOptions options) {
        if (connectionId == Guid.Empty) {
            throw new InvalidDataException("withrottle_connection_identity_invalid");
        }

        ArgumentNullException.ThrowIfNull(options);
        // Zero disables the heartbeat sweep entirely; anything above an hour or below zero is
        // refused before any state is built.
        if (options.HeartbeatIntervalSeconds is < 0 or > 3600) {
            throw new InvalidDataException("withrottle_heartbeat_interval_invalid");
        }

        this.connectionId = connectionId;
        // The clock is resolved once here so every timestamp, sweep and session shares the same
        // TimeProvider; tests inject their own, production falls back to the system clock.
        this.options = options with {
            Clock = options.Clock ?? TimeProvider.System
        };
        clock = this.options.Clock;
        // History is sized from the original options; the copy made above only differs in its
        // clock.
        history = new WiThrottleCabInputHistory(options.MaximumEventHistory);
        connectionEpoch = Guid.NewGuid();
        // The first input tenure exists before any owner attaches, so ReadCabInput and the history
        // already agree on an epoch.
        BeginInputTenureLocked();
    }

    private readonly object gate = new();
    private readonly List<ClientSession> clients = [];
    private readonly List<Task> observed = [];
    private readonly CancellationTokenSource lifetime = new();
    private Socket? listener;
    private IPAddress? boundAddress;
    private AddressFamily boundFamily = AddressFamily.InterNetwork;
    private bool boundDualMode;
    private int boundPort;
    private WiThrottleListenerPhase phase;
    private string? reason;
    private Guid connectionEpoch;
    private Guid inputEpoch;
    private SourceTenureProof connectionProof = new();
    private SourceTenureProof inputProof = new();
    private IWiThrottleHostedOwner? owner;
    private HostedCabSourceHandle? source;
    private bool admitting = true;
    private bool listenerReleased;
    private bool ownerRetirementUnconfirmed;
    private bool socketsDrained;
    private int started;
    private long linesWritten;
    private long linesRead;
    private Task? acceptTask;
    private Task? maintenanceTask;
    private WiThrottleDiscoveryRuntime? discovery;
    private Task? discoveryTask;
    private CancellationTokenSource? discoveryLifetime;
    private WiThrottleDiscoverySnapshot? discoveryFinal;
    private bool discoveryClosed;
    private readonly SemaphoreSlim closeOnce = new(1, 1);

    internal Guid ConnectionId => connectionId;

    // Observe the foundation tenure. Throttle delivery additionally requires the listener phase,
    // an active listen endpoint, unreleased ownership, and an exactly attached owner plus its
    // source handle; restart, owner detachment, failure, retirement, and disposal retire these
    // proofs before any later replacement endpoint is valid.
    internal Guid ConnectionEpoch {
        get {
            lock (gate) {
                return connectionEpoch;
            }
        }
    }

    internal Guid InputEpoch {
        get {
            lock (gate) {
                return inputEpoch;
            }
        }
    }

    internal SourceTenureProof ConnectionProof {
        get {
            lock (gate) {
                return connectionProof;
            }
        }
    }

    internal SourceTenureProof InputProof {
        get {
            lock (gate) {
                return inputProof;
            }
        }
    }

    internal bool OwnerRetirementUnconfirmed {
        get {
            lock (gate) {
                return ownerRetirementUnconfirmed;
            }
        }
    }

    internal bool IsListening {
        get {
            lock (gate) {
                return phase == WiThrottleListenerPhase.Listening && listener is not null && !listenerReleased;
            }
        }
    }

    // The current owner's catalog captured under the listener gate, next to the identity of that
    // owner. The identity lets a client be moved only when its own owner is unchanged. A broken
    // owner must not take the listener down.
    private readonly struct CatalogOrigin(
        IWiThrottleHostedOwner? owner,
        HostedCabSourceHandle? source,
        long epoch,
        long sequence) {
        internal IWiThrottleHostedOwner? Owner { get; } = owner;
        internal HostedCabSourceHandle? Source { get; } = source;
        internal long Epoch { get; } = epoch;
        internal long Sequence { get; } = sequence;
    }

    private CatalogOrigin BeginCatalogCapture() {
        lock (gate) {
            return BeginCatalogCaptureLocked();
        }
    }

    /// <summary>
    /// The sequence increments under the gate, so two captures never share a number and
    /// CommitCatalog can order them strictly.
    /// </summary>
    private CatalogOrigin BeginCatalogCaptureLocked() =>
        new(owner, source, catalogEpoch, ++catalogCaptureSequence);

    /// <summary>
    /// Epoch is compared too: an attach or detach bumps catalogEpoch even when the owner reference
    /// happens to be reused.
    /// </summary>
    private bool OriginStillLocked(CatalogOrigin origin) =>
        ReferenceEquals(origin.Owner, owner) &&
        ReferenceEquals(origin.Source, source) &&
        origin.Epoch == catalogEpoch;

    /// <summary>
    /// Any exception from the owner becomes the Unavailable catalog, so a broken owner degrades
    /// clients to an empty view instead of faulting the sweep.
    /// </summary>
    private static WiThrottleHostedCatalog CaptureCatalogOrUnavailable(IWiThrottleHostedOwner? capturedOwner) {
        if (capturedOwner is null) {
            return WiThrottleHostedCatalog.Unavailable;
        }

        try {
            return capturedOwner.CaptureHostedCatalog();
        }
        catch (Exception) {
            return WiThrottleHostedCatalog.Unavailable;
        }
    }

    private enum CatalogPublishKind {
        Greeting,
        Live,
        Power
    }

    // Clients converge on every accepted layout change without polling: each tick compares the
    // catalog cheaply and publishes only what changed, and this loop stops with the listener.
    private async Task MaintenanceLoopAsync(CancellationToken cancellation) {
        // At 50 ms per tick, every 20th tick runs the sweeps, so identity and heartbeat checks
        // happen about once a second while catalog changes go out within 50 ms.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        var ticks = 0;
        try {
            while (await timer.WaitForNextTickAsync(cancellation).ConfigureAwait(false)) {
                ticks++;
                if (ticks % 20 == 0) {
                    SweepUnnegotiatedClients();
                    SweepHeartbeats();
                }

                PublishLiveCatalog();
                // Confirmed state is published after the catalog on the same tick, so a roster
                // change reaches a client before state lines for it.
                await PublishConfirmedStateAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        }
    }

    internal static long LiveCatalogPublishesForTests => Interlocked.Read(ref livePublishes);
    private static long livePublishes;

    private long catalogEpoch;
    private long catalogCaptureSequence;
    /// <summary>
    /// The only speed step mode this host confirms; any other requested mode is answered with this
    /// one.
    /// </summary>
    private const int SpeedStepMode128 = 1;
    /// <summary>
    /// Example: with a 10 second interval, a client that lost its heartbeat is closed after 40
    /// seconds of silence.
    /// </summary>
    private const int HeartbeatLostCloseIntervals = 4;

    // A newcomer learns the track power state too, and a throttle that logs in after the layout is
    // on must not believe the layout is off until somebody touches it.
    private void EnqueueGreeting(ClientSession session) {
        try {
            var origin = BeginCatalogCapture();
            CommitCatalog(session, origin, CaptureCatalogOrUnavailable(origin.Owner), CatalogPublishKind.Greeting);
        }
        catch (Exception) {
            return;
        }
    }

    // One port serves every room on the layout: every session is walked on the same tick, and a
    // client that is not yet eligible is simply refused by its own commit. A layout change reaches
    // every throttle in the room without anybody pressing a button first.
    private void PublishLiveCatalog() {
        try {
            CatalogOrigin origin;
            ClientSession[] eligible;
            lock (gate) {
                // The session array is copied under the gate so the walk below runs without it;
                // sessions added later get their own greeting.
                eligible = clients.ToArray();
                if (eligible.Length == 0) {
                    return;
                }

                origin = BeginCatalogCaptureLocked();
            }

            var catalog = CaptureCatalogOrUnavailable(origin.Owner);
            foreach (var session in eligible) {
                CommitCatalog(session, origin, catalog, CatalogPublishKind.Live);
            }

            // Counted even when every commit was refused; tests read this as "a publish pass ran",
            // not "a line was sent".
            Interlocked.Increment(ref livePublishes);
        }
        catch (Exception) {
            return;
        }
    }

    /// <summary>
    /// Used after a detach: the origin was captured under the same gate that cleared the owner, so
    /// these commits win over any older capture still in flight.
    /// </summary>
    private void PublishDetachedCatalog(ClientSession[] sessions, CatalogOrigin origin) {
        foreach (var session in sessions) {
            CommitCatalog(session, origin, WiThrottleHostedCatalog.Unavailable, CatalogPublishKind.Live);
        }
    }

    private void PublishObservedPower(ClientSession session) {
        lock (session.Gate) {
            if (session.IsClosing) {
                return;
            }

            // Set before the capture so that, if this commit loses the race, the next live commit
            // still sends the missing PPA line.
            session.PendingPowerResponse = true;
        }

        try {
            var origin = BeginCatalogCapture();
            CommitCatalog(session, origin, CaptureCatalogOrUnavailable(origin.Owner), CatalogPublishKind.Power);
        }
        catch (Exception) {
            return;
        }
    }

    private void CommitCatalog(
        ClientSession session,
        CatalogOrigin origin,
        WiThrottleHostedCatalog catalog,
        CatalogPublishKind kind) {
        var greeting = false;
        var expectedGreeted = false;
        var expectedCatalog = false;
        long expectedEpoch = 0;
        long expectedSequence = 0;
        var pendingPower = false;
        WiThrottleHostedCatalog? expectedPrevious = null;
        List<string> lines;
        // A power commit sends only the PPA line and leaves the rest of the client's remembered
        // catalog untouched.
        if (kind == CatalogPublishKind.Power) {
            lines = [WiThrottleProtocol.MakePowerLine(catalog.Power)];
        }
        else if (kind == CatalogPublishKind.Greeting) {
            greeting = true;
            lines = BuildGreetingLines(catalog);
        }
        else {
            // Live commits snapshot what the session last saw so the diff below can be rechecked
            // under both gates before anything is written.
            lock (session.Gate) {
                if (session.IsClosing) {
                    return;
                }

                expectedCatalog = true;
                expectedGreeted = session.Greeted;
                expectedPrevious = session.Catalog;
                expectedEpoch = session.CatalogEpoch;
                expectedSequence = session.CatalogSequence;
                pendingPower = session.PendingPowerResponse;
            }

            // A pending power flag makes the next otherwise-unchanged snapshot send the one missing
            // PPA line, and a first catalog commit upgrades to the complete greeting.
            greeting = !expectedGreeted;
            lines = greeting
                ? BuildGreetingLines(catalog)
                : BuildLiveLines(
                    expectedPrevious,
                    catalog,
                    expectedPrevious is null || expectedEpoch != origin.Epoch,
                    pendingPower);
        }

        var oversized = false;
        var kickReads = false;
        lock (session.Gate) {
            // Lock order is session gate, then listener gate; every place that takes both must
            // keep this order or it can deadlock.
            lock (gate) {
                // Stale captures may only write their own strictly newer sequence.
                if (!OriginStillLocked(origin) || session.IsClosing ||
                    origin.Sequence <= session.CatalogSequence) {
                    return;
                }

                if (expectedCatalog) {
                    // Any change to the session since the snapshot means the diff was computed
                    // against the wrong baseline, so this commit is dropped and a later tick
                    // retries.
                    if (session.Greeted != expectedGreeted ||
                        session.CatalogEpoch != expectedEpoch ||
                        session.CatalogSequence != expectedSequence ||
                        !ReferenceEquals(session.Catalog, expectedPrevious)) {
                        return;
                    }
                }
                else if (kind == CatalogPublishKind.Power) {
                    if (!session.Greeted) {
                        return;
                    }
                }
                else if (greeting == session.Greeted) {
                    return;
                }

                // A power response still owed rides along with whatever lines this commit sends,
                // instead of waiting for an unchanged catalog.
                if (session.PendingPowerResponse && !HasPowerLine(lines)) {
                    lines.Add(WiThrottleProtocol.MakePowerLine(catalog.Power));
                }

                var previousOverflow = session.Overflow;
                // powerQueued is only true if the PPA line itself made it into the queue before
                // any overflow.
                var overflowed = WriteOutboundLinesLocked(session, lines, out var powerQueued);
                if (powerQueued) {
                    session.PendingPowerResponse = false;
                }

                if (!overflowed) {
                    // Commit proofs only after the bounded queue accepted every line.
                    session.CatalogSequence = origin.Sequence;
                    if (kind == CatalogPublishKind.Power) {
                        if (session.Catalog is { } current) {
                            // A session without a stored catalog keeps none; power alone does not
                            // count as having been greeted.
                            session.Catalog = current with { Power = catalog.Power };
                        }
                    }
                    else {
                        session.Catalog = catalog;
                        session.CatalogEpoch = origin.Epoch;
                        session.Greeted = true;
                        // Reads start only after the first full greeting is queued, so no command
                        // is handled before the client has seen the roster.
                        kickReads = !session.ReadsStarted;
                    }
                }

                // Only the commit that turned Overflow on requests the close, so a flood of failed
                // commits closes the session once.
                oversized = session.Overflow && !previousOverflow;
            }
        }

        if (oversized) {
            // The queue is bounded; overflow is a closing condition, not a reason to block the
            // maintenance sweep or a handler under the process-wide gate.
            RequestClose(session);
        }

        if (kickReads) {
            StartProtocolReads(session);
        }
    }

    // Start the two protocol tasks together, exactly once, and only after the greeting is out.
    // Scheduling the process loop first matters: a client can close immediately, and the reader
    // feeds the bounded inbound queue the process loop drains. The task fields are written under
    // the session gate every closer acquires. Task.Run can only fail on a synchronous scheduling
    // refusal, which closes the session and is rethrown.
    private void StartProtocolReads(ClientSession session) {
        lock (session.Gate) {
            if (session.IsClosing || !session.Greeted || session.ReadsStarted) {
                return;
            }

            session.ReadsStarted = true;
        }

        Task? readTask = null;
        Task? processTask = null;
        try {
            // If the second Task.Run throws, processTask is already running and is observed in the
            // catch below so it is not orphaned.
            processTask = Task.Run(() => ProcessLoopAsync(session, session.Io));
            readTask = Task.Run(() => ReadLoopAsync(session, session.Io));
        }
        catch (Exception) {
            lock (session.Gate) {
                // Resetting the flag keeps the state honest for the closing session; the close
                // requested next stops any retry.
                session.ReadsStarted = false;
            }

            RequestClose(session);
            if (processTask is not null) {
                Observe(processTask);
            }

            if (readTask is not null) {
                Observe(readTask);
            }

            throw;
        }

        lock (session.Gate) {
            session.ReadTask = readTask;
            session.ProcessTask = processTask;
        }

        Observe(processTask);
        Observe(readTask);
    }

    // Every outbound line is queued under the session gate, whether it arrives through the
    // greeting, the poller, a client's command, or a dial's release.
    private bool WriteOutboundLinesLocked(ClientSession session, List<string> lines, out bool powerQueued) {
        powerQueued = false;
        foreach (var line in lines) {
            // Stops at the first refused line; lines after it are never queued, so a partial batch
            // is followed by a close.
            if (WriteOutboundLocked(session, line)) {
                return true;
            }

            if (HasPowerLine(line)) {
                powerQueued = true;
            }
        }

        return false;
    }

    private static bool HasPowerLine(List<string> lines) {
        foreach (var line in lines) {
            if (HasPowerLine(line)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ordinal prefix match: any line starting with PPA counts as the power line.
    /// </summary>
    private static bool HasPowerLine(string line) => line.StartsWith("PPA", StringComparison.Ordinal);

    private List<string> BuildGreetingLines(WiThrottleHostedCatalog catalog) {
        // Twelve covers the fixed lines plus the optional clock and heartbeat lines; consist lines
        // are added on top of that.
        var lines = new List<string>(12 + catalog.Consists.Length) {
            WiThrottleProtocol.MakeVersionLine(),
            WiThrottleProtocol.MakeServerTypeLine("RenvaTor"),
            WiThrottleProtocol.MakeServerDescriptionLine("RenvaTor"),
            WiThrottleProtocol.MakeRosterLine(catalog.Roster),
            WiThrottleProtocol.MakePowerLine(catalog.Power),
            WiThrottleProtocol.MakeTurnoutTitleLine(),
            WiThrottleProtocol.MakeTurnoutListLine(catalog.Turnouts),
            WiThrottleProtocol.MakeRouteTitleLine(),
            WiThrottleProtocol.MakeRouteListLine(catalog.Routes),
            WiThrottleProtocol.MakeConsistCountLine(catalog.Consists.Length)
        };

        foreach (var consist in catalog.Consists) {
            lines.Add(WiThrottleProtocol.MakeConsistLine(consist));
        }

        var fastClock = catalog.FastClock;
        if (fastClock is not null) {
            // Asserted after the consist lines: the client creates its consist entries as rows of
            // the roster list, and a state line must find them already where they belong.
            lines.Add(WiThrottleProtocol.MakeFastClockLine(fastClock));
        }

        // The heartbeat line goes last; a zero interval is still announced.
        lines.Add(WiThrottleProtocol.MakeHeartbeatIntervalLine(options.HeartbeatIntervalSeconds));
        return lines;
    }

    // A client that is already holding addresses must never be sent the greeting a second time, so
    // membership changes travel as the line that announces them. The rosters are compared member by
    // member rather than by count, so a rename still travels.
    private static List<string> BuildLiveLines(
        WiThrottleHostedCatalog? previous,
        WiThrottleHostedCatalog catalog,
        bool force,
        bool pendingPower) {
        var lines = new List<string>();
        // A null previous catalog means this client never got a live baseline, so every section is
        // sent in full.
        if (force || previous is null || !SameRoster(previous.Roster, catalog.Roster)) {
            lines.Add(WiThrottleProtocol.MakeRosterLine(catalog.Roster));
        }

        if (force || pendingPower || previous is null || previous.Power != catalog.Power) {
            lines.Add(WiThrottleProtocol.MakePowerLine(catalog.Power));
        }

        if (force || previous is null || !SameTurnoutMembership(previous.Turnouts, catalog.Turnouts)) {
            lines.Add(WiThrottleProtocol.MakeTurnoutListLine(catalog.Turnouts));
        }
        else {
            // Membership was just proven equal, so both arrays have the same length and order and
            // index pairing is valid.
            for (var index = 0; index < catalog.Turnouts.Length; index++) {
                if (previous.Turnouts[index].State != catalog.Turnouts[index].State) {
                    lines.Add(WiThrottleProtocol.MakeTurnoutNotification(
                        catalog.Turnouts[index].State,
                        catalog.Turnouts[index].SystemName));
                }
            }
        }

        if (force || previous is null || !SameRouteMembership(previous.Routes, catalog.Routes)) {
            lines.Add(WiThrottleProtocol.MakeRouteListLine(catalog.Routes));
        }
        else {
            for (var index = 0; index < catalog.Routes.Length; index++) {
                if (previous.Routes[index].State != catalog.Routes[index].State) {
                    lines.Add(WiThrottleProtocol.MakeRouteNotification(
                        catalog.Routes[index].State,
                        catalog.Routes[index].SystemName));
                }
            }
        }

        if (force || previous is null || !SameConsists(previous.Consists, catalog.Consists)) {
            lines.Add(WiThrottleProtocol.MakeConsistCountLine(catalog.Consists.Length));
            foreach (var consist in catalog.Consists) {
                lines.Add(WiThrottleProtocol.MakeConsistLine(consist));
            }
        }

        // The fast clock travels with every forced refresh and whenever its revision or rate
        // changed while it stays declared.
        var fastClock = catalog.FastClock;
        if (fastClock is not null
            && (force || previous?.FastClock is not { } priorClock
                || priorClock.Revision != fastClock.Revision
                || priorClock.Rate != fastClock.Rate)) {
            lines.Add(WiThrottleProtocol.MakeFastClockLine(fastClock));
        }

        return lines;
    }

    private static bool SameRoster(ImmutableArray<WiThrottleRosterEntry> left, ImmutableArray<WiThrottleRosterEntry> right) {
        // Names, short addresses and the long flag are compared in order, so a reorder also counts
        // as a change.
        if (left.Length != right.Length) {
            return false;
        }

        for (var index = 0; index < left.Length; index++) {
            if (left[index].Name != right[index].Name ||
                left[index].Address != right[index].Address ||
                left[index].LongAddress != right[index].LongAddress) {
                return false;
            }
        }

        return true;
    }

    private static bool SameConsists(ImmutableArray<WiThrottleConsistEntry> left, ImmutableArray<WiThrottleConsistEntry> right) {
        if (left.Length != right.Length) {
            return false;
        }

        for (var index = 0; index < left.Length; index++) {
            if (left[index].Address != right[index].Address ||
                left[index].LongAddress != right[index].LongAddress ||
                left[index].ConsistId != right[index].ConsistId ||
                !SameConsistMembers(left[index].Members, right[index].Members)) {
                return false;
            }
        }

        return true;
    }

    // Every member is covered, facing included, so a reversing swap must travel even when the
    // front member and the count are unchanged.
    private static bool SameConsistMembers(IReadOnlyList<WiThrottleConsistMemberEntry>? left, IReadOnlyList<WiThrottleConsistMemberEntry>? right) {
        // A null member list is treated as empty, so null and empty never differ.
        left ??= [];
        right ??= [];
        if (left.Count != right.Count) {
            return false;
        }

        for (var index = 0; index < left.Count; index++) {
            if (left[index].Address != right[index].Address ||
                left[index].LongAddress != right[index].LongAddress ||
                left[index].FacingForward != right[index].FacingForward) {
                return false;
            }
        }

        return true;
    }

    private static bool SameTurnoutMembership(ImmutableArray<WiThrottleTurnoutEntry> left, ImmutableArray<WiThrottleTurnoutEntry> right) {
        if (left.Length != right.Length) {
            return false;
        }

        for (var index = 0; index < left.Length; index++) {
            // Only identity fields are compared; a state change alone sends a per-turnout
            // notification instead of the whole list.
            if (left[index].SystemName != right[index].SystemName || left[index].UserName != right[index].UserName) {
                return false;
            }
        }

        return true;
    }

    private static bool SameRouteMembership(ImmutableArray<WiThrottleRouteEntry> left, ImmutableArray<WiThrottleRouteEntry> right) {
        if (left.Length != right.Length) {
            return false;
        }

        for (var index = 0; index < left.Length; index++) {
            if (left[index].SystemName != right[index].SystemName || left[index].UserName != right[index].UserName) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The same three conditions IsListening checks, for callers that already hold the gate.
    /// </summary>
    private bool NetworkOpenLocked() => phase == WiThrottleListenerPhase.Listening && listener is not null && !listenerReleased;

    // Splits the socket's bytes into lines. Every complete line refreshes liveness and is queued for
    // the process loop with the inbound origin captured at framing; a framing fault, an overlong
    // unterminated line, or a full inbound queue closes the session.
    private async Task ReadLoopAsync(ClientSession session, CancellationToken cancellation) {
        // The pooled buffer may be larger than requested; reads are capped at ReceiveChunkBytes so
        // the framing limits stay exact.
        var buffer = ArrayPool<byte>.Shared.Rent(options.ReceiveChunkBytes);
        try {
            while (!cancellation.IsCancellationRequested && !session.IsClosing) {
                int received;
                try {
                    received = await session.Socket.ReceiveAsync(buffer.AsMemory(0, options.ReceiveChunkBytes), cancellation)
                        .ConfigureAwait(false);
                }
                catch (Exception error) when (error is ObjectDisposedException or SocketException or OperationCanceledException) {
                    RequestClose(session);
                    break;
                }

                // Zero bytes means the peer closed its half of the connection.
                if (received == 0) {
                    RequestClose(session);
                    break;
                }

                try {
                    session.Framing.Write(buffer, 0, received);
                }
                catch (IOException) {
                    RequestClose(session);
                    break;
                }

                var closed = false;
                // Every complete line in the buffer is drained before the next receive, so one
                // chunk carrying many lines is fully processed.
                while (TryExtractLine(session, out var line, out var framingFault)) {
                    if (framingFault is not null) {
                        // An empty fault text closes silently; a non-empty one is sent as an alert
                        // first.
                        if (framingFault.Length != 0) {
                            RefuseToClient(session, framingFault, "");
                        }

                        RequestClose(session);
                        closed = true;
                        break;
                    }

                    // Even a blank line counts as activity, so a bare newline keeps a heartbeat
                    // alive.
                    session.NoteActivity(clock);
                    if (line.Length == 0) {
                        continue;
                    }

                    // The origin is captured at framing, not at processing, so a line read before
                    // an owner change is later recognised as stale.
                    var origin = CaptureInboundOrigin();
                    lock (gate) {
                        linesRead++;
                    }

                    // The plus one counts the line terminator, matching the byte accounting on the
                    // outbound side.
                    if (!TryEnqueueInbound(session, new InboundProtocolFrame(line, Utf8.GetByteCount(line) + 1, origin))) {
                        RequestClose(session);
                        closed = true;
                        break;
                    }
                }

                if (closed) {
                    break;
                }

                // Checked after extraction, so only the unterminated tail remains in the buffer
                // when its length is compared.
                if (session.Framing.Length > options.MaximumUnterminatedLineBytes) {
                    RefuseToClient(session, "withrottle_unterminated_line_exceeded", "");
                    RequestClose(session);
                    break;
                }
            }
        }
        finally {
            ArrayPool<byte>.Shared.Return(buffer);
            RequestClose(session);
            // Passing true retires the hosted client; every read loop exit therefore releases the
            // cab custody it held.
            await CloseClientAsync(session, true).ConfigureAwait(false);
        }
    }

    // Runs the queued frames one at a time through the session's operation gate. A handler that
    // fails closes the session instead of leaving it half served.
    private async Task ProcessLoopAsync(ClientSession session, CancellationToken cancellation) {
        try {
            await foreach (var frame in session.Inbound.Reader.ReadAllAsync(cancellation).ConfigureAwait(false)) {
                lock (session.Gate) {
                    // Clamped at zero so an accounting slip can never make the inbound budget
                    // negative and admit more than the cap.
                    session.InboundQueuedBytes = Math.Max(0, session.InboundQueuedBytes - frame.ByteSize);
                }

                // Frames still queued after a close are drained but not handled.
                if (session.IsClosing) {
                    continue;
                }

                try {
                    await RunClientOperationAsync(session, () => HandleQueuedFrameAsync(session, frame)).ConfigureAwait(false);
                }
                catch (Exception) {
                    RequestClose(session);
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        }
        catch (Exception) {
            RequestClose(session);
        }
        finally {
            RequestClose(session);
        }
    }

    private void EnqueueLine(ClientSession session, string line) {
        if (session.IsClosing) {
            return;
        }

        bool oversized;
        lock (session.Gate) {
            // An overflowed session takes no more lines; its close is already in flight.
            if (session.IsClosing || session.Overflow) {
                return;
            }

            oversized = WriteOutboundLocked(session, line);
        }

        if (oversized) {
            // A client that cannot keep up is closed, never given an unbounded queue, and closing
            // never waits inside the process-wide gate.
            RequestClose(session);
        }
    }

    // Protocol handling does not await inside the one process-wide gate. A bounded handler inbox
    // receives the framed lines in order, each carrying the inbound origin captured at framing.
    private bool TryEnqueueInbound(ClientSession session, InboundProtocolFrame frame) {
        lock (session.Gate) {
            if (session.IsClosing || session.Overflow) {
                return false;
            }

            // Two limits apply: the byte budget and the channel's line capacity. Either one
            // failing marks overflow and closes the session.
            if (session.InboundQueuedBytes + frame.ByteSize > options.MaximumQueuedReceiveBytes ||
                !session.Inbound.Writer.TryWrite(frame)) {
                session.Overflow = true;
                return false;
            }

            session.InboundQueuedBytes += frame.ByteSize;
            return true;
        }
    }

    // A frame whose inbound origin went stale still carries the session-level commands; anything
    // that would touch custody, and any malformed line, is dropped.
    private async Task HandleQueuedFrameAsync(ClientSession session, InboundProtocolFrame frame) {
        static bool SessionScoped(WiThrottleProtocolCommandKind kind) => kind is WiThrottleProtocolCommandKind.DeviceName
            or WiThrottleProtocolCommandKind.DeviceId
            or WiThrottleProtocolCommandKind.Quit
            or WiThrottleProtocolCommandKind.Heartbeat
            or WiThrottleProtocolCommandKind.HeartbeatEnable
            or WiThrottleProtocolCommandKind.HeartbeatDisable;

        // A stale frame is parsed only to decide whether it is session-level; malformed stale
        // lines are dropped silently, not answered.
        if (!InboundOriginCurrent(frame.Origin)) {
            var command = WiThrottleProtocol.ParseClientLine(frame.Text);
            if (command.RefusalReason.Length != 0 || !SessionScoped(command.Kind)) {
                return;
            }
        }

        await HandleLineAsync(session, frame).ConfigureAwait(false);
    }

    private bool WriteOutboundLocked(ClientSession session, string line) {
        if (session.IsClosing || session.Overflow) {
            return true;
        }

        // Example: "PPA1" is 4 UTF-8 bytes plus 1 for the newline, so 5 bytes count against
        // MaximumQueuedSendBytes.
        var byteCount = Utf8.GetByteCount(line) + 1;
        if (session.QueuedBytes + byteCount > options.MaximumQueuedSendBytes ||
            !session.Outbound.Writer.TryWrite(line)) {
            session.Overflow = true;
            return true;
        }

        session.QueuedBytes += byteCount;
        return false;
    }

    private void RequestClose(ClientSession session) {
        lock (session.Gate) {
            // Withdraw the panel grants of the current or retiring client first, so no later
            // operation on this session can use them.
            (session.Handle ?? session.RetirementHandle)?.PanelGrants.Close();
        }

        // WindingDown makes IsClosing true at once, before the slower CloseClientAsync sets
        // Closed.
        Volatile.Write(ref session.WindingDown, 1);
        session.Inbound.Writer.TryComplete();
        session.Outbound.Writer.TryComplete();
        CloseSocket(session.Socket);
    }

    // Publish closing and drain exactly once. The first closer captures the hosted client and
    // starts its retirement; every later closer waits for that same retirement instead of starting
    // a second one.
    private async Task CloseClientAsync(ClientSession session, bool retireOwnerClient) {
        // Only the first caller does the capture and retirement; later callers skip straight to
        // waiting on the shared Retirement task.
        if (Interlocked.Exchange(ref session.Closed, 1) == 0) {
            IWiThrottleHostedOwner? capturedOwner;
            HostedCabSourceHandle? capturedSource;
            HostedCabClientHandle? capturedHandle;
            lock (session.Gate) {
                // The Retirement fields are read as a fallback so a second close after a partial
                // one still finds the handle to retire.
                capturedHandle = session.Handle ?? session.RetirementHandle;
                capturedOwner = session.BoundOwner ?? session.RetirementOwner;
                capturedSource = session.BoundSource ?? session.RetirementSource;
                // Withdraw the panel grants first. This does not stop a train; the hosted client
                // retirement remains the only release.
                capturedHandle?.PanelGrants.Close();
                session.Handle = null;
                session.BoundOwner = null;
                session.BoundSource = null;
            }

            lock (gate) {
                // Removing from the registry first stops sweeps and publishers from picking this
                // session up again.
                clients.Remove(session);
            }

            lock (session.Gate) {
                // The captured identity is parked in the Retirement fields so RequestClose and
                // later closers can still close its grants.
                session.RetirementOwner = capturedOwner;
                session.RetirementSource = capturedSource;
                session.RetirementHandle = capturedHandle;
            }
            session.Inbound.Writer.TryComplete();
            session.Outbound.Writer.TryComplete();
            CloseSocket(session.Socket);
            // All three must be present; an unbound session has no hosted client to retire.
            if (retireOwnerClient && capturedOwner is not null && capturedSource is not null && capturedHandle is not null) {
                session.Retirement = RetireCapturedClientAsync(capturedOwner, capturedSource, capturedHandle);
                Observe(session.Retirement);
            }
        }

        try {
            var retirement = session.Retirement;
            if (retirement is not null && retirement != Task.CompletedTask) {
                await retirement.ConfigureAwait(false);
            }
        }
        catch (Exception) {
            // A failed retirement is recorded by the retirement itself.
        }
        try {
            var write = session.WriteTask;
            // Waits for any writer still flushing so the session's send side has finished before
            // the close returns.
            if (write is not null && !write.IsCompleted) {
                await write.ConfigureAwait(false);
            }
        }
        catch (Exception) {
        }
    }

    private async Task RetireCapturedClientAsync(
        IWiThrottleHostedOwner capturedOwner,
        HostedCabSourceHandle capturedSource,
        HostedCabClientHandle capturedHandle
    ) {
        try {
            var result = await capturedOwner.RetireHostedCabClientAsync(capturedSource, capturedHandle)
                .ConfigureAwait(false);
            // A refused retirement does not throw; only the listener reason records it, and the
            // session still counts as closed.
            if (!result.Accepted) {
                lock (gate) {
                    reason = result.Reason ?? "hosted_cab_client_retirement_unconfirmed";
                }
            }
        }
        catch (Exception) {
            lock (gate) {
                reason = "hosted_cab_client_retirement_unconfirmed";
            }
        }
    }

    // Operations of one session run one at a time, so acquire, release, actions and expiry are
    // serialized without ever waiting inside the process gate.
    private async Task RunClientOperationAsync(ClientSession session, Func<Task> operation) {
        // No cancellation token: a queued operation waits for the previous one to finish even
        // during shutdown, then sees IsClosing and returns.
        await session.Operations.WaitAsync().ConfigureAwait(false);
        try {
            if (session.IsClosing) {
                return;
            }

            await operation().ConfigureAwait(false);
        }
        finally {
            session.Operations.Release();
        }
    }

    // A port scanner or a browser tab that connects and says nothing must not hold a session slot.
    // Only identity is checked here.
    private void SweepUnnegotiatedClients() {
        var now = clock.GetTimestamp();
        var frequency = clock.TimestampFrequency;
        // A clock that reports no frequency cannot convert timestamps to seconds, so the sweep
        // does nothing rather than dividing by zero.
        if (frequency <= 0) {
            return;
        }

        ClientSession[] stale;
        lock (gate) {
            stale = clients.ToArray();
        }

        foreach (var session in stale) {
            if (session.IsClosing) {
                continue;
            }

            string hu;
            string deviceName;
            lock (session.Gate) {
                hu = session.Hu;
                deviceName = session.DeviceName;
            }

            // Only sessions that sent neither HU nor N are checked; a named but unbound client is
            // left alone here.
            if (hu.Length == 0 &&
                deviceName.Length == 0 &&
                (now - session.ConnectedAt) / (double)frequency > options.NegotiationWindowSeconds) {
                RefuseToClient(
                    session,
                    "withrottle_negotiation_not_completed",
                    "this throttle never identified itself with N or HU, so it was disconnected");
                RequestClose(session);
            }
        }
    }

    // Silence past one declared interval expires the heartbeat and releases this client's dials;
    // silence past four intervals after the heartbeat was already lost closes the connection.
    private void SweepHeartbeats() {
        // A zero interval turns off both heartbeat expiry and the four-interval close.
        if (options.HeartbeatIntervalSeconds <= 0) {
            return;
        }

        var now = clock.GetTimestamp();
        var frequency = clock.TimestampFrequency;
        if (frequency <= 0) {
            return;
        }

        ClientSession[] stale;
        lock (gate) {
            stale = clients.ToArray();
        }

        foreach (var session in stale) {
            if (session.IsClosing) {
                continue;
            }

            // A pending expiry may resume before its delayed release finishes, so it is never
            // started a second time while it runs.
            var breached = false;
            long capturedActivity;
            lock (session.Gate) {
                // Closing requires the heartbeat to be already lost and no expiry still running,
                // so a release never races the close.
                if (session.HeartbeatLost &&
                    !session.HeartbeatExpiryPending &&
                    !session.IsClosing &&
                    (now - session.LastActivity) / (double)frequency > options.HeartbeatIntervalSeconds * (double)HeartbeatLostCloseIntervals) {
                    breached = true;
                }
            }

            if (breached) {
                // An abandoned session must not keep its connection forever; only clients that
                // actually negotiated heartbeats ever get here at all.
                RequestClose(session);
                continue;
            }

            lock (session.Gate) {
                // Only sessions with heartbeats enabled and more than one interval of silence
                // reach the expiry below.
                if (session.HeartbeatExpiryPending ||
                    !session.HeartbeatEnabled ||
                    session.IsClosing ||
                    (now - session.LastActivity) / (double)frequency <= options.HeartbeatIntervalSeconds) {
                    continue;
                }

                // Set under the gate before the operation is queued, so the next sweep one second
                // later does not queue a second expiry.
                session.HeartbeatExpiryPending = true;
                capturedActivity = session.LastActivity;
                // Grants are suspended immediately; the release itself waits its turn in the
                // session's operation queue.
                session.Handle?.PanelGrants.Suspend();
            }

            // On a confirmed release every dial the session held is removed, on an unconfirmed one
            // the grants stay and the client is told so.
            Observe(RunClientOperationAsync(session, () => HandleHeartbeatExpiryAsync(session, capturedActivity)));
        }
    }

    // Liveness expiry releases ownership, and a dial's release is only confirmed through its owning
    // cab. Only the dials this client actually held are released.
    private async Task HandleHeartbeatExpiryAsync(ClientSession session, long capturedActivity) {
        try {
            lock (session.Gate) {
                // Any activity since the sweep cancels the expiry; NoteActivity has already
                // resumed the grants.
                if (!session.HeartbeatEnabled || session.IsClosing || session.LastActivity != capturedActivity) {
                    return;
                }
            }

            var identity = session.SnapshotIdentity();
            var throttleSnapshot = session.SnapshotThrottles();
            var capturedOwner = identity.Item3;
            var capturedSource = identity.Item4;
            var capturedHandle = identity.Item2;
            var held = new Dictionary<int, DialHold>();
            foreach (var dials in throttleSnapshot.Values) {
                foreach (var dial in dials) {
                    // An address held on two throttle characters is released once, with the token
                    // from whichever dial is seen first.
                    held.TryAdd(dial.Key, dial.Value);
                }
            }

            if (capturedOwner is null || capturedSource is null || capturedHandle is null) {
                lock (session.Gate) {
                    // Expiry stops service only if the session is still silent, open and still
                    // unbound.
                    if (session.LastActivity != capturedActivity ||
                        session.IsClosing ||
                        session.BoundOwner is not null ||
                        session.BoundSource is not null ||
                        session.Handle is not null) {
                        return;
                    }

                    // An unbound client has no grant to release; its expiry only stops service.
                    session.HeartbeatEnabled = false;
                    session.HeartbeatLost = true;
                    session.Throttles.Clear();
                    session.Published.Clear();
                }
                return;
            }

            var unconfirmed = false;
            string? retirement = null;
            var removed = new List<(char ThrottleKey, string LocoKey)>();
            foreach (var pair in held) {
                HostedCabReleaseResult result;
                try {
                    // Releases run one address at a time outside the gate; each result is applied
                    // only if the binding is still the captured one.
                    result = await capturedOwner.ReleaseHostedCabAddressAsync(capturedSource, capturedHandle, pair.Value.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception) {
                    result = HostedCabReleaseResult.Refuse("hosted_cab_release_unconfirmed");
                }

                lock (session.Gate) {
                    // If this connection re-identified while the release was outside the gate, the
                    // old binding is dead and must not mutate the new one.
                    if (!ReferenceEquals(session.BoundOwner, capturedOwner) ||
                        !ReferenceEquals(session.BoundSource, capturedSource) ||
                        !ReferenceEquals(session.Handle, capturedHandle)) {
                        continue;
                    }

                    if (result.Accepted) {
                        foreach (var state in session.Throttles) {
                            if (state.Value.TryGetValue(pair.Key, out var dial)) {
                                removed.Add((state.Key, dial.LocoKey));
                            }
                        }

                        // A confirmed release clears the address from every throttle character at
                        // once.
                        RemoveAddressLocked(session, pair.Key);
                    }
                    else {
                        unconfirmed = true;
                        retirement = result.Reason ?? "hosted_cab_release_unconfirmed";
                    }
                }
            }

            var stop = false;
            lock (session.Gate) {
                // The heartbeat is marked lost only if the client stayed silent and kept its
                // binding through every release.
                if (!session.IsClosing &&
                    ReferenceEquals(session.BoundOwner, capturedOwner) &&
                    ReferenceEquals(session.BoundSource, capturedSource) &&
                    ReferenceEquals(session.Handle, capturedHandle)) {
                    // A newer binding supersedes this capture and remains untouched.
                    if (session.LastActivity == capturedActivity) {
                        session.HeartbeatEnabled = false;
                        session.HeartbeatLost = true;
                    }

                    stop = true;
                }
            }

            if (!stop) {
                return;
            }

            foreach (var dial in removed) {
                EnqueueLine(session, WiThrottleProtocol.MakeThrottleRemovedLine(dial.ThrottleKey, dial.LocoKey));
            }

            if (unconfirmed) {
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine(
                        "RenvaTor: heartbeat lost, stop unconfirmed (" +
                        (retirement ?? "hosted_cab_release_unconfirmed") + ")"));
            }
            else {
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine("RenvaTor: heartbeat lost, your trains were released"));
            }
        }
        catch (Exception) {
            lock (gate) {
                reason = "hosted_cab_release_unconfirmed";
            }
        }
        finally {
            lock (session.Gate) {
                // Cleared on every path, including exceptions, or this session could never expire
                // again.
                session.HeartbeatExpiryPending = false;
            }
        }
    }

    // Forgetting an address means forgetting it for every throttle character at once: an address is
    // one locomotive, and the dial it was taken over to would otherwise keep publishing for the
    // operator who released it.
    private static void RemoveAddressLocked(ClientSession session, int address) {
        // Keys are copied first because empty throttle entries are removed while walking them.
        foreach (var throttleKey in session.Throttles.Keys.ToArray()) {
            if (session.Throttles.TryGetValue(throttleKey, out var dials)) {
                dials.Remove(address);
                if (dials.Count == 0) {
                    session.Throttles.Remove(throttleKey);
                }
            }
        }

        session.Published.Remove(address);
    }

    // Splits one CRLF, LF, or CR delimited line out of the framing buffer. Three outcomes, because
    // each has a different correct response: a complete line, a framing fault that must close the
    // session, or nothing complete yet. A line beyond the window is unterminated and caught at the
    // read loop.
    private bool TryExtractLine(ClientSession session, out string line, out string? framingFault) {
        line = "";
        framingFault = null;
        var buffer = session.Framing.GetBuffer();
        var length = (int)session.Framing.Length;
        // Either CR or LF ends a line; a CR followed directly by LF is consumed as one terminator.
        var terminator = buffer.AsSpan(0, length).IndexOfAny((byte)'\n', (byte)'\r');
        if (terminator < 0) {
            return false;
        }

        var consume = terminator + 1;
        // A CR at the very end of the buffer ends the line even if its LF arrives in the next
        // chunk; that LF then yields an empty line, which the read loop skips.
        if (buffer[terminator] == (byte)'\r' && consume < length && buffer[consume] == (byte)'\n') {
            consume++;
        }

        for (var index = 0; index < terminator; index++) {
            // A NUL anywhere in the line is a framing fault, not something passed on to the
            // parser.
            if (buffer[index] == 0) {
                framingFault = "withrottle_line_contains_nul";
                ConsumeFraming(session, consume);
                return true;
            }
        }

        try {
            // The encoder throws on invalid bytes, so a non-UTF-8 line becomes a framing fault
            // instead of being silently replaced.
            line = terminator == 0 ? "" : Utf8.GetString(buffer, 0, terminator);
        }
        catch (DecoderFallbackException) {
            framingFault = "withrottle_line_not_utf8";
            ConsumeFraming(session, consume);
            return true;
        }

        ConsumeFraming(session, consume);
        return true;
    }

    private static void ConsumeFraming(ClientSession session, int consumed) {
        // Example: 10 buffered bytes with 6 consumed leaves 4, which are shifted to the front so
        // the next extraction starts at offset 0.
        var remaining = (int)session.Framing.Length - consumed;
        if (remaining <= 0) {
            session.Framing.SetLength(0);
            session.Framing.Position = 0;
            return;
        }

        var buffer = session.Framing.GetBuffer();
        Buffer.BlockCopy(buffer, consumed, buffer, 0, remaining);
        session.Framing.SetLength(remaining);
        session.Framing.Position = remaining;
    }

    private sealed class ClientSession {
        internal ClientSession(
            Socket socket,
            int outboundLines,
            int inboundLines,
            TimeProvider clock,
            CancellationToken io) {
            Socket = socket;
            Io = io;
            ConnectedAt = clock.GetTimestamp();
            LastActivity = ConnectedAt;
            // The writer side is shared by the greeting, poller, handlers and releases, so only
            // the outbound channel allows several writers.
            Outbound = Channel.CreateBounded<string>(new BoundedChannelOptions(outboundLines) {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
            Inbound = Channel.CreateBounded<InboundProtocolFrame>(new BoundedChannelOptions(inboundLines) {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
        }

        internal object Gate { get; } = new();

        // Per session rather than global, so independent operators never queue behind one
        // unrelated wait.
        internal SemaphoreSlim Operations { get; } = new(1, 1);
        // Dials this client holds, per throttle character and address. LocoKey travels along because
        // every line about the dial names it exactly as the client formed it.
        internal Dictionary<char, Dictionary<int, DialHold>> Throttles { get; } = new();
        /// <summary>
        /// What each held address last told this client, so the poller sends only changes.
        /// </summary>
        internal Dictionary<int, PublishedThrottleState> Published { get; } = new();
        internal MemoryStream Framing { get; } = new();
        internal bool Overflow { get; set; }
        internal string DeviceName { get; set; } = "";
        internal string Hu { get; set; } = "";
        /// <summary>
        /// A generated HU for this connection alone, used when a client sends control commands
        /// without ever sending HU.
        /// </summary>
        internal string ConnectionHu { get; } = "withrottle-connection-" + Guid.NewGuid().ToString("N");

        // Throttle and address pairs already told that they hold nothing, so each is told once.
        internal HashSet<(char ThrottleKey, string LocoKey)> NotHeldTold { get; } = [];
        internal long ConnectedAt { get; }
        internal long LastActivity { get; set; }

        // The socket is not the operator identity: the hosted client handle is pinned to its owner
        // and source, and is released when the socket goes away.
        internal HostedCabClientHandle? Handle { get; set; }
        internal IWiThrottleHostedOwner? BoundOwner { get; set; }
        internal HostedCabSourceHandle? BoundSource { get; set; }
        internal Socket Socket { get; }
        internal bool HeartbeatEnabled { get; set; }

        // Only an explicit client negotiation enables heartbeats. Liveness expiry drops
        // HeartbeatEnabled; new activity from a client that asked for heartbeats sets it back.
        internal bool HeartbeatRequestedByClient { get; set; }
        // Lines waiting for the writer; bounded, so a client that stopped reading is closed.
        internal Channel<string> Outbound { get; }
        // Framed lines waiting for the process loop, bounded separately from the outbound queue.
        internal Channel<InboundProtocolFrame> Inbound { get; }
        internal Task? ReadTask { get; set; }
        internal Task? ProcessTask { get; set; }
        internal bool ReadsStarted { get; set; }
        internal Task? WriteTask { get; set; }
        internal Task? Retirement { get; set; }
        internal IWiThrottleHostedOwner? RetirementOwner { get; set; }
        internal HostedCabSourceHandle? RetirementSource { get; set; }
        internal HostedCabClientHandle? RetirementHandle { get; set; }
        internal CancellationToken Io { get; }

        /// <summary>
        /// True as soon as a close was requested, not only when it has finished.
        /// </summary>
        internal bool IsClosing => Volatile.Read(ref Closed) != 0 || Volatile.Read(ref WindingDown) != 0;
        internal int Closed;
        internal int WindingDown;
        internal int QueuedBytes { get; set; }
        internal int InboundQueuedBytes { get; set; }
        internal bool HeartbeatExpiryPending { get; set; }
        internal bool HeartbeatLost { get; set; }

        // Set once the complete greeting has been queued.
        internal bool Greeted { get; set; }

        // The catalog this client was last shown, and the capture it came from.
        internal long CatalogEpoch { get; set; }
        internal long CatalogSequence { get; set; }
        internal WiThrottleHostedCatalog? Catalog { get; set; }
        internal bool PendingPowerResponse { get; set; }

        internal void NoteActivity(TimeProvider clock) {
            lock (Gate) {
                LastActivity = clock.GetTimestamp();
                HeartbeatLost = false;
                // Only a client that itself asked for heartbeats has them switched back on by
                // activity.
                if (HeartbeatRequestedByClient) {
                    HeartbeatEnabled = true;
                }

                // Grants suspended by a pending heartbeat expiry are resumed by any new activity.
                if (!IsClosing && Handle is not null) {
                    Handle.PanelGrants.Resume();
                }
            }
        }

        internal (string Hu, HostedCabClientHandle? Handle, IWiThrottleHostedOwner? Owner, HostedCabSourceHandle? Source, string DeviceName, bool Heartbeat, bool Requested) SnapshotIdentity() {
            lock (Gate) {
                return (Hu, Handle, BoundOwner, BoundSource, DeviceName, HeartbeatEnabled, HeartbeatRequestedByClient);
            }
        }

        internal Dictionary<char, Dictionary<int, DialHold>> SnapshotThrottles() {
            lock (Gate) {
                var copy = new Dictionary<char, Dictionary<int, DialHold>>();
                foreach (var pair in Throttles) {
                    copy[pair.Key] = new Dictionary<int, DialHold>(pair.Value);
                }

                return copy;
            }
        }

        internal HashSet<int> SnapshotHeldAddresses() {
            lock (Gate) {
                var addresses = new HashSet<int>();
                foreach (var dials in Throttles.Values) {
                    foreach (var address in dials.Keys) {
                        addresses.Add(address);
                    }
                }

                return addresses;
            }
        }
    }

    private sealed class DialHold(string locoKey, HostedCabCustodyToken token) {
        internal string LocoKey { get; } = locoKey;
        // The custody token the owning cab granted for this dial.
        internal HostedCabCustodyToken Token { get; set; } = token;
    }

    private sealed class PublishedThrottleState {
        // What this throttle was last told about the address: speed, direction, functions and the
        // function edge stream they came from.
        internal int? WireSpeed { get; set; }
        internal bool? Forward { get; set; }
        internal Guid EdgeStream { get; set; }
        internal long EdgeSequence { get; set; }
        internal long NoticeSequence { get; set; }
        internal Dictionary<int, bool> Functions { get; } = new();
        // Rule notices already described to this throttle.
        internal HashSet<(Guid SessionId, Guid OccurrenceId)> RuleNotices { get; } = [];
    }

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}

/*
 * Runs a background loop, started by Start, that reads the current account and workspace scope
 * from the cloud on each turn. It then either acquires or renews the witness lease, or records the
 * holder's published endpoints and registers the acceptable ones with the transport. All mutable
 * lease state sits behind one lock, and every cloud call is awaited outside it. Status,
 * TakeOverAsync and ReleaseForDisplacementAsync read or change the same fields from other threads,
 * and Wake cuts the loop's sleep short. DisposeAsync cancels the loop, waits for it to finish, and
 * then releases any lease still held, bounded at five seconds.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>The mesh's own witness lease.
///
/// Asks the cloud for the lease on behalf of this node, holds and renews it
/// while it is granted, and otherwise points the transport at the endpoints
/// the current holder published.
///
/// Whatever the lease yields is a proposal, never a command: an endpoint
/// without a pinned certificate, or an address off this node's subnets, is
/// dropped before it reaches the dialler.</summary>
internal sealed class MeshWitnessClient : IAsyncDisposable
{
    /// <summary>How long one mesh turn sleeps at most while there is nothing
    /// to do. <see cref="Wake"/> cuts the sleep short.</summary>
    internal static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(5);

    private readonly MeshTlsTransport transport;
    private readonly IMeshWitnessCloud cloud;
    private readonly Func<ImmutableArray<MeshLocalNetwork>> networks;
    private readonly TimeProvider clock;
    /// <summary>
    /// Guards every mutable field below. Cloud calls are always made after leaving it, and their
    /// answers are applied under it again.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by DisposeAsync. Once it is cancelled, Start no longer launches a loop.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private Task? loop;
    /// <summary>
    /// Replaced on each Wake, so a completed signal wakes the loop only once. Asynchronous
    /// continuations keep the loop's resumption off the thread that calls Wake.
    /// </summary>
    private TaskCompletionSource wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null means offline. A change of value is what triggers forgetting the old holder and
    /// releasing an orphaned lease.
    /// </summary>
    private (Guid AccountId, Guid WorkspaceId)? scope;
    /// <summary>
    /// Can stay true after expiresAt has passed, so readers also compare expiresAt with the clock.
    /// </summary>
    private bool holds;
    /// <summary>
    /// Sent back to the cloud on renewal and on release.
    /// </summary>
    private string? proof;
    private long generation;
    private DateTimeOffset? expiresAt;
    /// <summary>
    /// Stays null until the first cloud answer for the current scope. Status reports "offline"
    /// while it is null.
    /// </summary>
    private DateTimeOffset? answeredAt;
    private Guid? holder;
    private string? holderName;
    private ImmutableArray<CloudMeshWitnessEndpoint> holderEndpoints = ImmutableArray<CloudMeshWitnessEndpoint>.Empty;
    private ImmutableArray<string> holderSubnets = ImmutableArray<string>.Empty;
    /// <summary>
    /// Outcome of the last JoinLocked pass, one entry per published endpoint. A null skip reason
    /// means the transport accepted the endpoint.
    /// </summary>
    private ImmutableArray<(CloudMeshWitnessEndpoint endpoint, string? skipped)> dialled = ImmutableArray<(CloudMeshWitnessEndpoint, string?)>.Empty;
    private string? reason = "mesh_witness_offline";
    /// <summary>
    /// Earliest time the loop may call AcquireAsync again. Its initial default is already in the
    /// past.
    /// </summary>
    private DateTimeOffset nextAttempt;
    private long acquires;
    /// <summary>
    /// Updated with Interlocked because Turns reads it without the lock.
    /// </summary>
    private long turns;
    /// <summary>
    /// Makes the release in DisposeAsync happen at most once.
    /// </summary>
    private bool released;

    internal MeshWitnessClient(
        MeshTlsTransport transport,
        IMeshWitnessCloud cloud,
        Func<ImmutableArray<MeshLocalNetwork>> networks,
        TimeProvider clock)
    {
        // The constructor only stores its dependencies. No work starts until Start is called.
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        this.networks = networks ?? throw new ArgumentNullException(nameof(networks));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Test or field observation: how many turns the loop has run.</summary>
    internal long Turns => Interlocked.Read(ref turns);

    /// <summary>
    /// Whether the witness reaches the cloud at all: it has a lease scope, so its status is a
    /// holder or a joiner rather than offline.
    /// </summary>
    internal bool IsOnline
    {
        get
        {
            lock (this.gate)
            {
                return this.scope is not null;
            }
        }
    }

    /// <summary>Whether this node currently holds an unexpired lease.</summary>
    internal bool HoldsLease
    {
        get
        {
            lock (this.gate)
            {
                // Compares expiresAt with the clock, so an expired lease reads false even before
                // the loop notices it.
                return this.holds && this.expiresAt is { } e && this.clock.GetUtcNow() < e;
            }
        }
    }

    internal void Start()
    {
        lock (this.gate)
        {
            // A second Start, or a Start after disposal, does nothing.
            if (this.loop is not null || this.stop.IsCancellationRequested)
            {
                return;
            }
            this.loop = Task.Run(this.RunAsync);
        }
    }

    /// <summary>A topology change happened. Try now instead of sleeping out the
    /// idle interval.</summary>
    internal void Wake()
    {
        // The old signal is swapped out under the lock and completed outside it. Setting
        // nextAttempt to now makes the next turn pass its throttle check and call the cloud.
        TaskCompletionSource signal;
        lock (this.gate)
        {
            signal = this.wake;
            this.wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            this.nextAttempt = this.clock.GetUtcNow();
        }
        signal.TrySetResult();
    }

    private async Task RunAsync()
    {
        while (!this.stop.IsCancellationRequested)
        {
            try
            {
                // Cancellation ends the loop. The finally block counts the turn whether it ended
                // normally or not.
                await this.TurnAsync(this.stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                Interlocked.Increment(ref this.turns);
            }
            DateTimeOffset when;
            Task signal;
            lock (this.gate)
            {
                // The signal is captured before the wait is computed. A Wake that arrives after
                // this point completes exactly the task being awaited, and one that arrived
                // earlier has already set nextAttempt to now.
                when = this.nextAttempt;
                signal = this.wake.Task;
            }
            // Wait is clamped to the range zero through IdleInterval. For example, a renewal due
            // in 30 seconds gives several 5-second sleeps, each followed by a turn that polls the
            // scope and returns early.
            TimeSpan wait = when - this.clock.GetUtcNow();
            if (wait > MeshWitnessClient.IdleInterval)
            {
                wait = MeshWitnessClient.IdleInterval;
            }
            if (wait < TimeSpan.Zero)
            {
                wait = TimeSpan.Zero;
            }
            try
            {
                // Task.WhenAny does not throw when the delay is cancelled, so WaitAsync is what
                // turns stop into an OperationCanceledException. Passing the clock to Task.Delay
                // lets a test TimeProvider drive the sleep.
                await Task.WhenAny(Task.Delay(wait, this.clock, this.stop.Token), signal)
                    .WaitAsync(this.stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task TurnAsync(CancellationToken token)
    {
        // Taken before the scope call and used only for the throttle check.
        DateTimeOffset now = this.clock.GetUtcNow();
        (Guid AccountId, Guid WorkspaceId)? current = await this.cloud.ScopeAsync(token).ConfigureAwait(false);
        (Guid AccountId, Guid WorkspaceId)? orphan = null;
        long orphanGeneration = 0;
        string? orphanProof = null;
        lock (this.gate)
        {
            // Nullable tuple equality compares both ids. Any change, including going to or from
            // null, counts as a new scope.
            if (current != this.scope)
            {
                // Only a lease held with a proof is captured for release. Its values are copied
                // before ForgetLocked clears them.
                if (this.holds && this.scope is { } held && this.proof is not null)
                {
                    orphan = held;
                    orphanGeneration = this.generation;
                    orphanProof = this.proof;
                }
                this.scope = current;
                // The reason becomes "mesh_witness_offline" when there is no scope, and null
                // otherwise.
                this.ForgetLocked(current is null ? "mesh_witness_offline" : null);
                this.nextAttempt = now;
            }
            // Every turn polls the scope, but AcquireAsync is only called once nextAttempt is due.
            if (current is null || now < this.nextAttempt)
            {
                return;
            }
        }
        if (orphan is { } abandoned)
        {
            // The account or network changed while holding: release the old
            // lease rather than leave it to expire.
            await this.ReleaseAsync(abandoned, orphanGeneration, orphanProof, token).ConfigureAwait(false);
        }

        (Guid accountId, Guid workspaceId) = current.Value;
        // The proof is sent only while this node holds the lease. Otherwise the call is a fresh
        // acquire.
        string? heldProof;
        lock (this.gate)
        {
            heldProof = this.holds ? this.proof : null;
            this.acquires++;
        }
        MeshWitnessCallResult answer = await this.cloud.AcquireAsync(
            accountId, workspaceId, heldProof, this.Describe(), token).ConfigureAwait(false);
        // Taken again after the await, so the expiry and retry times count from when the answer
        // arrived.
        now = this.clock.GetUtcNow();

        lock (this.gate)
        {
            // An answer is applied only to the scope it was requested for.
            if (this.scope != current)
            {
                return;
            }
            CloudMeshWitnessAnswer? granted = answer.Answer;
            if (granted is null)
            {
                this.reason = answer.Reason ?? "witness_unavailable";
                // Example: a lease valid until 30 seconds past the minute is kept through a
                // failure at 10 seconds past, and dropped on a failure at 31 seconds past.
                if (this.holds && this.expiresAt is { } stillHeld && now >= stillHeld)
                {
                    // Only a lease that has actually run out is dropped: a
                    // transient fault with one still in hand stays held.
                    this.holds = false;
                    this.proof = null;
                }
                this.nextAttempt = now + MeshWitnessProtocol.MinimumRetry;
                return;
            }
            this.answeredAt = now;
            if (granted.Granted)
            {
                this.holds = true;
                // Keeps the previous proof if a grant omits one.
                this.proof = granted.Proof ?? this.proof;
                this.generation = granted.Generation;
                // Non-positive expiry values become one second. For example, 0 yields an expiry of
                // now plus 1 second.
                this.expiresAt = now + TimeSpan.FromSeconds(Math.Max(granted.ExpiresInSeconds, 1));
                this.holder = this.transport.Local.NodeId;
                this.holderName = granted.HolderMachineName;
                this.holderEndpoints = granted.Endpoints;
                this.holderSubnets = granted.Subnets;
                // Our own block is never dialled back to ourselves.
                this.dialled = ImmutableArray<(CloudMeshWitnessEndpoint, string?)>.Empty;
                this.reason = granted.Warning;
                this.nextAttempt = now + MeshWitnessProtocol.RenewInterval;
            }
            else
            {
                this.holds = false;
                this.proof = null;
                // A negative RetryAfterSeconds becomes zero. The retry then never comes sooner
                // than MinimumRetry.
                TimeSpan retry = TimeSpan.FromSeconds(Math.Max(granted.RetryAfterSeconds, 0));
                this.nextAttempt = now + (retry > MeshWitnessProtocol.MinimumRetry ? retry : MeshWitnessProtocol.MinimumRetry);
                switch (granted.ErrorCode)
                {
                    // Only the holder identity and reason change here. The endpoints and dial
                    // outcomes from earlier answers are left as they were.
                    case "displaced_by_operator":
                        // The cloud names the machine now holding the lease,
                        // so the status names the new holder.
                        this.holder = granted.NewHolderNodeId ?? granted.HolderNodeId;
                        this.holderName = granted.NewHolderMachineName ?? granted.HolderMachineName;
                        this.reason = "displaced_by_operator";
                        return;
                    case "witness_held":
                    case "primary_published_no_endpoints":
                    case "holder_moved":
                    case "nothing_to_take_over":
                        // Keep dialling the holder's endpoints regardless:
                        // the lease says where the holder stands, not
                        // whether the link to them is up.
                        this.JoinLocked(granted);
                        return;
                    default:
                        // The reason carries the error code, with its detail appended when there
                        // is one. The 60-second backoff below replaces the retry computed above.
                        this.reason = granted.ErrorDetail is { } d ? $"{granted.ErrorCode}: {d}" : granted.ErrorCode;
                        // Unknown errors back off for a minute.
                        this.nextAttempt = now + TimeSpan.FromSeconds(60);
                        return;
                }
            }
        }
    }

    /// <summary>Point the existing dialler at the holder's block, policed:
    /// the cloud's proposal is endpoints to try and a certificate to expect,
    /// and nothing else. An endpoint off this node's current subnets is
    /// dropped rather than dialled; an endpoint without a pinned certificate
    /// is dropped likewise.</summary>
    private void JoinLocked(CloudMeshWitnessAnswer answer)
    {
        // Computed before the fields are overwritten, comparing the new holder and endpoints
        // against the previous answer.
        bool changed = this.holder != answer.HolderNodeId || !this.holderEndpoints.SequenceEqual(answer.Endpoints);
        this.holder = answer.HolderNodeId;
        this.holderName = answer.HolderMachineName;
        this.generation = answer.Generation;
        // A joiner has no expiry of its own. Status therefore never treats this state as held.
        this.expiresAt = null;
        this.holderEndpoints = answer.Endpoints;
        this.holderSubnets = answer.Subnets;
        // Cleared so that Status derives the joiner state from link and dial outcomes.
        this.reason = null;
        // The same holder with the same endpoints is not registered again. An empty dialled list,
        // as after ForgetLocked or after holding, forces a fresh pass.
        if (!changed && !this.dialled.IsDefaultOrEmpty)
        {
            return;
        }
        ImmutableArray<MeshLocalNetwork> mine = this.networks();
        var outcomes = ImmutableArray.CreateBuilder<(CloudMeshWitnessEndpoint, string?)>();
        foreach (CloudMeshWitnessEndpoint endpoint in answer.Endpoints)
        {
            // Only https endpoints that carry a fingerprint are passed on. The fingerprint becomes
            // the pin handed to AddEndpoint.
            if (!string.Equals(endpoint.Scheme, "https", StringComparison.Ordinal) || endpoint.TlsFingerprint is null)
            {
                outcomes.Add((endpoint, "endpoint_not_pinned"));
                continue;
            }
            // Only endpoints of kind "lan" are checked against local subnets. Other kinds go
            // straight to the transport.
            if (endpoint.Kind == "lan")
            {
                MeshLocalNetwork? network = MeshLocalNetworks.ParseCidr(endpoint.SubnetPrefix);
                // A lan endpoint is kept only if one of this node's networks has the same prefix
                // length and an address inside the published prefix, and its own address lies in
                // that prefix; a prefix that does not parse is dropped.
                if (network is null
                    || !IPAddress.TryParse(endpoint.Address, out IPAddress? endpointAddress)
                    || !network.Contains(endpointAddress)
                    || !mine.Any(m => m.PrefixLength == network.PrefixLength && network.Contains(m.Address)))
                {
                    outcomes.Add((endpoint, "wrong_subnet"));
                    continue;
                }
            }
            var target = new MeshStaticEndpoint(endpoint.Address, endpoint.Port);
            // Endpoints that are malformed or rejected by the transport are recorded as
            // "endpoint_not_dialable".
            bool added = target.IsWellFormed
                         && this.transport.AddEndpoint(target, "witness", null, endpoint.TlsFingerprint).Accepted;
            outcomes.Add((endpoint, added ? null : "endpoint_not_dialable"));
        }
        this.dialled = outcomes.ToImmutable();
    }

    /// <summary>
    /// Must be called with the gate held. It leaves scope, nextAttempt and acquires untouched.
    /// </summary>
    private void ForgetLocked(string? why)
    {
        this.holds = false;
        this.proof = null;
        this.generation = 0;
        this.expiresAt = null;
        this.answeredAt = null;
        this.holder = null;
        this.holderName = null;
        this.holderEndpoints = ImmutableArray<CloudMeshWitnessEndpoint>.Empty;
        this.holderSubnets = ImmutableArray<string>.Empty;
        this.dialled = ImmutableArray<(CloudMeshWitnessEndpoint, string?)>.Empty;
        this.reason = why;
    }

    /// <summary>The identity block this node offers when it stands in.</summary>
    internal CloudMeshWitnessDescriptor Describe()
    {
        // Without a listening port, no endpoints are offered.
        int? listening = this.transport.ListenPort;
        ImmutableArray<MeshLocalNetwork> local = this.networks();
        // At most eight local networks are advertised, each as an https lan endpoint on the listen
        // port, pinned to this node's certificate fingerprint.
        ImmutableArray<CloudMeshWitnessEndpoint> findable = listening is { } port
            ? local.Take(8).Select(network => new CloudMeshWitnessEndpoint(
                "https",
                network.Address.ToString(),
                port,
                network.Cidr,
                "lan",
                this.transport.Local.CertificateFingerprint)).ToImmutableArray()
            : ImmutableArray<CloudMeshWitnessEndpoint>.Empty;
        string machineName = this.transport.Local.NodeName;
        // The name is sent only if it is 1 to 256 characters long, contains no control or format
        // characters, uses no whitespace other than plain spaces, and is not all whitespace.
        // Otherwise null is sent.
        bool validName = machineName.Length is >= 1 and <= 256
            && !machineName.Any(character => char.IsControl(character)
                || (char.IsWhiteSpace(character) && character != ' ')
                || char.GetUnicodeCategory(character) == UnicodeCategory.Format)
            && !string.IsNullOrWhiteSpace(machineName);
        // The subnet list is the distinct set of prefixes among the offered endpoints.
        return new CloudMeshWitnessDescriptor(
            validName ? machineName : null,
            1,
            findable,
            ImmutableCollectionsMarshal.AsImmutableArray(
                findable.Select(endpoint => endpoint.SubnetPrefix).Distinct(StringComparer.Ordinal).ToArray()));
    }

    /// <summary>A read-only snapshot of the witness state.</summary>
    internal MeshWitnessStatus Status()
    {
        lock (this.gate)
        {
            DateTimeOffset now = this.clock.GetUtcNow();
            if (this.scope is null)
            {
                return new MeshWitnessStatus(
                    "offline", this.reason ?? "mesh_witness_offline", null, null, 0, null, null,
                    ImmutableArray<MeshWitnessEndpointAttempt>.Empty, ImmutableArray<string>.Empty, ImmutableArray<string>.Empty, this.acquires);
            }
            // Recomputed against the clock, so an expired lease reports as not held even while
            // holds is still true.
            bool held = this.holds && this.expiresAt is { } until && now < until;
            // A holder lists no dial attempts, because JoinLocked is never run for its own
            // endpoints.
            ImmutableArray<MeshWitnessEndpointAttempt> attempts = held
                ? ImmutableArray<MeshWitnessEndpointAttempt>.Empty
                : this.dialled.Select(entry => this.Attempt(entry.endpoint, entry.skipped)).ToImmutableArray();
            string? state = this.reason;
            // A state is derived only for a known holder when no reason is already set.
            if (!held && this.holder is { } known && state is null)
            {
                // A link to the holder clears the state. With no published endpoints, or with
                // every attempt skipped or failed, a reason is given. An empty attempt list also
                // counts as all failed.
                state = this.transport.LinkedPeers().Contains(known) ? null
                    : this.holderEndpoints.IsEmpty ? "primary_published_no_endpoints"
                    : attempts.All(attempt => attempt.Outcome is not ("not_tried" or "reached")) ? "cloud_uplink_primary_unreachable"
                    : null;
            }
            return new MeshWitnessStatus(
                this.answeredAt is null ? "offline" : held ? "holder" : "joiner",
                state,
                this.holder,
                this.holderName,
                this.generation,
                held ? this.expiresAt : null,
                this.nextAttempt,
                attempts,
                networks().Select(network => network.Cidr).Distinct(StringComparer.Ordinal).ToImmutableArray(),
                this.holderSubnets,
                this.acquires);
        }
    }

    private MeshWitnessEndpointAttempt Attempt(CloudMeshWitnessEndpoint endpoint, string? skipped)
    {
        // A skipped endpoint is reported as "wrong_subnet" or "not_tried", carrying its skip
        // reason.
        if (skipped is not null)
        {
            return new MeshWitnessEndpointAttempt(
                endpoint.Address, endpoint.Port, endpoint.SubnetPrefix, endpoint.Kind,
                skipped == "wrong_subnet" ? "wrong_subnet" : "not_tried",
                skipped);
        }
        (string State, string? Reason, bool Known, Guid? PeerNodeId)? seen = this.transport.EndpointOf(new MeshStaticEndpoint(endpoint.Address, endpoint.Port));
        // A linked endpoint maps to "reached". Transport reasons are grouped into a few outcomes,
        // a null reason counts as "unreachable", and any unlisted reason counts as "refused". An
        // endpoint the transport does not know maps to "not_tried".
        string outcome = seen is { Known: true } status ? status.State switch
        {
            "linked" => "reached",
            _ => status.Reason switch
            {
                "mesh_tls_fingerprint_mismatch" => "tls_fingerprint_mismatch",
                "mesh_peer_not_paired" or "mesh_pairing_pin_mismatch" => "not_paired",
                "mesh_peer_certificate_invalid" or
                    "mesh_transport_version_unsupported" or
                    "mesh_link_protocol_violation" or
                    "mesh_peer_identity_mismatch" => "protocol_mismatch",
                "mesh_endpoint_unreachable" or
                    "mesh_endpoint_name_not_resolved" or
                    "mesh_handshake_timed_out" or
                    "mesh_link_closed" => "unreachable",
                null => "unreachable",
                _ => "refused",
            },
        } : "not_tried";
        return new MeshWitnessEndpointAttempt(endpoint.Address, endpoint.Port, endpoint.SubnetPrefix, endpoint.Kind, outcome, seen?.Reason);
    }

    /// <summary>Stand in now for the holder this node knows of. Returns null
    /// when the lease is held afterwards, otherwise the reason it is not.</summary>
    internal async Task<string?> TakeOverAsync(CancellationToken cancellationToken)
    {
        (Guid AccountId, Guid WorkspaceId, Guid HolderId, long Generation) held;
        lock (this.gate)
        {
            // In order, the checks are: no scope, already holding, and no known holder with a
            // generation of at least 1.
            if (this.scope is not { } scope)
            {
                return "mesh_witness_offline";
            }
            if (this.holds)
            {
                return null;
            }
            if (this.holder is not { } displaced || this.generation < 1)
            {
                return "nothing_to_take_over";
            }
            held = (scope.AccountId, scope.WorkspaceId, displaced, this.generation);
        }
        MeshWitnessCallResult answer = await this.cloud.TakeOverAsync(
            held.AccountId, held.WorkspaceId, held.HolderId, held.Generation, this.Describe(), cancellationToken).ConfigureAwait(false);
        DateTimeOffset now = this.clock.GetUtcNow();
        lock (this.gate)
        {
            // The grant is applied only if the scope still names the same account and workspace as
            // when the request was sent.
            if (answer.Answer is { Granted: true } granted
                && this.scope is { } current
                && held.AccountId == current.AccountId && held.WorkspaceId == current.WorkspaceId)
            {
                this.holds = true;
                this.proof = granted.Proof;
                this.generation = granted.Generation;
                this.answeredAt = now;
                this.expiresAt = now + TimeSpan.FromSeconds(Math.Max(granted.ExpiresInSeconds, 1));
                this.holder = this.transport.Local.NodeId;
                this.holderName = granted.HolderMachineName;
                this.holderEndpoints = granted.Endpoints;
                this.holderSubnets = granted.Subnets;
                this.dialled = ImmutableArray<(CloudMeshWitnessEndpoint, string?)>.Empty;
                this.reason = granted.Warning;
                this.nextAttempt = now + MeshWitnessProtocol.RenewInterval;
                return null;
            }
            // The lock is re-entrant, so calling Wake here is allowed. On failure it schedules an
            // immediate turn to refresh the holder picture.
            this.Wake();
            // The cloud error code is preferred, then the call failure reason, then
            // "witness_unavailable".
            return answer.Answer?.ErrorCode ?? answer.Reason ?? "witness_unavailable";
        }
    }

    /// <summary>This node is standing down for another holder: stop holding
    /// the lease here and release it at the cloud.</summary>
    internal async Task ReleaseForDisplacementAsync(CancellationToken cancellationToken)
    {
        (Guid AccountId, Guid WorkspaceId) lease;
        long heldGeneration;
        string heldProof;
        lock (this.gate)
        {
            // Nothing happens unless a lease is held with a proof.
            if (!this.holds || this.scope is not { } scope || this.proof is null)
            {
                return;
            }
            lease = scope;
            heldGeneration = this.generation;
            heldProof = this.proof;
            // The lease is dropped locally before the cloud call, and the loop will not call
            // AcquireAsync for 60 seconds.
            this.holds = false;
            this.proof = null;
            this.reason = "displaced_by_operator";
            this.nextAttempt = this.clock.GetUtcNow() + TimeSpan.FromSeconds(60);
        }
        await this.ReleaseAsync(lease, heldGeneration, heldProof, cancellationToken).ConfigureAwait(false);
    }

    private async Task ReleaseAsync((Guid AccountId, Guid WorkspaceId) lease, long heldGeneration, string? heldProof, CancellationToken token)
    {
        MeshWitnessCallResult outcome = await this.cloud.ReleaseAsync(
            lease.AccountId, lease.WorkspaceId, heldGeneration, heldProof, token).ConfigureAwait(false);
        // An unconfirmed release is only traced, never retried.
        if (outcome.Answer is null)
        {
            RuntimeTrace.Write($"mesh witness: release not confirmed ({outcome.Reason})");
        }
    }

    public async ValueTask DisposeAsync()
    {
        (Guid AccountId, Guid WorkspaceId)? lease = null;
        long held = 0;
        string? heldProof = null;
        Task? stopping;
        lock (this.gate)
        {
            // Cancelling stops both the turn in progress and the sleep between turns.
            if (!this.released)
            {
                this.stop.Cancel();
            }
            stopping = this.loop;
            // A lease is released only on the first call, and only if one is held with a proof.
            if (!this.released && this.holds && this.scope is { } scope && this.proof is not null)
            {
                lease = scope;
                held = this.generation;
                heldProof = this.proof;
            }
            this.released = true;
            this.holds = false;
        }
        if (stopping is not null)
        {
            try
            {
                // Waiting here means the loop has finished before the release runs and before stop
                // is disposed.
                await stopping.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        if (lease is { } orphaned)
        {
            // Uses its own timeout, because stop has already been cancelled and cannot bound the
            // release.
            using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await this.ReleaseAsync(orphaned, held, heldProof, bound.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                RuntimeTrace.Write("mesh witness: release timed out on stop");
            }
        }
        // Disposed only after the loop has finished using its token.
        this.stop.Dispose();
    }
}

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The things a node supplies to the <see cref="MeshAuthority"/> that only its
/// own platform can answer (P9 — mesh.md §5): the tenure queries the host answers
/// from the running instance's lease (P5, P8), whether this hardware can drive the
/// Bus at all, its machine CPU-benchmark score, the layout this node hosts, and the
/// layout stop this host can actually engage.
/// </summary>
/// <remarks>
/// <para>
/// Each is a delegate so a node's composition root wires the one already-written
/// answer for it — a <c>Func&lt;bool&gt;</c> the instance user's
/// <c>RuntimeInstanceSourceCoordinator</c> provides for <c>HasSourceTenure</c>, an
/// <c>ISourceDriver</c>'s reachability for <c>HasHardwareIo</c>, the composition
/// root's own benchmark source for <c>CpuScore</c>, and
/// <c>LayoutSupervisor.PublishRuntimeStopAsync</c> for <c>EngageLayoutStop</c> — so
/// this service holds no platform state of its own (the Core-has-no-platform-code
/// boundary: the role's *world* is injected, never reached for).
/// </para>
/// <para>
/// <c>EngageLayoutStop</c> takes the console-visible <c>source_problem_*</c> reason
/// the failover is reporting, and resolves only once This Node's running instance
/// reports the authoritative typed reason back (formal/MeshStateMachine.tla
/// P10Failover): the layout_stop arrival engages the local break / hard stop / DCS
/// emergency and stops this node's mesh heartbeat, so the elected master stops
/// receiving this node's heartbeat and its grace-TTL expels this node naturally — no
/// new wire message, no peer notification, no SQLite write. It returns the host's
/// own acknowledgement of the actual break output: the elected master publishes
/// <c>mesh_failover_complete</c> only when the array reports break closed, not when
/// the layout drain/heartbeat stop has been requested (mesh.md §5; formal/IMPL.md's
/// "P10 fail-safe"). When unset (a node not yet serving a layout — nothing running to
/// stop), the failover still completes once the election settles; there is nothing to
/// halt.
/// </para>
/// <para>
/// <c>ReportMembership</c> is the hook this node performs after it persists a
/// reference election's winning records for <c>MeshSourceArbiter</c> to ratify
/// (P5.9): its composition root's shared IPC channel
/// (<c>RuntimeInstanceRuntimeSupervisor</c> + <c>LayoutSupervisor</c>) sends the
/// <c>mesh_membership</c> report to This Node's own running Instance as the
/// <c>runtime_command_notification_event</c>
/// <c>MeshMembershipReportedOutputEvent</c> — and this hook forwards that
/// <c>Instance</c>'s <c>mesh_membership_response</c> back so
/// <c>MeshAuthority</c>'s internal <c>TaskCompletionSource</c> can resolve the
/// promise the authority already returned (same-machine IPC: the
/// <c>LocalIpcTransport</c>, never the wire-reachable <c>mesh_heartbeat</c>
/// channel). Owned config and account-owned
/// <c>mesh_membership_requests</c>/<c>mesh_membership_responses</c> are out of
/// THIS chain's scope (mesh.md §5, P5.9) — the arbiter ratifies whatever records
/// the local store now holds, and the account-level retained snapshots built by
/// <c>MeshCommandHandler</c> converge every peer. Unset (no arbiter wired, the
/// 279B foundation) is a successful no-op; a thrown exception propagates so the
/// caller (<c>MeshCommandHandler.PersistElectedAsync</c>) keys exact-once
/// idempotence on it.
/// </para>
/// <para>
/// <c>DialRoundSettled</c> is the hook this node performs when a reference
/// election round's own state machine reaches its settled state at this node's
/// version (<c>RunDialRound</c>'s <c>DialRoundState.Settled</c>) — so the
/// arbiter agrees with the authority about which round is current (P5): its
/// composition root's <c>RuntimeInstanceBalanceCoordinator</c>
/// (SourceBalancer.cs's <c>SataaAgreementState.Settled</c> three-peer
/// agreement) persists one ratification view and writes
/// <c>source_agreement_state_values.agreement_state = 'settled'</c> for the
/// settled version, and <c>Ratify</c> promotes a matching staged
/// (<c>'acquiring'</c>) majority set to the durable authority only when both
/// this flag and a matching set are present. Unset (no arbiter wired) or an
/// explicit <c>false</c> is a successful no-op — the election still persisted
/// its election records atomically and remains valid; only the
/// <c>SourceHolderHost</c> adoption step waits for a later, still-settled
/// ratification pass.
/// </para>
/// <para>
/// <c>OnDisplaced</c> is the LOCAL reactions half of a peer displacing this
/// node's own claim (mesh.md §5; formal/Mesh.tla <c>PeerDeclaredMaster</c>; P5,
/// P6): its composition root's <c>LayoutSupervisor.PublishRuntimeStopAsync</c>
/// engages the local flow break and emergency stop with a <c>source_failed</c>
/// reason (the running Instance's <c>LayoutRuntimeHeartbeat</c> sees the layout
/// renvator stop request it sends back and engages the running array's break
/// + DCS emergency) and this node's own <c>SourceHolderHost</c>
/// <c>TransitionAsync(None)</c> at its own machine clock's live millisecond
/// drops this node out of the clock's two-fold voting/holding eligibility at
/// once — <c>MeshNode.HandleIncomingAsync</c>'s <c>mesh_master_claim</c> handler
/// already applied the record's state (adopting the displacing (term,
/// claim_id) so this node stops reasserting, persisting it through
/// <c>MeshMembershipPersistence</c>, and notifying the local surface).
/// Idempotent: a duplicate delivery of the same displacing claim does not
/// un-stick anything. Unset (no layout wired, the pre-Slice-7 foundation) is a
/// successful no-op — the account records and eligibility already changed, and
/// the very next local machine-clock decision drops this node out of
/// eligibility.
/// </para>
/// </remarks>
internal sealed record MeshAuthorityInputs(
    Func<bool> HasSourceTenure,
    Func<bool> HasHardwareIo,
    Func<double?> CpuScore,
    Func<Guid?> LayoutId,
    Func<MeshStoreGeneration?> StoreGeneration,
    Func<IReadOnlyCollection<Guid>> Seeds,
    Func<ImmutableArray<MeshRequiredMember>> EnrolledHardware,
    Func<string, Task<string>> EngageLayoutStop,
    Func<MeshRegistryReport, CancellationToken, Task<string>>? ReportMembership = null,
    Func<bool>? DialRoundSettled = null,
    Func<Task>? OnDisplaced = null)
{
    /// <summary>No tenure, no hardware, no score, no layout, no seeds — a node that
    /// can hold no role, discovers nothing, and cannot yet engage a layout stop;
    /// for tests that exercise something else.</summary>
    internal static MeshAuthorityInputs Nothing { get; } = new(
        HasSourceTenure: () => false,
        HasHardwareIo: () => false,
        CpuScore: () => null,
        LayoutId: () => null,
        StoreGeneration: () => null,
        Seeds: () => [],
        EnrolledHardware: () => [],
        EngageLayoutStop: null!,
        ReportMembership: null,
        DialRoundSettled: null,
        OnDisplaced: null);
}

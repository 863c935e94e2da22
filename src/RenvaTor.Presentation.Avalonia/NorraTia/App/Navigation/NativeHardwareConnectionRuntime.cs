/*
 * Turns the account client into a hardware connection runtime for one layout, but only when the
 * client also implements IHardwareRuntimeClient; otherwise every call returns a fixed unavailable
 * refusal. Each public call first resolves a scope (mount, layout, catalog revision, definition
 * revision) from the runtime the client currently holds, from a cached read, or from a fresh read
 * of the organization files. Connect and disconnect observe first and then act against the runtime
 * id they just saw. Both drain the runtime afterwards, whatever the outcome. Every result is
 * mapped into per-connection live states plus a reason and readable detail, and the scope cache
 * fields are shared under one lock.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

public sealed class NativeHardwareConnectionRuntime(IUserAccountClient account) : IHardwareConnectionRuntime
{
    /// <summary>
    /// Guards scope, scopeReadAt, scopeStale and scopeFailed; the files read itself runs outside
    /// the lock, so overlapping reads can both fetch and the last to finish wins the cache.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Last scope built from a successful files read; a failed read does not clear it.
    /// </summary>
    private HardwareRuntimeRequest? scope;
    /// <summary>
    /// MinValue makes the first age comparison exceed both floors, so the first read is never
    /// throttled.
    /// </summary>
    private DateTimeOffset scopeReadAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set when an observation reports hardware_runtime_changed; cleared only by a successful files
    /// read.
    /// </summary>
    private bool scopeStale;
    private bool scopeFailed;

    /// <summary>
    /// A stale cached scope is still reused while it is younger than this; e.g. read at t=0, marked
    /// stale at t=5, an observe at t=20 reuses it and one at t=31 rereads the files.
    /// </summary>
    public static readonly TimeSpan ScopeRereadFloor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// After a failed read with nothing cached, periodic observations return null for this long
    /// instead of reading again.
    /// </summary>
    private static readonly TimeSpan FailedScopeFloor = TimeSpan.FromSeconds(10);

    public async Task<HardwareConnectionRuntimeRead> ObserveAsync(Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Without the runtime interface there is nothing to observe, so no scope is read.
        if (account is not IHardwareRuntimeClient runtime)
        {
            return Unavailable();
        }

        var request = await ScopeAsync(layoutId, false, cancellationToken).ConfigureAwait(true);
        // No scope gives an unsuccessful read with no rows and no detail, only the reason.
        if (request is null)
        {
            return new HardwareConnectionRuntimeRead(
                false,
                new Dictionary<Guid, HardwareConnectionLiveState>(),
                null,
                "hardware_runtime_scope_unread");
        }

        // Observation clears the action fields so it is not bound to any connection or runtime
        // generation.
        var result = await runtime.ObserveHardwareRuntimeAsync(
                request with { ConnectionId = null, ExpectedRuntimeId = null }, cancellationToken)
            .ConfigureAwait(true);
        // Only this exact error marks the cache stale; the next observe rereads once the 30-second
        // window since the last read has passed.
        if (!result.Success && result.ErrorMessage == "hardware_runtime_changed")
        {
            MarkScopeStale();
        }

        return Read(result, null);
    }

    public async Task<HardwareConnectionRuntimeRead> ConnectAsync(Guid layoutId, Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        if (account is not IHardwareRuntimeClient runtime)
        {
            return Unavailable();
        }

        // Refresh bypasses the held scope, the cache and the failure throttle, so connect always
        // reads the files and recaches them.
        var request = await ScopeAsync(layoutId, true, cancellationToken).ConfigureAwait(true);
        if (request is null)
        {
            return Refused("organization_layout_selection_changed");
        }

        // Connect observes first with the connect scope, then acts on that
        // exact observed runtime, then drains the transition.
        var observed = await runtime.ObserveHardwareRuntimeAsync(
                request with { ConnectionId = null, ExpectedRuntimeId = null }, cancellationToken)
            .ConfigureAwait(true);
        // A failed observation returns without connecting and without draining.
        if (!observed.Success)
        {
            return Read(observed, null);
        }

        HardwareRuntimeResult result;
        try
        {
            // ExpectedRuntimeId is null when the observation succeeded but reported no runtime.
            result = await runtime.ConnectHardwareAsync(request with
            {
                ConnectionId = connectionId,
                ExpectedRuntimeId = observed.Runtime?.RuntimeId
            }, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // Runs even if the connect throws or is cancelled; the drain is not given the token.
            await runtime.DrainHardwareRuntimeAsync().ConfigureAwait(true);
        }

        // Passing the acted id lets the error detail come from that connection's own row.
        return Read(result, connectionId);
    }

    public async Task<HardwareConnectionRuntimeRead> DisconnectAsync(Guid layoutId, Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        if (account is not IHardwareRuntimeClient runtime)
        {
            return Unavailable();
        }

        // A held owned runtime for this layout supplies the scope with no files read; only
        // otherwise are the files read with refresh.
        var request = HeldScope(layoutId) ?? await ScopeAsync(layoutId, true, cancellationToken)
            .ConfigureAwait(true);
        if (request is null)
        {
            return Refused("organization_layout_selection_changed");
        }

        // Like connect, the action is bound to a runtime snapshot this
        // scope just observed, so a supersede in between refuses the stop
        // instead of ending a generation that was never observed.
        var observed = await runtime.ObserveHardwareRuntimeAsync(
                request with { ConnectionId = null, ExpectedRuntimeId = null }, cancellationToken)
            .ConfigureAwait(true);
        // Unlike connect, a successful observation with no runtime also stops here, so disconnect
        // always names a concrete runtime id.
        if (!observed.Success || observed.Runtime is not { } owned)
        {
            return Read(observed, null);
        }

        HardwareRuntimeResult result;
        try
        {
            result = await runtime.DisconnectHardwareAsync(request with
            {
                ConnectionId = connectionId,
                ExpectedRuntimeId = owned.RuntimeId
            }, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            await runtime.DrainHardwareRuntimeAsync().ConfigureAwait(true);
        }

        return Read(result, connectionId);
    }

    /// <summary>
    /// Returns null when the client is not a runtime client, holds no runtime, the runtime does not
    /// own connections, or it belongs to another layout.
    /// </summary>
    private HardwareRuntimeRequest? HeldScope(Guid layoutId)
    {
        // An owned runtime already names the checkout the host applied it for.
        if (account is not IHardwareRuntimeClient { CurrentHardwareRuntime: { OwnsConnections: true } held } ||
            held.LayoutId != layoutId)
        {
            return null;
        }

        // The held runtime's own revisions are used, with the action fields left null.
        return new HardwareRuntimeRequest(
            held.MountId, held.LayoutId, held.CatalogRevision, held.DefinitionRevision, null, null);
    }

    /// <summary>
    /// Only the non-refresh path consults the held scope, the cache and the failure throttle;
    /// refresh always goes to the files.
    /// </summary>
    private async Task<HardwareRuntimeRequest?> ScopeAsync(Guid layoutId, bool refresh,
        CancellationToken cancellationToken)
    {
        // A periodic observation reuses the held scope while it names this
        // checkout and central has not asked to re-read.
        if (!refresh)
        {
            if (HeldScope(layoutId) is { } held)
            {
                return held;
            }

            lock (gate)
            {
                var fresh = DateTimeOffset.UtcNow - scopeReadAt < ScopeRereadFloor;
                // The cache is used when it names this layout and is either not stale or still
                // under the 30-second floor.
                if (scope is { } cached && cached.LayoutId == layoutId && (!scopeStale || fresh))
                {
                    return cached;
                }

                // A recent failed read must not become a loop of full reads
                // per tick.
                if (scope is null && scopeFailed &&
                    DateTimeOffset.UtcNow - scopeReadAt < FailedScopeFloor)
                {
                    return null;
                }
            }
        }

        var files = (await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true));
        // Fails when the read fails, no mount is set, another layout is selected, or the layout is
        // not listed.
        if (!files.Success || files.Files.MountId is not { } mountId ||
            files.Files.SelectedLayoutId != layoutId ||
            files.Files.Layouts.FirstOrDefault(row => row.LayoutId == layoutId) is not { } layout)
        {
            lock (gate)
            {
                // This also restarts the age of any cached stale scope for this layout, so it
                // counts as fresh again for the next 30 seconds.
                scopeReadAt = DateTimeOffset.UtcNow;
                scopeFailed = true;
            }

            return null;
        }

        var value = new HardwareRuntimeRequest(
            mountId, layout.LayoutId, files.Files.CatalogRevision, layout.DefinitionRevision, null, null);
        lock (gate)
        {
            // Success replaces the cache and clears both flags.
            scope = value;
            scopeReadAt = DateTimeOffset.UtcNow;
            scopeStale = false;
            scopeFailed = false;
        }

        return value;
    }

    private void MarkScopeStale()
    {
        lock (gate)
        {
            scopeStale = true;
        }
    }

    private static HardwareConnectionRuntimeRead Read(HardwareRuntimeResult result, Guid? acted)
    {
        var rows = new Dictionary<Guid, HardwareConnectionLiveState>();
        // A default or empty connection list leaves rows empty; a repeated connection id keeps its
        // last row.
        if (result.Runtime is { } snapshot && !snapshot.Connections.IsDefaultOrEmpty)
        {
            foreach (var row in snapshot.Connections)
            {
                rows[row.ConnectionId] = Live(row);
            }
        }

        if (result.Success)
        {
            return new HardwareConnectionRuntimeRead(true, rows, null, null);
        }

        // A failure without a message is reported as the generic unavailable reason.
        var reason = result.ErrorMessage ?? "hardware_runtime_unavailable";
        // The acted connection's own detail wins; otherwise the detail is derived from the overall
        // reason.
        var detail = acted is { } id && rows.TryGetValue(id, out var state) && state.Detail is { } own
            ? own
            : UserAccountViewModel.HardwareRuntimeReason(reason);
        return new HardwareConnectionRuntimeRead(false, rows, detail, reason);
    }

    /// <summary>
    /// Maps a runtime row to a UI state: e.g. phase "Listening" with the transport held is running
    /// and shows "Connected"; phase "Connected" with the transport released is neither running nor
    /// owed and shows "Not connected". Phase matching is case-sensitive, and an operator state or
    /// detail overrides the derived text.
    /// </summary>
    internal static HardwareConnectionLiveState Live(HardwareRuntimeConnection row)
    {
        var running = row.Phase is "Connected" or "Listening" && !row.TransportReleased;
        var owed = !running && row.Phase is "Opening" or "Created" or "Connecting";
        var state = row.OperatorState ?? (running ? "Connected"
            : owed ? "Connecting"
            : row.Phase == "Disabled" ? "Turned off"
            : "Not connected");
        // A reason-based detail appears only for rows neither running nor pending and only for
        // non-benign reasons; the last flag is true while the transport is still held.
        return new HardwareConnectionLiveState(
            row.ConnectionId,
            state,
            row.OperatorDetail ?? (!running && !owed && row.Reason is { } reason && !Benign(reason)
                ? UserAccountViewModel.HardwareRuntimeReason(reason)
                : null),
            running,
            owed,
            !row.TransportReleased);
    }

    /// <summary>
    /// Reasons that mean a normal close or disablement, so no error detail is shown for them.
    /// </summary>
    private static bool Benign(string reason) => reason is "hardware_runtime_unavailable" or "connection_closed"
        or "connection_cancelled" or "hardware_connection_cancelled" or "hardware_connection_disabled";

    /// <summary>
    /// The layout-changed reason gets a fixed instruction; any other reason uses the shared reason
    /// text.
    /// </summary>
    private static HardwareConnectionRuntimeRead Refused(string reason) =>
        HardwareConnectionRuntimeRead.Refused(
            reason,
            reason == "organization_layout_selection_changed"
                ? "The open layout changed. Open Hardware Setup again from the menu."
                : UserAccountViewModel.HardwareRuntimeReason(reason));

    private static HardwareConnectionRuntimeRead Unavailable() => HardwareConnectionRuntimeRead.Refused(
        "hardware_runtime_unavailable",
        "This computer has no local hardware runtime, so connections cannot be opened here.");
}

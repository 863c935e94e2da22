/*
 * Builds the cab assignment board and sends assign and release commands, all gated on Scope(),
 * which exists only while the account's physical startup owns the runtime. Every command goes
 * through SendAsync, which narrows the account to the cab assignment client (throwing when it is
 * absent) and drains that client afterwards. The assignmentRevision field is shared state:
 * GetBoardAsync and AssignAsync store the revision each snapshot reports, and AssignAsync sends
 * the stored value as the expected revision. It starts at zero, so reading the board before
 * assigning supplies a real revision. ReleaseAsync instead takes the revision from the client's
 * held snapshot.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The throttle assignment board over the backend's physical cab routes: the running attended
/// scope's cab assignments, the cabs the hardware has seen, and the decoders another controller
/// holds. A train is identified by its train id (the board's consist id); a cab by the observation
/// the backend made of it.
/// </summary>
public sealed class NativeThrottleService : IThrottleService
{
    private const string Operation = "physical.cabs";
    private readonly IUserAccountClient account;
    private readonly ISessionContextCoordinator? sessionContext;
    /// <summary>
    /// Read and written through Interlocked so board reads and assigns running together do not tear
    /// the 64-bit value.
    /// </summary>
    private long assignmentRevision;

    public NativeThrottleService(IUserAccountClient account, ISessionContextCoordinator? sessionContext = null)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        // Optional; when it is null, the board's session id is null.
        this.sessionContext = sessionContext;
    }

    public async Task<ThrottleAssignmentBoardView> GetBoardAsync(CancellationToken cancellationToken = default)
    {
        // With no attended physical session there is nothing to assign to: an empty board.
        if (Scope() is not { } scope)
        {
            return Empty();
        }

        // Any failure here throws; NativeHardwareTelemetryService.GetThrottlesAsync rethrows that
        // exception as InvalidOperationException.
        var snapshot = await SendAsync(client => client.ObservePhysicalCabAssignmentsAsync(new PhysicalCabAssignmentRequest(scope), cancellationToken))
            .ConfigureAwait(false);
        if (!snapshot.Success || snapshot.Assignments is not { } cabs)
        {
            throw new NativeCatalogUnavailableException(Operation, snapshot.ErrorMessage ?? "physical_cabs_unavailable");
        }

        Interlocked.Exchange(ref assignmentRevision, cabs.AssignmentRevision);
        // Maps each connection id to the name on its first observation; later rows for the same
        // connection are ignored. Used only to name who holds a contested decoder.
        var connections = cabs.Observations
            .GroupBy(row => row.ConnectionId)
            .ToDictionary(group => group.Key, group => group.First().ConnectionName);
        // For example, with consist addresses 3, 5 and 7 and only 3 assigned, the suggested
        // address is 5. The holder of a contested decoder is named by its connection name if it
        // was observed, otherwise by its cab id, otherwise as "the command station".
        return new ThrottleAssignmentBoardView(
            cabs.Assignments.Select(row => new ThrottleAssignmentView(
                row.VirtualAddress,
                row.TrainId.ToString("D"),
                row.TrainName,
                CabName(row.SourceConnectionName, row.CabId),
                row.TrainId,
                row.LeadDccAddress,
                SourceConnectionId: row.SourceConnectionId)).ToArray(),
            // The first of the board's consist addresses that no assignment holds; -1 when every one is taken.
            SuggestedVirtualAddress: cabs.Consists.Select(row => row.VirtualAddress)
                .Except(cabs.Assignments.Select(row => row.VirtualAddress))
                .DefaultIfEmpty(-1)
                .First(),
            cabs.Observations.Where(row => row.MatchingTrainId is null).Select(row => row.VirtualAddress).Distinct().ToArray(),
            cabs.Consists.Select(row => new ConsistOptionView(row.TrainId.ToString("D"), row.TrainName, row.VirtualAddress)).ToArray(),
            cabs.Observations.Select(row => new ThrottleCabCandidateView(row.ObservationId, CabName(row.ConnectionName, row.CabId), row.VirtualAddress)).ToArray(),
            sessionContext?.Current?.OpsSessionId,
            cabs.AssignmentRevision,
            cabs.Contested.Select(row => new ThrottleContestedDecoderView(
                row.TrainId?.ToString("D") ?? string.Empty,
                row.RealDccAddress,
                connections.TryGetValue(row.ConnectionId, out var name) ? name : row.CabId ?? "the command station")).ToArray());
    }

    public async Task<AssignThrottleResultView> AssignAsync(AssignThrottleRequest request, CancellationToken cancellationToken = default)
    {
        // A null request throws instead of returning a refusal.
        ArgumentNullException.ThrowIfNull(request);
        if (Scope() is not { } scope)
        {
            return new AssignThrottleResultView(false, request.VirtualAddress, Reason: "No attended session is running. Start the session first.");
        }

        // The consist id must parse as a non-empty Guid. The board writes ids in "D" form, so its
        // own ids parse here.
        if (!Guid.TryParse(request.ConsistId, out var trainId) || trainId == Guid.Empty)
        {
            return new AssignThrottleResultView(false, request.VirtualAddress, Reason: "Choose the train to assign the cab to.");
        }

        var command = new PhysicalCabAssignmentRequest(scope, trainId, request.CabDeviceId, Interlocked.Read(ref assignmentRevision));
        // A confirmed takeover first brings the contested decoder under this session's control.
        var result = await SendAsync(client => request.AllowDecoderTakeover
                ? client.TakeoverPhysicalCabDecoderAsync(command, cancellationToken)
                : client.AssociatePhysicalCabAsync(command, cancellationToken))
            .ConfigureAwait(false);
        // The revision is stored whenever a snapshot comes back, even on failure, so the next
        // assign sends the latest revision.
        if (result.Assignments is { } after)
        {
            Interlocked.Exchange(ref assignmentRevision, after.AssignmentRevision);
        }

        var assigned = result.Assignments?.Assignments.FirstOrDefault(row => row.TrainId == trainId);
        // Success needs both a successful send and the train in the returned snapshot. On success
        // the address is the one the backend assigned; on failure the requested address is echoed,
        // with a reason taken from the error message or, failing that, from the snapshot.
        return result.Success && assigned is not null
            ? new AssignThrottleResultView(true, assigned.VirtualAddress, assigned.CommandStatus)
            : new AssignThrottleResultView(false, request.VirtualAddress, Reason: NativeCatalogFailure.Describe(Operation, result.ErrorMessage ?? result.Assignments?.Reason));
    }

    public async Task<ReleaseThrottleResultView> ReleaseAsync(int virtualAddress, CancellationToken cancellationToken = default)
    {
        if (Scope() is not { } scope)
        {
            return new ReleaseThrottleResultView(ThrottleReleaseOutcome.Refused, "No attended session is running.");
        }

        // Uses the snapshot the client already holds, without fetching a new one. Client() throws
        // when the backend lacks the cab surface.
        var current = Client().CurrentPhysicalCabAssignments;
        if (current?.Assignments.FirstOrDefault(row => row.VirtualAddress == virtualAddress) is not { } assignment)
        {
            return new ReleaseThrottleResultView(ThrottleReleaseOutcome.Refused, "No cab is assigned at that address.");
        }

        var result = await SendAsync(client => client.ReleasePhysicalCabAsync(
                new PhysicalCabAssignmentRequest(scope, assignment.TrainId, ExpectedAssignmentRevision: current.AssignmentRevision),
                cancellationToken))
            .ConfigureAwait(false);
        // A failed send is reported as Refused with the described error.
        if (!result.Success)
        {
            return new ReleaseThrottleResultView(ThrottleReleaseOutcome.Refused, NativeCatalogFailure.Describe(Operation, result.ErrorMessage));
        }

        // A successful send whose snapshot still lists the train has not been confirmed yet.
        return result.Assignments?.Assignments.Any(row => row.TrainId == assignment.TrainId) == true
            ? new ReleaseThrottleResultView(ThrottleReleaseOutcome.Unconfirmed, "The release was sent; the backend has not confirmed it yet.")
            : new ReleaseThrottleResultView(ThrottleReleaseOutcome.Released);
    }

    /// <summary>
    /// Suggested address -1 and empty lists, matching a board where every address is taken.
    /// </summary>
    private ThrottleAssignmentBoardView Empty() =>
        new([], -1, [], [], [], sessionContext?.Current?.OpsSessionId);

    /// <summary>The running attended scope, when a configured physical startup owns the runtime.</summary>
    private PhysicalStartupRequest? Scope() =>
        account is IPhysicalStartupClient { CurrentPhysicalStartup: { OwnsRuntime: true } configured }
            ? new PhysicalStartupRequest(
                configured.MountId,
                configured.LayoutId,
                configured.CatalogRevision,
                configured.DefinitionRevision,
                configured.RuntimeId,
                configured.SessionId)
            : null;

    private IPhysicalCabAssignmentClient Client() =>
        account as IPhysicalCabAssignmentClient
        ?? throw new InvalidOperationException("This backend does not carry physical cab assignment.");

    private async Task<PhysicalCabAssignmentResult> SendAsync(Func<IPhysicalCabAssignmentClient, Task<PhysicalCabAssignmentResult>> send)
    {
        var client = Client();
        try
        {
            return await send(client).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when send throws; the exception then continues to the caller.
            await client.DrainPhysicalCabAssignmentsAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, "Yard" with cab id "2" gives "Yard cab 2"; a blank cab id gives just "Yard".
    /// </summary>
    private static string CabName(string connectionName, string? cabId) =>
        string.IsNullOrWhiteSpace(cabId) ? connectionName : connectionName + " cab " + cabId;
}

/*
 * Adapts an account client into a hardware-learn client, checking start, status and stop requests
 * before forwarding them to the account's native learn backend. Each backend call goes through
 * SendAsync, which turns failures other than caller cancellation into an offline result and then
 * attempts to drain the backend. Backend results are mapped into snapshots, and account-level
 * error codes are collapsed into a smaller set of reasons.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

public sealed class NativeHardwareLearnerClient : IHardwareLearnerClient
{
    private readonly INativeHardwareLearnClient backend;
    private readonly IUserAccountClient account;
    public NativeHardwareLearnerClient(IUserAccountClient account)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        // The account object itself must implement the native learn interface, or construction
        // throws, so this client can only be built over such accounts.
        backend = account as INativeHardwareLearnClient ?? throw new InvalidOperationException("This backend does not listen for hardware.");
    }
    public bool IsConfigured
    {
        get
        {
            var observation = account.Current;
            // Current is read once, so the connection flag and the local-operation check describe
            // the same observation.
            return observation.IsConnected && UserAccountOperating.OperatesLocally(observation.Snapshot);
        }
    }
    public async Task<HardwareLearnMutationResult> StartAsync(HardwareLearnStartRequest request, CancellationToken cancellationToken = default)
    {
        // Rejects null requests, empty session ids, blank modes and durations outside 1 to 600
        // seconds without contacting the backend; for example, 0 or 601 returns
        // invalid_learn_request.
        if (request is null || request.LearnSessionId == Guid.Empty || string.IsNullOrWhiteSpace(request.Mode) || request.DurationSeconds < 1 || request.DurationSeconds > 600)
            return Failure("invalid_learn_request");
        // Mode is trimmed and lowercased, so " Scan " becomes "scan". Null connection or kind
        // lists become empty immutable arrays, and ToArray gives the command its own arrays.
        var command = new HardwareLearnStartCommand(request.LearnSessionId, request.Mode.Trim().ToLowerInvariant(), request.DurationSeconds, ImmutableCollectionsMarshal.AsImmutableArray((request.ConnectionIds ?? Array.Empty<Guid>()).ToArray()), ImmutableCollectionsMarshal.AsImmutableArray((request.KindFilters ?? Array.Empty<string>()).ToArray()));
        var result = await SendAsync(token => backend.StartHardwareLearnAsync(command, token), cancellationToken).ConfigureAwait(true);
        var snapshot = Map(result);
        // Success requires the call to succeed, be accepted, and map to an available snapshot. An
        // error is only reported when the snapshot is unavailable.
        return new HardwareLearnMutationResult(result.Success && result.Accepted && snapshot.Available, snapshot, snapshot.Available ? null : snapshot.Error);
    }
    public async Task<HardwareLearnSnapshot> GetStatusAsync(Guid learnSessionId, CancellationToken cancellationToken = default)
    {
        if (learnSessionId == Guid.Empty) return HardwareLearnSnapshot.Unavailable("invalid_learn_session_id");
        return Map(await SendAsync(token => backend.ObserveHardwareLearnAsync(learnSessionId, token), cancellationToken).ConfigureAwait(true));
    }
    public async Task<HardwareLearnMutationResult> StopAsync(Guid learnSessionId, CancellationToken cancellationToken = default)
    {
        if (learnSessionId == Guid.Empty) return Failure("invalid_learn_session_id");
        var result = await SendAsync(token => backend.StopHardwareLearnAsync(learnSessionId, token), cancellationToken).ConfigureAwait(true);
        var snapshot = Map(result);
        return new HardwareLearnMutationResult(result.Success && result.Accepted && snapshot.Available, snapshot, snapshot.Available ? null : snapshot.Error);
    }
    private async Task<HardwareLearnResult> SendAsync(Func<CancellationToken, Task<HardwareLearnResult>> send, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation requested through the caller's token propagates. Any other exception,
            // including cancellation from another token, becomes a failed result carrying
            // engine_offline_or_unauthorized.
            try { return await send(cancellationToken).ConfigureAwait(true); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception) { return new HardwareLearnResult(false, false, null, "engine_offline_or_unauthorized"); }
        }
        finally
        {
            // Draining is attempted after every send, whether it succeeded or failed. Its
            // exceptions are swallowed so they never replace the send's outcome.
            try { await backend.DrainHardwareLearnAsync().ConfigureAwait(true); }
            catch { }
        }
    }
    private static HardwareLearnSnapshot Map(HardwareLearnResult result)
    {
        // Learn data is ignored unless Success is set, so a failed result maps to an unavailable
        // snapshot even if it carries data.
        var learn = result.Success ? result.Learn : null;
        if (learn is null) return HardwareLearnSnapshot.Unavailable(Reason(result.ErrorMessage));
        var candidates = new List<HardwareLearnCandidate>(learn.Candidates.Length);
        foreach (var c in learn.Candidates) candidates.Add(new HardwareLearnCandidate(c.ConnectionId, c.ProtocolId, c.Kind, c.ProtocolAddress, c.CanonicalAddress, c.CanonicalAddressStatus, c.Persistable, c.Confidence, c.FirstObservedAt, c.LastObservedAt, c.ObservationCount, c.EvidenceSources));
        var activity = new List<HardwareLearnActivityEntry>();
        activity.AddRange(learn.Activity.Select(row => new HardwareLearnActivityEntry(row.Sequence, row.AtUtc, row.ConnectionId, row.ProtocolId, row.Kind, row.ProtocolAddress, row.Evidence)));
        return new HardwareLearnSnapshot(true, learn.Active, learn.LearnSessionId, learn.Mode, learn.DurationSeconds, learn.StartedAt, learn.ExpiresAt, learn.EndReason, null, learn.ConnectionFilter, learn.KindFilter, learn.SupportedKinds, learn.UnsupportedKinds, candidates, learn.LimitReason, activity.AsReadOnly(), learn.EventCount, learn.ElapsedSeconds);
    }
    /// <summary>
    /// Null or empty errors and the pairing, auth, disconnect, stopping and cleanup codes all
    /// become engine_offline_or_unauthorized. account_outcome_uncertain becomes
    /// engine_listen_still_working, and any other code passes through unchanged.
    /// </summary>
    private static string Reason(string error) => error is null or "" or "account_unpaired" or "auth_required" or "auth_account_changed" or "account_disconnected" or "account_stopping" or "account_cleanup_failed" ? "engine_offline_or_unauthorized" : error == "account_outcome_uncertain" ? "engine_listen_still_working" : error;
    /// <summary>
    /// Builds an unsuccessful result whose snapshot and error carry the same code.
    /// </summary>
    private static HardwareLearnMutationResult Failure(string error) => new(false, HardwareLearnSnapshot.Unavailable(error), error);
}

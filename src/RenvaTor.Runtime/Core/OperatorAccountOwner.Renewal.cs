using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    private static readonly AsyncLocal<CallbackFrame?> Callbacks = new();
    // Renewal retries back off on attempt alone: 15 seconds, doubling up to the two-minute ceiling.
    private static readonly TimeSpan RenewalRetryBase = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RenewalRetryCeiling = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan RenewalGuard = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Callers can await this to wait out the renewal chain running at the moment of the read.
    /// </summary>
    internal Task? RenewalQuiet { get { lock (gate) return renewalInFlight; } }

    private UserAccountResult OrganizationSwitchUncertain(StoredOperatorCredential? prior, string? cause = null) =>
        Publish(new UserAccountSnapshot(
            UserAccountStatus.SessionError,
            prior?.UserId,
            prior?.Email,
            null,
            "auth_organization_switch_uncertain",
            true),
            cause: cause) with { Success = false, ErrorMessage = "auth_organization_switch_uncertain" };

    // The body receives the snapshot observed under the gate, because any account change can race this
    // method through the gate while the body runs.
    internal Task<UserAccountResult> OpenPackageAsync(
        Func<UserAccountSnapshot, Task<PackageOperatorAdmission>> open,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(open);
        return Admit(() => OpenPackageCoreAsync(open), cancellationToken);
    }

    private async Task<UserAccountResult> OpenPackageCoreAsync(Func<UserAccountSnapshot, Task<PackageOperatorAdmission>> open)
    {
        UserAccountSnapshot observed;
        lock (gate)
        {
            if (stopping) return new UserAccountResult(false, snapshot, "auth_account_stopped");
            observed = SnapshotLocked();
        }
        // A signed-in operator has no package to open.
        if (observed.Status == UserAccountStatus.SignedIn)
            return new UserAccountResult(false, observed, "package_signed_in");
        // The callback runs outside the gate and may take arbitrarily long; only the snapshot
        // captured above is passed in.
        var admission = await open(observed).ConfigureAwait(false);
        var refusal = admission.Refusal;
        // A refusal wins over any identity the admission also carries.
        if (refusal is not null) return new UserAccountResult(false, Snapshot, refusal);
        var identity = admission.Identity;
        if (identity is null) return new UserAccountResult(false, Snapshot, "package_malformed");
        // Refused rather than superseded. The body's account read is outside the gate, so another path
        // may have acted in between; admitting the package on a snapshot the body no longer saw would
        // wave an operator through with a changed account.
        lock (gate)
        {
            var current = SnapshotLocked();
            if (stopping) return new UserAccountResult(false, current, "auth_account_stopped");
            // The body ran outside the gate, so any difference from the snapshot it was handed
            // means the account moved under it.
            if (current != observed)
                return new UserAccountResult(false, current, "auth_account_changed");
        }
        return PublishPackageOperator(identity);
    }

    internal Task<UserAccountResult> ClosePackageAsync(
        Func<Task<string?>> close,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(close);
        return Admit(async () =>
        {
            var current = Snapshot;
            if (current.Status != UserAccountStatus.PackageSignedIn)
                return new UserAccountResult(false, current, "package_not_open");
            // Closing runs before any state change, so a failed close leaves the package session
            // published.
            var createFailure = await close().ConfigureAwait(false);
            // The account state keeps what it knows so the failure reaches the user who still holds
            // the package.
            if (createFailure is not null)
                return new UserAccountResult(false, Snapshot, createFailure);
            // Only a successful close moves the account back through restore.
            return await RestoreCoreAsync(null).ConfigureAwait(false);
        }, cancellationToken);
    }

    private async Task<UserAccountResult> RunPackageOperationCoreAsync(
        Guid organizationId,
        Func<UserAccountSnapshot, Task<string?>> operation,
        UserAccountSnapshot? expectedAccount)
    {
        UserAccountSnapshot current;
        lock (gate)
        {
            current = SnapshotLocked();
            if (stopping) return new UserAccountResult(false, current, "auth_account_stopped");
            // When expectedAccount is null, only the PackageSignedIn status and the organization
            // are checked, not snapshot equality.
            if (current.Status != UserAccountStatus.PackageSignedIn ||
                expectedAccount is not null && current != expectedAccount)
                return new UserAccountResult(false, current, "auth_account_changed");
            if (current.AuthorizedOrganizationId != organizationId)
                return new UserAccountResult(false, current, "package_organization_different");
        }
        // The operation runs outside the gate, and the result carries the snapshot as it stands
        // afterwards, not the one it was given.
        var failure = await operation(current).ConfigureAwait(false);
        return new UserAccountResult(failure is null, Snapshot, failure);
    }

    // A failed login from an open package leaves the package operator in place and reports the failure.
    private async Task<UserAccountResult> LoginFromEitherDoorAsync(
        string email,
        string password,
        string deviceName,
        Func<Task>? signedIn)
    {
        var before = Snapshot;
        var result = await LoginCoreAsync(email, password, deviceName).ConfigureAwait(false);
        if (result.Success && result.Account.Status == UserAccountStatus.SignedIn)
        {
            if (signedIn is not null) await signedIn().ConfigureAwait(false);
            return result;
        }
        // Only a failed login that started from an open package with a complete identity falls
        // back. Any other failure is returned as the login produced it.
        if (before.Status != UserAccountStatus.PackageSignedIn ||
            before.AuthorizedOrganizationId is not { } organizationId ||
            before.UserId is not { } userId)
            return result;
        // Republishing restores the package operator over whatever the failed login published,
        // while still reporting failure.
        return PublishPackageOperator(new PackageOperatorIdentity(organizationId, userId))
            with { Success = false, ErrorMessage = result.ErrorMessage ?? "auth_account_unavailable" };
    }

    private UserAccountResult PublishPackageOperator(PackageOperatorIdentity identity)
    {
        // An empty organization or exporting user is rejected before anything is published or the
        // attempt counter is touched.
        if (identity.OrganizationId == Guid.Empty || identity.ExportingUserId == Guid.Empty)
            return new UserAccountResult(false, Snapshot, "package_offline_identity_missing");
        lock (gate)
        {
            // Entering a package session restarts the renewal ladder from zero.
            renewalAttempt = 0;
        }
        return Publish(new UserAccountSnapshot(
            UserAccountStatus.PackageSignedIn,
            identity.ExportingUserId,
            null,
            identity.OrganizationId,
            null,
            false),
            null,
            null);
    }

    private void ScheduleRenewalLocked()
    {
        renewal?.Dispose();
        renewal = null;
        if (stopping) return;
        TimeSpan delay;
        if (snapshot.Status == UserAccountStatus.SignedIn && currentGrant is { } grant)
        {
            var now = clock.GetUtcNow();
            // Time left before expiry, minus the five-second guard. For a grant with ExpiresIn
            // 3600 received just now, this is 3595 s.
            var remaining = grant.ReceivedAtUtc.AddSeconds(grant.ExpiresIn) - now - RenewalGuard;
            // Once inside the guard window, no renewal is scheduled at all.
            if (remaining <= TimeSpan.Zero) return;
            // 80% of the token's life on the first attempt, the backoff ladder after that.
            var normal = renewalAttempt == 0
                ? grant.ReceivedAtUtc.AddSeconds(grant.ExpiresIn * 0.8) - now
                : Backoff(renewalAttempt);
            // Neither the 80% point nor a backoff step may land past the guarded expiry. For
            // ExpiresIn 3600, the first attempt fires at 2880 s, which is under 3595 s.
            delay = normal > remaining ? remaining : normal;
        }
        else if (snapshot.Status == UserAccountStatus.Refreshing)
        {
            // A Refreshing account that never entered the ladder gets no timer.
            if (renewalAttempt <= 0) return;
            // Resumes the ladder an interruption cut short.
            delay = Backoff(renewalAttempt);
        }
        else
        {
            return;
        }
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // A one-shot timer, since the period is infinite. The static lambda takes the owner
        // through the state argument so the callback captures nothing.
        try { renewal = clock.CreateTimer(static state => ((OperatorAccountOwner)state!).BeginRenewal(), this, delay, Timeout.InfiniteTimeSpan); }
        // A time the provider rejects leaves no renewal scheduled.
        catch { renewal = null; }
    }

    private static TimeSpan Backoff(int attempt)
    {
        // Clamping the attempt to at least 1 and capping the shift at 20 keeps the left shift from
        // overflowing the tick count. Attempt 1 gives 15 s, 2 gives 30 s, 3 gives 60 s, 4 gives
        // 120 s, and 5 or more shifts to 240 s and is cut back to 120 s.
        var ticks = RenewalRetryBase.Ticks << Math.Min(Math.Clamp(attempt - 1, 0, MaximumRenewalAttempt), 20);
        return TimeSpan.FromTicks(Math.Min(ticks, RenewalRetryCeiling.Ticks));
    }

    private void BeginRenewal()
    {
        Task? previous;
        lock (gate)
        {
            if (stopping) return;
            previous = renewalInFlight;
            // Each renewal is chained behind the previous one, so at most one RenewAsync runs at a
            // time even when timers overlap.
            renewalInFlight = Task.Run(async () =>
            {
                // Drain only: a faulted prior invocation must not mint a second fault here, nor may a
                // canceled one.
                try { if (previous is not null) await previous.ConfigureAwait(false); } catch { }
                // Admission happens in the renewal task, not at timer callback.
                await RenewAsync().ConfigureAwait(false);
            });
        }
    }

    private async Task RenewAsync()
    {
        UserAccountResult result;
        try { result = await Admit(RenewCoreAsync, CancellationToken.None).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return; }
        catch (Exception failed) { RuntimeTrace.Write($"account renewal failed: {failed.GetType().Name}: {RuntimeTrace.Bounded(failed.Message)}"); return; }
        // Only a busy account retries; it goes back on the backoff ladder.
        if (result.ErrorMessage != "auth_account_busy") return;
        lock (gate)
        {
            if (stopping) return;
            // Moving off attempt 0 makes the reschedule use the backoff ladder instead of the 80%
            // point.
            if (renewalAttempt == 0) renewalAttempt = 1;
            ScheduleRenewalLocked();
        }
    }

    private async Task<UserAccountResult> RenewCoreAsync()
    {
        CredentialStoreSnapshot stored;
        CloudAccessGrant? held;
        lock (gate)
        {
            if (stopping) return new UserAccountResult(false, snapshot, "auth_account_stopped");
            var current = SnapshotLocked();
            if (current.Status is not UserAccountStatus.Refreshing and not UserAccountStatus.SignedIn)
                return StandDownLocked("auth_renewal_not_required");
            // Only a real renewal has a token to race; a Refreshing retry holds none.
            held = current.Status == UserAccountStatus.SignedIn ? currentGrant : null;
        }
        stored = await ReadAsync().ConfigureAwait(false);
        UserAccountResult result;
        if (stored.Disposition != CredentialStoreDisposition.Active)
        {
            // A stored credential that is not Active ends the renewal cycle rather than retrying.
            lock (gate) return StandDownLocked("auth_renewal_not_required");
        }
        else
        {
            result = await RefreshAsync(stored, held).ConfigureAwait(false);
        }
        return result;
    }

    // The cycle ends rather than idles. A timer already handed to the worker may still fire, so the
    // renewal reads the account state rather than trusting that Dispose reached it first.
    private UserAccountResult StandDownLocked(string reason)
    {
        // Resetting the attempt means a later schedule starts from the 80% point again.
        renewalAttempt = 0;
        renewal?.Dispose();
        renewal = null;
        return new UserAccountResult(false, snapshot, reason);
    }

    private sealed class AccountFailure(string reason) : Exception(reason)
    {
        internal string Reason { get; } = reason;
    }

    internal sealed record CatalogOutcome<T>(bool Success, UserAccountSnapshot Account, T? Value, string? Reason)
        where T : class
    {
        public string? OperatorMessage { get; init; }
        public string? Detail { get; init; }
    }

    private sealed class CallbackFrame(OperatorAccountOwner owner, CallbackFrame? parent)
    {
        internal volatile bool Active = true;
        internal OperatorAccountOwner Owner { get; } = owner;
        internal CallbackFrame? Parent { get; } = parent;
    }
}

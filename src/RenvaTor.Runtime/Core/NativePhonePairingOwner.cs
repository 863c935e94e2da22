using System.Globalization;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The native app's phone pairing owner: mints six-digit pairing codes, redeems them into
/// guest bearers, invalidates codes, revokes redeemed phones and tracks each phone's control
/// lease.
/// </summary>
/// <remarks>
/// <para>
/// This owner deliberately holds NO storage or kiosk reference of its own. Every "current
/// authority" question is answered by <see cref="NativePhysicalStartupOwner"/> —
/// <c>EvaluatePhoneTrainGrant</c> decides whether a grant is still current, and this owner
/// consumes that one decision on every mint, redeem, refresh and read.
/// </para>
/// </remarks>
internal sealed class NativePhonePairingOwner : IDisposable
{
    /// <summary>Refusal reason used when the shared lease timer cannot be created.</summary>
    internal const string LeaseTimerUnavailable = "phone_lease_timer_unavailable";

    /// <summary>Six-digit pairing-code contract.</summary>
    private const int PinDigits = 6;

    /// <summary>Code lifetime clamp floor.</summary>
    private const int MinimumTtlSeconds = 1;

    /// <summary>Code lifetime clamp ceiling.</summary>
    private const int MaximumTtlSeconds = 60 * 60;

    /// <summary>Live codes actually searchable by redemption/invalidation.</summary>
    private const int MaximumLiveCodes = 64;

    /// <summary>Bounded number of retained code rows, live or tombstoned.</summary>
    private const int MaximumRetainedCodes = 4096;

    /// <summary>Random allocation retries before refusing.</summary>
    private const int MaximumCodeAttempts = 32;

    private const int TombstoneMinutes = 15;

    /// <summary>How long a code's record is kept past its expiry — long enough that a retry
    /// can still be told "already used" rather than "invalid", bounded so already-expired
    /// records do not pile up unboundedly.
    /// </summary>
    private static readonly TimeSpan TombstoneLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Burst-failure sliding window: <see cref="FailedAttemptLimit"/> wrong codes
    /// within it lock a redeemer out for <see cref="LockoutSeconds"/>.</summary>
    private const int FailedAttemptWindowSeconds = 120;

    private const int FailedAttemptLimit = 10;

    private const int LockoutSeconds = 300;

    /// <summary>The role epoch carried in the bearer's role claims.</summary>
    private const int RoleEpoch = 1;

    /// <summary>Redeemer-state cap.</summary>
    private const int MaximumRedeemers = 256;

    /// <summary>Redeemed-device cap — bounds how many concurrently-held phone identities this
    /// owner tracks.</summary>
    private const int MaximumRedeemedDevices = 256;

    /// <summary>Bounds the human device label a pairing request may carry.</summary>
    private const int MaximumDisplayLength = 256;

    /// <summary>
    /// Lapse-action attempts after which a still-failing action is recorded as failed.
    /// </summary>
    private const int MaximumLapseActionAttempts = 5;
    private static readonly TimeSpan LapseActionRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The native physical startup owner that issues, evaluates and revokes every phone grant.
    /// </summary>
    private readonly NativePhysicalStartupOwner owner;
    private readonly SidecarJwtSigner signer;
    private readonly string build;
    private readonly TimeProvider clock;
    private ITimer? leaseTimer;

    private readonly object gate = new();

    /// <summary>Minted, un-redeemed-or-not-yet-expired pairing codes. Bounded per call by
    /// <see cref="PruneLocked"/>.</summary>
    private readonly List<CodeEntry> codes = new();

    /// <summary>
    /// Redeemed phone identities; <see cref="CheckOperateAuthority"/> reads this back on every
    /// later request. Keyed by the grant's device id rather than the code, so a brand-new code
    /// for the same phone replaces the same held identity instead of holding two live bearers
    /// at once.
    /// </summary>
    private readonly Dictionary<Guid, RedeemedDevice> devices = new();

    /// <summary>Per-redeemer burst-window state for wrong-code failures. Unknown and invalidated
    /// codes are scored; a used or expired code is not.</summary>
    private readonly Dictionary<string, RedeemerState> redeemers =
        new(StringComparer.Ordinal);
    private readonly List<Task> leaseWork = new();

    private bool disposed;

    /// <summary>
    /// <paramref name="owner"/>: the native physical startup owner that decides every grant.
    /// </summary>
    /// <param name="signer">
    /// This process's sidecar token issuer, used both to sign the bearers this owner mints and
    /// to verify the bearers phones present back.
    /// </param>
    internal NativePhonePairingOwner(
        NativePhysicalStartupOwner owner,
        SidecarJwtSigner signer,
        string build,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(build);
        this.owner = owner;
        this.signer = signer;
        this.build = build;
        clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The native shell's own local driver mints and reveals a six-digit code.
    /// </summary>
    internal NativePhonePairingMintResult Mint(
        Guid issuerActor,
        Guid trainId,
        string role,
        int ttlSeconds,
        Func<string> issuerAuthorization)
    {
        ArgumentNullException.ThrowIfNull(issuerAuthorization);
        lock (gate)
        {
            if (disposed) { return MintRefused("pairing_closed"); }
        }

        // The disposed check above runs before any grant exists, so a closed owner never asks the
        // authority owner to issue one. The grant is issued outside the lock because the authority
        // owner's calls are not made while holding this owner's lock.
        NativePhoneTrainGrantResult granted = owner.IssuePhoneTrainGrant(
            issuerActor, trainId, role, issuerAuthorization);
        if (!granted.Accepted || granted.Grant is null)
        {
            return MintRefused(granted.Reason ?? "native_physical_authority_changed");
        }

        // A code the product refuses to issue does not exist afterwards.
        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(granted.Grant, issuerAuthorization);
        if (!current.Accepted)
        {
            owner.RevokePhoneTrainGrant(issuerActor, granted.Grant, issuerAuthorization);
            return MintRefused(current.Reason ?? "native_physical_authority_changed");
        }

        // The requested lifetime is clamped to the range 1 to 3600 seconds. For example, 0 becomes
        // 1 and 7200 becomes 3600.
        int ttl = Math.Clamp(ttlSeconds, MinimumTtlSeconds, MaximumTtlSeconds);
        DateTimeOffset expiresAt = clock.GetUtcNow().AddSeconds(ttl);

        // The owner may have been disposed while the grant was being issued, so disposal is
        // checked again under the lock before the code row is added.
        string? code;
        lock (gate)
        {
            if (disposed)
            {
                code = null;
            }
            else
            {
                // Pruning first lets expired tombstones free their slots before the capacity
                // checks in AllocateCodeLocked run.
                PruneLocked();
                code = AllocateCodeLocked();
                if (code is not null)
                {
                    codes.Add(new CodeEntry(code, granted.Grant, issuerActor, expiresAt));
                }
            }
        }

        if (code is null)
        {
            // A closed owner or a full code table must not leave an unreachable live grant behind.
            owner.RevokePhoneTrainGrant(issuerActor, granted.Grant, issuerAuthorization);
            return MintRefused(disposed ? "pairing_closed" : "pairing_capacity");
        }

        return new NativePhonePairingMintResult(
            true, granted.Grant, code, expiresAt, Reason: null);
    }

    /// <summary>
    /// One phone redeems a six-digit code in one request. Wrong-attempt burst accounting is
    /// keyed by the handler's redeemer identity. A code for an already-held phone replaces that
    /// identity instead of stacking a second bearer.
    /// </summary>
    internal NativePhonePairingRedeemResult Redeem(PairRequest request, string redeemerKey)
    {
        // Redemption runs in two phases. The code is first checked under the lock, then the
        // authority owner is consulted outside it, and finally everything is re-checked under the
        // lock before the code is consumed.
        ArgumentNullException.ThrowIfNull(request);
        CodeEntry candidate;
        lock (gate)
        {
            if (disposed)
            {
                return RedeemFail(PairingErrorReason.PairingClosed, "pairing_closed");
            }

            // Pruning first folds any past-expiry live code into Expired, so the status checks
            // below see the terminal state.
            PruneLocked();
            if (string.IsNullOrEmpty(request.PairingCode))
            {
                return RedeemFail(PairingErrorReason.PairingCodeRequired, "PairingCodeRequired");
            }

            if (!PairingContract.IsPeerCompatible(
                    request.ProtocolVersion,
                    request.MinimumProtocolVersion,
                    request.MaximumProtocolVersion))
            {
                return RedeemFail(PairingErrorReason.VersionMismatch, "VersionMismatch");
            }

            if (request.OriginatorDisplay.Length > MaximumDisplayLength)
            {
                return RedeemFail(null, "pairing_display_invalid");
            }

            // The handler supplies the redeemer's stable key.
            if (string.IsNullOrEmpty(redeemerKey))
            {
                return RedeemFail(null, "pairing_redeemer_required");
            }

            // A key that is not yet tracked is refused when the redeemer table is full. Without
            // this, a caller could rotate keys and get unscored guesses, because
            // ScoreFailureLocked refuses to add new keys to a full table.
            if (RedeemerLockedOutLocked(redeemerKey)
                || (!redeemers.ContainsKey(redeemerKey)
                    && redeemers.Count >= MaximumRedeemers))
            {
                return RedeemFail(null, "pairing_throttled");
            }

            DateTimeOffset now = clock.GetUtcNow();
            CodeEntry? found = FindCodeLocked(request.PairingCode);
            if (found is null)
            {
                // Only unknown and invalidated codes count towards the lockout. A used or expired
                // code was once a real code, so retrying it is not treated as guessing.
                ScoreFailureLocked(redeemerKey);
                return RedeemFail(PairingErrorReason.InvalidCode, "InvalidCode");
            }

            // Used is checked before expiry so that a retry after a successful redeem still reads
            // "already used" for the whole tombstone period.
            if (found.Status == CodeStatus.Used)
            {
                return RedeemFail(PairingErrorReason.CodeAlreadyUsed, "CodeAlreadyUsed");
            }

            if (found.Status == CodeStatus.Invalidated)
            {
                // A revoked code reads to the caller exactly like one that never existed.
                ScoreFailureLocked(redeemerKey);
                return RedeemFail(PairingErrorReason.InvalidCode, "InvalidCode");
            }

            if (found.Status == CodeStatus.Expired || now >= found.ExpiresAt)
            {
                found.Status = CodeStatus.Expired;
                return RedeemFail(PairingErrorReason.CodeExpired, "CodeExpired");
            }

            candidate = found;
        }

        // Both authority calls happen without the lock held. Their results are applied only if the
        // same code row is still present and still Live afterwards.
        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(candidate.Grant, null);
        // Lease terms are only decided for a grant that is still current. A null value here means
        // the refusal at the current.Accepted check below takes effect first.
        NativeControlLeaseTerms? acceptedLapse = current.Accepted
            ? owner.DecideControlLeaseTerms(candidate.Grant, "direct")
            : null;
        lock (gate)
        {
            if (disposed)
            {
                return RedeemFail(PairingErrorReason.PairingClosed, "pairing_closed");
            }

            // While the lock was released, the row may have been pruned, invalidated, redeemed by
            // a concurrent request, or replaced by a new code with the same digits.
            // ReferenceEquals accepts only the exact row that was validated in phase one.
            CodeEntry? found = FindCodeLocked(request.PairingCode);
            if (found is null || !ReferenceEquals(found, candidate))
            {
                ScoreFailureLocked(redeemerKey);
                return RedeemFail(PairingErrorReason.InvalidCode, "InvalidCode");
            }

            if (found.Status == CodeStatus.Used)
            {
                return RedeemFail(PairingErrorReason.CodeAlreadyUsed, "CodeAlreadyUsed");
            }

            if (found.Status == CodeStatus.Invalidated)
            {
                ScoreFailureLocked(redeemerKey);
                return RedeemFail(PairingErrorReason.InvalidCode, "InvalidCode");
            }

            if (found.Status == CodeStatus.Expired || clock.GetUtcNow() >= found.ExpiresAt)
            {
                found.Status = CodeStatus.Expired;
                return RedeemFail(PairingErrorReason.CodeExpired, "CodeExpired");
            }

            if (!current.Accepted)
            {
                return RedeemFail(
                    PairingErrorReason.SessionTenureChanged,
                    current.Reason ?? "SessionTenureChanged");
            }

            // An unresolved, non-legacy lease rule refuses the incoming grant.
            if (acceptedLapse is not null && !acceptedLapse.Resolved && !acceptedLapse.Legacy)
            {
                return RedeemFail(null, acceptedLapse.Unresolved ?? "safety_lease_rule_unresolved");
            }

            // The timer is ensured before the code is consumed, so a timer failure leaves the code
            // still redeemable.
            if (acceptedLapse?.Resolved == true && !EnsureLeaseTimerLocked())
            {
                return RedeemFail(null, LeaseTimerUnavailable);
            }

            PruneLocked();
            // An existing device id is always allowed through, because redeeming it replaces the
            // device's entry instead of adding another one.
            if (devices.Count >= MaximumRedeemedDevices
                && !devices.ContainsKey(found.Grant.DeviceId))
            {
                return RedeemFail(null, "pairing_capacity");
            }

            string display = string.IsNullOrWhiteSpace(request.OriginatorDisplay)
                ? "Web user"
                : request.OriginatorDisplay;
            SidecarIdentity identity = GuestIdentity(found.Grant, display);

            // Signing happens before any state changes. If the signer has been disposed, the code
            // stays Live and no device entry is written.
            PairResponse response;
            try
            {
                response = Issue(identity);
            }
            catch (ObjectDisposedException)
            {
                return RedeemFail(PairingErrorReason.PairingClosed, "pairing_signer_unavailable");
            }

            found.Status = CodeStatus.Used;
            found.Display = display;
            var redeemedDevice = new RedeemedDevice(found.Grant, identity);
            if (acceptedLapse?.Resolved == true)
            {
                redeemedDevice.Lease = LeaseState.Start(
                    acceptedLapse,
                    "direct",
                    clock.GetUtcNow(),
                    handover: false);
            }

            // A second code for the same still-held phone overwrites this entry's own
            // identity — never a second live bearer for one device.
            devices[found.Grant.DeviceId] = redeemedDevice;
            // A new or replaced lease may have an earlier expiry than the one the timer is
            // currently armed for.
            ArmLeaseTimerLocked();
            return new NativePhonePairingRedeemResult(true, response, null, null);
        }
    }

    internal NativePhonePairingInvalidateResult Invalidate(
        Guid issuerActor,
        string? code,
        Func<string> issuerAuthorization)
    {
        ArgumentNullException.ThrowIfNull(issuerAuthorization);
        // An empty issuer or code is refused before the lock is taken, and no lookup is made for
        // it.
        if (issuerActor == Guid.Empty || string.IsNullOrEmpty(code))
        {
            return new NativePhonePairingInvalidateResult(
                false, "native_physical_startup_request_invalid");
        }

        CodeEntry candidate;
        lock (gate)
        {
            if (disposed)
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_closed");
            }

            PruneLocked();
            CodeEntry? found = FindCodeLocked(code);
            if (found is null)
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_code_unknown");
            }

            // Only the actor that minted a code may invalidate it.
            if (found.IssuerActor != issuerActor)
            {
                return new NativePhonePairingInvalidateResult(
                    false, "native_physical_control_claim_required");
            }

            // Invalidating a code twice reports success without revoking again.
            if (found.Status == CodeStatus.Invalidated)
            {
                return new NativePhonePairingInvalidateResult(true, null);
            }

            candidate = found;
        }

        // The revoke call is made outside the lock. If it reports
        // "native_physical_authority_changed", the grant is already gone upstream, so local
        // cleanup still goes ahead.
        NativePhoneTrainGrantResult revoked =
            owner.RevokePhoneTrainGrant(issuerActor, candidate.Grant, issuerAuthorization);
        if (!revoked.Accepted && revoked.Reason != "native_physical_authority_changed")
        {
            return new NativePhonePairingInvalidateResult(
                false, revoked.Reason ?? "native_physical_authority_changed");
        }

        lock (gate)
        {
            if (disposed)
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_closed");
            }

            CodeEntry? found = FindCodeLocked(code);
            if (found is null)
            {
                // Pruned out from under us between the two locks — the tombstone's retention
                // elapsed — so the code no longer exists to invalidate.
                devices.Remove(candidate.Grant.DeviceId);
                return new NativePhonePairingInvalidateResult(true, null);
            }

            // A different row under the same digits means the code was re-minted while the lock
            // was released. That new row belongs to someone else and is left alone.
            if (!ReferenceEquals(found, candidate) || found.IssuerActor != issuerActor)
            {
                return new NativePhonePairingInvalidateResult(
                    false, "native_physical_control_claim_required");
            }

            found.Status = CodeStatus.Invalidated;
            // The redeemed phone, if any, loses its held identity together with the code.
            // Re-arming the timer drops that phone's lease from the schedule.
            devices.Remove(found.Grant.DeviceId);
            ArmLeaseTimerLocked();
            return new NativePhonePairingInvalidateResult(true, null);
        }
    }

    /// <summary>Revokes one already-held phone identity's bearer. Every later read re-checks
    /// <see cref="NativePhysicalStartupOwner.EvaluatePhoneTrainGrant"/> anyway
    /// (see <see cref="AdmitRead"/>).</summary>
    internal NativePhonePairingInvalidateResult RevokeDevice(
        Guid issuerActor,
        Guid deviceId,
        Func<string> issuerAuthorization)
    {
        ArgumentNullException.ThrowIfNull(issuerAuthorization);
        if (issuerActor == Guid.Empty || deviceId == Guid.Empty)
        {
            return new NativePhonePairingInvalidateResult(
                false, "native_physical_startup_request_invalid");
        }

        RedeemedDevice candidate;
        lock (gate)
        {
            if (disposed)
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_closed");
            }

            PruneLocked();
            // Pruning first means a device whose role has expired reads as unknown here instead of
            // being revoked.
            if (!devices.TryGetValue(deviceId, out RedeemedDevice? found))
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_device_unknown");
            }

            if (found.Grant.IssuerActor != issuerActor)
            {
                return new NativePhonePairingInvalidateResult(
                    false, "native_physical_control_claim_required");
            }

            candidate = found;
        }

        NativePhoneTrainGrantResult revoked =
            owner.RevokePhoneTrainGrant(issuerActor, candidate.Grant, issuerAuthorization);
        if (!revoked.Accepted && revoked.Reason != "native_physical_authority_changed")
        {
            return new NativePhonePairingInvalidateResult(
                false, revoked.Reason ?? "native_physical_authority_changed");
        }

        lock (gate)
        {
            if (disposed)
            {
                return new NativePhonePairingInvalidateResult(false, "pairing_closed");
            }

            // Comparing the grant by reference lets a newer redeem for the same device survive a
            // revoke that was aimed at the older grant.
            if (!devices.TryGetValue(deviceId, out RedeemedDevice? retained)
                || !ReferenceEquals(retained.Grant, candidate.Grant))
            {
                // An unrelated re-redeem already overwrote (or the device is already gone) —
                // a second call reads successful, same as Invalidate above.
                return new NativePhonePairingInvalidateResult(true, null);
            }

            if (retained.Grant.IssuerActor != issuerActor)
            {
                return new NativePhonePairingInvalidateResult(
                    false, "native_physical_control_claim_required");
            }

            devices.Remove(deviceId);
            ArmLeaseTimerLocked();
            return new NativePhonePairingInvalidateResult(true, null);
        }
    }

    /// <summary>Re-issues a fresh bearer for a still-current redeemed phone.</summary>
    internal NativePhonePairingRefreshResult Refresh(string? bearer)
    {
        // Refresh issues a new bearer carrying the same canonical identity. The existing device
        // row is kept, so MatchesCanonical still accepts both the old bearer and the new one.
        lock (gate)
        {
            if (disposed)
            {
                return RefreshRefused("pairing_closed");
            }
        }

        if (!TryVerifyGuest(bearer, out SidecarToken? claims, out string? reason) || claims is null)
        {
            return RefreshRefused(reason ?? "invalid_bearer");
        }

        if (!TryMatchRedeemedDevice(claims.Identity, out RedeemedDevice? device, out reason)
            || device is null)
        {
            return RefreshRefused(reason ?? "native_physical_authority_changed");
        }

        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(device.Grant, null);
        if (!current.Accepted)
        {
            return RefreshRefused(current.Reason ?? "native_physical_authority_changed");
        }

        // A refresh counts as a lease use, but UseLease's result is ignored here. A refresh is
        // therefore never refused because of lease state.
        UseLease(device, "direct", LeaseUse.Refresh);
        try
        {
            // Issue is called without the lock held. A disposed signer turns into a refusal
            // instead of an exception.
            return new NativePhonePairingRefreshResult(true, Issue(device.Identity), Reason: null);
        }
        catch (ObjectDisposedException)
        {
            return RefreshRefused("pairing_signer_unavailable");
        }
    }

    /// <summary>Operate-authority answer for a phone bearer, decided by
    /// <see cref="AdmitRead"/>.</summary>
    internal OperateAuthorityResponse CheckOperateAuthority(string? bearer)
    {
        NativePhoneReadAdmission admission = AdmitRead(bearer);
        return admission.Accepted
            ? new OperateAuthorityResponse(true, "")
            : new OperateAuthorityResponse(false, admission.Reason ?? "native_physical_authority_changed");
    }

    /// <summary>
    /// The native phone-read admission. Verifies the bearer, matches this owner's own redeemed
    /// identity, and re-checks the grant's current authority; any refusal carries a reason,
    /// never a generic failure.
    /// </summary>
    internal NativePhoneReadAdmission AdmitRead(string? bearer)
    {
        lock (gate)
        {
            if (disposed)
            {
                return NativePhoneReadAdmission.Refused("pairing_closed");
            }
        }

        if (!TryVerifyGuest(bearer, out SidecarToken? claims, out string? reason) || claims is null)
        {
            return NativePhoneReadAdmission.Refused(reason ?? "invalid_bearer");
        }

        if (!TryMatchRedeemedDevice(claims.Identity, out RedeemedDevice? device, out reason)
            || device is null)
        {
            return NativePhoneReadAdmission.Refused(reason ?? "native_physical_authority_changed");
        }

        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(device.Grant, null);
        if (!current.Accepted)
        {
            return NativePhoneReadAdmission.Refused(
                current.Reason ?? "native_physical_authority_changed");
        }

        // The result of the lease use is ignored, so a read is admitted regardless of the lease
        // outcome.
        UseLease(device, "direct", LeaseUse.Read);
        return NativePhoneReadAdmission.Current(device.Grant, device.Identity);
    }

    /// <summary>
    /// Admits a positive phone-origin observation. Besides the normal current-holder check,
    /// a lapsed lease is permanently closed to such observations.
    /// </summary>
    internal NativePhoneReadAdmission AdmitPositive(string? bearer)
    {
        lock (gate)
        {
            if (disposed)
            {
                return NativePhoneReadAdmission.Refused("pairing_closed");
            }
        }

        if (!TryVerifyGuest(bearer, out SidecarToken? claims, out string? reason) || claims is null)
        {
            return NativePhoneReadAdmission.Refused(reason ?? "invalid_bearer");
        }

        if (!TryMatchRedeemedDevice(claims.Identity, out RedeemedDevice? device, out reason)
            || device is null)
        {
            return NativePhoneReadAdmission.Refused(reason ?? "native_physical_authority_changed");
        }

        lock (gate)
        {
            // A lapsed lease is refused before the authority owner is consulted. A positive
            // observation from a lapsed phone therefore never reaches it.
            LeaseState? lapsed = device.Lease;
            if (lapsed is { Lapsed: true })
            {
                return NativePhoneReadAdmission.Refused("phone_control_lapsed");
            }
        }

        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(device.Grant, null);
        if (!current.Accepted)
        {
            return NativePhoneReadAdmission.Refused(
                current.Reason ?? "native_physical_authority_changed");
        }

        // Unlike reads, a positive observation is refused when the lease use carries a reason.
        // This covers an unresolved rule, a lapse found during this call, or a legacy rule.
        string? lease = UseLease(device, "direct", LeaseUse.Positive).Reason;
        return lease is null
            ? NativePhoneReadAdmission.Current(device.Grant, device.Identity)
            : NativePhoneReadAdmission.Refused(lease);
    }

    internal NativePhoneLeaseResult RenewLease(string? bearer, string path, bool handover)
    {
        lock (gate)
        {
            if (disposed)
            {
                return NativePhoneLeaseResult.Unauthorized("pairing_closed");
            }
        }

        if (!TryVerifyGuest(bearer, out SidecarToken? claims, out string? reason) || claims is null)
        {
            return NativePhoneLeaseResult.Unauthorized(reason ?? "invalid_bearer");
        }

        if (!TryMatchRedeemedDevice(claims.Identity, out RedeemedDevice? device, out reason)
            || device is null)
        {
            return NativePhoneLeaseResult.Unauthorized(reason ?? "native_physical_authority_changed");
        }

        NativePhoneTrainGrantCurrentResult current =
            owner.EvaluatePhoneTrainGrant(device.Grant, null);
        // The handover flag selects the HandoverMs window instead of LapseMs.
        return current.Accepted
            ? UseLease(device, path, handover ? LeaseUse.Handover : LeaseUse.Renew)
            : NativePhoneLeaseResult.Unauthorized(
                current.Reason ?? "native_physical_authority_changed");
    }

    /// <summary>Non-secret projection for exact owner tests.</summary>
    internal NativePhoneLeaseSnapshot? LeaseForTests(Guid deviceId)
    {
        lock (gate)
        {
            return devices.TryGetValue(deviceId, out RedeemedDevice? row) && row.Lease is { } lease
                ? new NativePhoneLeaseSnapshot(
                    lease.LeaseId, lease.ExpiresAt, lease.Lapsed, lease.Acting,
                    lease.Attempts, lease.FailedReason, lease.LastOutcome)
                : null;
        }
    }

    /// <summary>Read admissions for every current phone bearer, each re-checked against the
    /// grant's current authority.</summary>
    internal NativePhoneReadAdmission[] SnapshotCurrentAdmissions()
    {
        RedeemedDevice[] snapshot;
        lock (gate)
        {
            if (disposed)
            {
                return Array.Empty<NativePhoneReadAdmission>();
            }

            PruneLocked();
            // The snapshot is copied under the lock so that the authority checks below can run
            // without holding it.
            snapshot = [.. devices.Values];
        }

        var admitted = new List<NativePhoneReadAdmission>(snapshot.Length);
        foreach (RedeemedDevice device in snapshot)
        {
            if (owner.EvaluatePhoneTrainGrant(device.Grant, null).Accepted)
            {
                admitted.Add(NativePhoneReadAdmission.Current(device.Grant, device.Identity));
            }
        }

        return admitted.ToArray();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            codes.Clear();
            devices.Clear();
            redeemers.Clear();
            // The timer is disposed under the lock. Any callback already running then sees
            // disposed and returns, and ArmLeaseTimerLocked never touches a null timer.
            leaseTimer?.Dispose();
            leaseTimer = null;
        }

        // Closing admission upstream is done after the lock is released, as with every other call
        // into the authority owner.
        owner.ClosePhonePairingAdmission();
    }

    internal async Task DisposeDrainAsync()
    {
        Dispose();
        await owner.JoinPhoneSafetyDrainAsync().ConfigureAwait(false);
        // Draining loops until no work is pending, because a timer callback that was already past
        // its disposed check can still add lapse work after a pass.
        while (true)
        {
            Task[] pending;
            lock (gate)
            {
                leaseWork.RemoveAll(row => row.IsCompleted);
                pending = leaseWork.ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies one lease use for a still-current redeemed device: starts or renews its lease,
    /// or refuses it when the lease rule or a lapse forbids that use.
    /// </summary>
    private NativePhoneLeaseResult UseLease(RedeemedDevice device, string path, LeaseUse use)
    {
        // Only Renew and Handover count as positive here, meaning they may start a new lease after
        // a lapse. The Positive use never revives a lease.
        bool positive = use is LeaseUse.Renew or LeaseUse.Handover;
        // The terms are decided outside the lock. The device is then re-checked by reference so
        // the terms are not applied to an entry that has since been replaced.
        NativeControlLeaseTerms resolution = owner.DecideControlLeaseTerms(device.Grant, path);
        lock (gate)
        {
            if (disposed)
            {
                return NativePhoneLeaseResult.Unauthorized("pairing_closed");
            }

            if (!devices.TryGetValue(device.Grant.DeviceId, out RedeemedDevice? current)
                || !ReferenceEquals(current, device))
            {
                return NativePhoneLeaseResult.Unauthorized("native_physical_authority_changed");
            }

            DateTimeOffset now = clock.GetUtcNow();
            // A legacy rule drops any lease the device had. Plain uses are admitted, while a
            // renewal is refused because the rule defines no lease.
            if (resolution.Legacy)
            {
                device.Lease = null;
                ArmLeaseTimerLocked();
                return positive
                    ? NativePhoneLeaseResult.Conflict("phone_lease_not_in_rules")
                    : NativePhoneLeaseResult.Admitted;
            }

            if (!resolution.Resolved)
            {
                // Plain reads and refreshes are admitted while the rule is unresolved; a
                // positive observation or renewal is refused.
                return use is LeaseUse.Read or LeaseUse.Refresh
                    ? NativePhoneLeaseResult.Admitted
                    : NativePhoneLeaseResult.Conflict(
                        resolution.Unresolved ?? "safety_lease_rule_unresolved");
            }

            LeaseState? old = device.Lease;
            // An expiry that the timer has not yet processed is applied here first, so a late
            // renewal cannot extend a lease that has already run out.
            if (old is not null && !old.Lapsed && now >= old.ExpiresAt)
            {
                old.Lapse(now);
                ArmLeaseTimerLocked();
            }

            if (device.Lease is { Lapsed: true } lapsed)
            {
                // A positive observation cannot revive a lapsed lease.
                if (!positive)
                {
                    return use == LeaseUse.Positive
                        ? NativePhoneLeaseResult.Conflict("phone_control_lapsed")
                        : NativePhoneLeaseResult.Admitted;
                }

                // A renewal may start a fresh lease only after the lapse action has finished. That
                // means no action is running and no retry is scheduled, whether the action
                // succeeded or failed.
                if (lapsed.Acting || lapsed.ActionDue.HasValue)
                {
                    return NativePhoneLeaseResult.Conflict("phone_control_lapsed");
                }
            }

            if (!EnsureLeaseTimerLocked())
            {
                return NativePhoneLeaseResult.Unavailable(LeaseTimerUnavailable);
            }

            // A handover only extends the lease over the handover window. It is passed as the
            // handover flag, so the lease uses HandoverMs instead of LapseMs.
            bool onlyExtension = use == LeaseUse.Handover;
            if (device.Lease is { Lapsed: false } renewal)
            {
                renewal.Renew(resolution, path, now, onlyExtension);
            }
            else
            {
                device.Lease = LeaseState.Start(resolution, path, now, onlyExtension);
            }

            ArmLeaseTimerLocked();
            return NativePhoneLeaseResult.Leased(device.Lease.Project());
        }
    }

    /// <summary>
    /// The timer is created disarmed, with an infinite due time and period. ArmLeaseTimerLocked
    /// sets the real due time afterwards. A clock that cannot create timers makes this return false
    /// instead of throwing.
    /// </summary>
    private bool EnsureLeaseTimerLocked()
    {
        if (leaseTimer is not null)
        {
            return true;
        }

        try
        {
            leaseTimer = clock.CreateTimer(
                static state => ((NativePhonePairingOwner)state!).OnLeaseTimer(),
                this,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            return true;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    private void ArmLeaseTimerLocked()
    {
        if (leaseTimer is null || disposed)
        {
            return;
        }

        // The timer is due at the earliest of two moments: the expiry of any lease that has not
        // lapsed, or the retry moment of any lapsed lease whose action is not running. An action
        // that is running re-arms the timer itself when it finishes.
        DateTimeOffset? due = null;
        foreach (RedeemedDevice device in devices.Values)
        {
            if (device.Lease is not { } lease)
            {
                continue;
            }

            DateTimeOffset? candidate = lease.Lapsed
                ? lease.Acting ? null : lease.ActionDue
                : lease.ExpiresAt;
            if (candidate is { } moment && (due is null || moment < due.Value))
            {
                due = moment;
            }
        }

        try
        {
            if (due is null)
            {
                leaseTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                return;
            }

            // A moment already in the past fires the timer immediately instead of passing a
            // negative delay. For example, a due time 2 s ago gives a delay of zero. The timer is
            // always one-shot and is re-armed after each pass.
            TimeSpan delay = due.Value - clock.GetUtcNow();
            leaseTimer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnLeaseTimer()
    {
        var lapses = new List<(RedeemedDevice Device, LeaseState Lease, long Generation, string Action)>();
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            DateTimeOffset now = clock.GetUtcNow();
            foreach (RedeemedDevice device in devices.Values)
            {
                LeaseState? lease = device.Lease;
                if (lease is null)
                {
                    continue;
                }

                if (!lease.Lapsed && now >= lease.ExpiresAt)
                {
                    lease.Lapse(now);
                }

                if (!lease.Lapsed || lease.Acting || lease.ActionDue is not { } due || now < due)
                {
                    continue;
                }

                // Acting is set and ActionDue is cleared before the lock is released. This stops a
                // second timer pass from starting the same action twice.
                lease.Acting = true;
                lease.Attempts++;
                lease.ActionDue = null;
                // The generation is captured so the completion can tell whether the lease lapsed
                // again, or was replaced, while the action was running.
                lapses.Add((device, lease, lease.Generation, lease.Terms.OnLapse));
            }

            ArmLeaseTimerLocked();
        }

        // The lapse actions are started after the lock is released because they may perform
        // physical I/O. Each task is recorded so DisposeDrainAsync can wait for it.
        foreach ((RedeemedDevice device, LeaseState lease, long generation, string action) in lapses)
        {
            Task work = ActOnLapseAsync(device, lease, generation, action);
            lock (gate)
            {
                leaseWork.RemoveAll(row => row.IsCompleted);
                leaseWork.Add(work);
            }
        }
    }

    private async Task ActOnLapseAsync(
        RedeemedDevice device,
        LeaseState lease,
        long generation,
        string onLapse)
    {
        NativePhoneLapseOutcome outcome;
        try
        {
            // "stop" stops the train. Any other OnLapse value publishes a notice.
            outcome = onLapse == "stop"
                ? await owner.StopTrainForControlLapseAsync(device.Grant).ConfigureAwait(false)
                : owner.PublishPhoneLeaseLapseNotice(device.Grant);
        }
        catch (Exception exception)
        {
            // A thrown action counts as a retryable outcome. Only an InvalidDataException message
            // is passed on as the reason.
            outcome = NativePhoneLapseOutcome.Retry(
                exception is InvalidDataException
                    ? exception.Message
                    : "phone_lapse_action_failed");
        }

        lock (gate)
        {
            // Acting and LastOutcome are updated even on a stale lease object, so that object
            // never stays marked as running.
            lease.Acting = false;
            lease.LastOutcome = outcome.Reason;
            // If the owner was disposed, the device was removed or replaced, or the lease was
            // restarted or lapsed again, this outcome is dropped and no retry is scheduled.
            if (disposed
                || !ReferenceEquals(device.Lease, lease)
                || lease.Generation != generation
                || !devices.TryGetValue(device.Grant.DeviceId, out RedeemedDevice? current)
                || !ReferenceEquals(current, device))
            {
                return;
            }

            if (outcome.Done)
            {
                lease.ActionDue = null;
                lease.FailedReason = null;
            }
            else if (outcome.Terminal || lease.Attempts >= MaximumLapseActionAttempts)
            {
                // A failed or undecided physical action is recorded as failed, never as
                // silent completion.
                lease.ActionDue = null;
                lease.FailedReason = outcome.Reason;
            }
            else
            {
                lease.ActionDue = clock.GetUtcNow() + LapseActionRetryDelay;
            }

            ArmLeaseTimerLocked();
        }
    }

    /// <summary>
    /// Verifies a guest bearer against this process's own signing key, then checks every
    /// identity claim is present and well-shaped. Whether the grant is still current is
    /// checked separately by each caller through
    /// <see cref="NativePhysicalStartupOwner.EvaluatePhoneTrainGrant"/>.
    /// </summary>
    private bool TryVerifyGuest(string? bearer, out SidecarToken? claims, out string? reason)
    {
        claims = null;
        reason = null;
        try
        {
            if (!signer.Verify(bearer, out claims) || claims is null)
            {
                reason = "invalid_bearer";
                return false;
            }
        }
        catch (ObjectDisposedException)
        {
            reason = "pairing_signer_unavailable";
            return false;
        }

        SidecarIdentity identity = claims.Identity;
        // A bearer signed by this process is still refused unless it is a guest token. Its
        // subject, session and train must be non-empty GUIDs, and its lease generation must be
        // positive.
        if (!string.Equals(identity.Origin, "GuestUser", StringComparison.Ordinal)
            || !Guid.TryParse(identity.Subject, out Guid subject)
            || subject == Guid.Empty
            || !Guid.TryParse(identity.SessionId, out Guid session)
            || session == Guid.Empty
            || identity.LeaseGeneration <= 0
            || !Guid.TryParse(identity.TrainId, out Guid train)
            || train == Guid.Empty)
        {
            reason = "native_physical_authority_changed";
            claims = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks up this owner's own redeemed-identity entry for a verified bearer and checks that
    /// the bearer's claim set equals the entry's canonical identity (the exact claim set last
    /// issued — see <see cref="RedeemedDevice.Identity"/>), and that its role has not expired.
    /// </summary>
    private bool TryMatchRedeemedDevice(
        SidecarIdentity identity,
        out RedeemedDevice? device,
        out string? reason)
    {
        device = null;
        reason = null;
        if (!Guid.TryParse(identity.Subject, out Guid deviceId))
        {
            reason = "native_physical_authority_changed";
            return false;
        }

        lock (gate)
        {
            // Any miss prunes as well, so an unknown bearer still drives the lazy age-out of stale
            // rows.
            if (!devices.TryGetValue(deviceId, out device))
            {
                PruneLocked();
                reason = "native_physical_authority_changed";
                return false;
            }

            // All nine claims must equal the stored identity. A bearer from an earlier redeem of
            // the same phone, for example one with a different display name, is refused once that
            // phone's row has been replaced.
            if (!MatchesCanonical(identity, device.Identity))
            {
                device = null;
                PruneLocked();
                reason = "native_physical_authority_changed";
                return false;
            }

            // The identity's role expiry has passed; the held record goes with it.
            if (clock.GetUtcNow().ToUnixTimeSeconds() >= device.Identity.RoleExpires)
            {
                devices.Remove(deviceId);
                device = null;
                PruneLocked();
                reason = "role_expired";
                return false;
            }

            PruneLocked();
            return true;
        }
    }

    private static bool MatchesCanonical(SidecarIdentity incoming, SidecarIdentity canonical) =>
        incoming.Subject == canonical.Subject
        && incoming.Origin == canonical.Origin
        && incoming.Display == canonical.Display
        && incoming.Role == canonical.Role
        && incoming.RoleExpires == canonical.RoleExpires
        && incoming.RoleEpoch == canonical.RoleEpoch
        && incoming.SessionId == canonical.SessionId
        && incoming.LeaseGeneration == canonical.LeaseGeneration
        && incoming.TrainId == canonical.TrainId;

    private SidecarIdentity GuestIdentity(NativePhoneTrainGrant grant, string display) =>
        new(
            Subject: grant.DeviceId.ToString("N"),
            Origin: "GuestUser",
            Display: display,
            Role: grant.Role,
            RoleExpires: grant.RoleExpires,
            RoleEpoch: RoleEpoch,
            SessionId: grant.OwnerSessionId.ToString("D"),
            LeaseGeneration: grant.LeaseGeneration,
            TrainId: grant.TrainId.ToString("D"));

    private PairResponse Issue(SidecarIdentity identity)
    {
        (string token, SidecarToken claims) = signer.Sign(identity);
        long now = clock.GetUtcNow().ToUnixTimeSeconds();
        // A role is reported as attestable only if it is Engineer or Hostler, ignoring case,
        // carries the current epoch, and has not yet expired.
        bool roleAttestable = PhoneRoleAttestable(identity.Role)
            && identity.RoleEpoch == RoleEpoch
            && identity.RoleExpires > now;
        return new PairResponse(
            Token: token,
            ExpiresAt: DateTimeOffset.FromUnixTimeSeconds(claims.Expires),
            OriginatorId: identity.Subject,
            Origin: identity.Origin,
            MaximumProtocolVersion: 5,
            Role: identity.Role,
            RoleAttestable: roleAttestable,
            RoleExpiresAt: identity.RoleExpires <= 0
                ? ""
                : DateTimeOffset.FromUnixTimeSeconds(identity.RoleExpires).ToString("O"),
            ProtocolVersion: 5,
            MinimumProtocolVersion: 4,
            ServerBuild: build,
            DeviceId: Guid.Parse(identity.Subject),
            OpsSessionId: Guid.TryParse(identity.SessionId, out Guid session) ? session : null,
            LeaseGeneration: identity.LeaseGeneration,
            TrainId: Guid.TryParse(identity.TrainId, out Guid train) ? train : null);
    }

    private static bool PhoneRoleAttestable(string role) =>
        role.Equals("Engineer", StringComparison.OrdinalIgnoreCase)
        || role.Equals("Hostler", StringComparison.OrdinalIgnoreCase);

    private string? AllocateCodeLocked()
    {
        // This bound counts every retained row, including tombstones. The live bound below counts
        // only codes that could still be redeemed.
        if (codes.Count >= MaximumRetainedCodes)
        {
            return null;
        }

        int searchable = 0;
        // Tombstoned digits are excluded too, so a retry against an old used or invalidated code
        // can never reach a new code with the same digits.
        var occupied = new HashSet<string>(StringComparer.Ordinal);
        foreach (CodeEntry entry in codes)
        {
            occupied.Add(entry.Code);
            if (entry.Status == CodeStatus.Live && clock.GetUtcNow() < entry.ExpiresAt)
            {
                searchable++;
            }
        }

        if (searchable >= MaximumLiveCodes)
        {
            return null;
        }

        // The number of random draws is bounded, so allocation fails with a capacity refusal
        // instead of looping when most codes are already taken.
        for (int attempt = 0; attempt < MaximumCodeAttempts; attempt++)
        {
            // A value in 0 to 999999 is formatted with leading zeros. For example, 42 becomes
            // "000042", so every code is exactly six digits.
            string candidate = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            if (occupied.Add(candidate))
            {
                return candidate;
            }
        }

        return null; // numeric space exhausted after the bounded number of attempts.
    }

    private CodeEntry? FindCodeLocked(string code)
    {
        foreach (CodeEntry entry in codes)
        {
            // Codes are compared ordinally, and the first matching row wins. The occupied check in
            // AllocateCodeLocked keeps the digits unique among retained rows.
            if (entry.Code == code)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily ages out codes whose tombstone retention has elapsed, redeemed identities whose
    /// role has expired, and idle redeemer states, so none of them grows without bound. Driven
    /// off a clock read, not a dedicated timer/thread.
    /// </summary>
    private void PruneLocked()
    {
        DateTimeOffset now = clock.GetUtcNow();
        long unixNow = now.ToUnixTimeSeconds();
        for (int index = codes.Count - 1; index >= 0; index--)
        {
            CodeEntry entry = codes[index];
            if (entry.Status == CodeStatus.Live && now >= entry.ExpiresAt)
            {
                // A code left uncollected past its own expiry is folded into the same terminal
                // state its next redeem would have observed.
                entry.Status = CodeStatus.Expired;
            }

            // A row is kept for TombstoneLifetime past its own expiry, whatever its status. For
            // example, a code expiring at 10:00 is removed at or after 10:15.
            if (now >= entry.ExpiresAt + TombstoneLifetime)
            {
                codes.RemoveAt(index);
            }
        }

        var requiredReroles = new List<Guid>();
        foreach (KeyValuePair<Guid, RedeemedDevice> pair in devices)
        {
            // Once role_expires has passed, nothing can read this entry back to any outcome
            // other than "role_expired", so removing it outright bounds this map.
            if (unixNow >= pair.Value.Identity.RoleExpires)
            {
                requiredReroles.Add(pair.Key);
            }
        }

        foreach (Guid deviceId in requiredReroles)
        {
            devices.Remove(deviceId);
        }

        var idle = new List<string>();
        foreach (KeyValuePair<string, RedeemerState> pair in redeemers)
        {
            // Trimming first drops failures older than the 120 s window, so a key with an elapsed
            // lockout and no recent failures is removed.
            pair.Value.Trim(now);
            if (pair.Value.Idle(now))
            {
                idle.Add(pair.Key);
            }
        }

        foreach (string key in idle)
        {
            redeemers.Remove(key);
        }
    }

    private bool RedeemerLockedOutLocked(string key) =>
        redeemers.TryGetValue(key, out RedeemerState? state) && state.LockedOut(clock.GetUtcNow());

    private void ScoreFailureLocked(string key)
    {
        DateTimeOffset now = clock.GetUtcNow();
        if (!redeemers.TryGetValue(key, out RedeemerState? state))
        {
            if (redeemers.Count >= MaximumRedeemers)
            {
                // The bounded pool is already full and this is a not-yet-tracked key — refuse
                // to add a new entry rather than grow the table.
                return;
            }

            state = new RedeemerState();
            redeemers[key] = state;
        }

        state.RecordFailure(now);
    }

    private static NativePhonePairingMintResult MintRefused(string reason) =>
        new(false, null, null, default, reason);

    private static NativePhonePairingRedeemResult RedeemFail(
        PairingErrorReason? error,
        string reason) => new(false, null, error, reason);

    private static NativePhonePairingRefreshResult RefreshRefused(string reason) =>
        new(false, null, reason);

    /// <summary>
    /// One minted pairing code and the grant it unlocks.
    /// </summary>
    private sealed class CodeEntry
    {
        public CodeEntry(
            string code,
            NativePhoneTrainGrant grant,
            Guid issuerActor,
            DateTimeOffset expiresAt)
        {
            Code = code;
            Grant = grant;
            IssuerActor = issuerActor;
            ExpiresAt = expiresAt;
        }

        internal string Code { get; }

        internal NativePhoneTrainGrant Grant { get; }

        internal Guid IssuerActor { get; }

        internal DateTimeOffset ExpiresAt { get; }

        internal CodeStatus Status { get; set; } = CodeStatus.Live;

        /// <summary>
        /// The <c>originator_display</c> the code was redeemed under, kept for the lifetime of
        /// the tombstone only.
        /// </summary>
        internal string? Display { get; set; }
    }

    /// <summary>
    /// One held phone identity, keyed by the grant's device id rather than by the code string
    /// that redeemed it (a later code for the same phone replaces this entry). A revoked code
    /// simply removes the entry, and whether the grant is still current is re-checked against
    /// the authority owner on every <see cref="NativePhonePairingOwner.CheckOperateAuthority"/>
    /// call rather than mirrored here.
    /// </summary>
    private sealed class RedeemedDevice
    {
        public RedeemedDevice(NativePhoneTrainGrant grant, SidecarIdentity identity)
        {
            Grant = grant;
            Identity = identity;
        }

        internal NativePhoneTrainGrant Grant { get; }

        /// <summary>
        /// The canonical claim set this phone's bearer was signed against. Stored rather than
        /// derived from <see cref="Grant"/>, because <c>Display</c> comes from the pairing
        /// request, not from the grant.
        /// </summary>
        internal SidecarIdentity Identity { get; }

        internal LeaseState? Lease { get; set; }
    }

    /// <summary>
    /// One grant/device's explicit control-lease state. The expiry is a pure function of the
    /// last renewal decision. The <see cref="Generation"/> increments only at the lapsed
    /// transition, so the timer observes one action per lapse and can compare against it
    /// instead of holding its lock across hardware I/O.
    /// </summary>
    private sealed class LeaseState
    {
        internal required Guid LeaseId { get; init; }

        internal required NativeControlLeaseTerms Terms { get; set; }

        internal required DateTimeOffset ExpiresAt { get; set; }

        internal required string Path { get; set; }

        internal bool Lapsed { get; private set; }
        internal bool Acting { get; set; }
        internal int Attempts { get; set; }
        internal DateTimeOffset? ActionDue { get; set; }
        internal long Generation { get; private set; }
        internal string? FailedReason { get; set; }
        internal string? LastOutcome { get; set; }

        internal static LeaseState Start(
            NativeControlLeaseTerms terms,
            string path,
            DateTimeOffset now,
            bool handover)
        {
            return new LeaseState
            {
                LeaseId = Guid.NewGuid(),
                Terms = terms,
                Path = path,
                ExpiresAt = now + Window(terms, handover)
            };
        }

        internal void Renew(
            NativeControlLeaseTerms terms,
            string path,
            DateTimeOffset now,
            bool handover)
        {
            Terms = terms;
            Path = path;
            ExpiresAt = now + Window(terms, handover);
        }

        internal void Lapse(DateTimeOffset now)
        {
            // Each lapse bumps the generation and resets the attempt count. The action becomes due
            // at the moment of the lapse, so the next timer pass starts it.
            Lapsed = true;
            Generation++;
            Attempts = 0;
            ActionDue = now;
            FailedReason = null;
            LastOutcome = null;
        }

        /// <summary>
        /// Window lengths are in milliseconds. For example, a LapseMs of 3000 gives an expiry 3 s
        /// after the start or renewal.
        /// </summary>
        private static TimeSpan Window(NativeControlLeaseTerms terms, bool handover) =>
            TimeSpan.FromMilliseconds(handover ? terms.HandoverMs : terms.LapseMs);

        internal NativePhoneLease Project() => new(
            LeaseId,
            ExpiresAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            Terms.LapseMs,
            Terms.HandoverMs,
            Terms.OnLapse,
            Terms.Reason);
    }

    private enum LeaseUse
    {
        Read,
        Refresh,
        Positive,
        Renew,
        Handover
    }

    /// <summary>
    /// One remote redeemer's burst-window failure accounting (ten failures within 120 s lock it
    /// out for 300 s), keyed by a handler-supplied identity.
    /// </summary>
    private sealed class RedeemerState
    {
        private readonly List<DateTimeOffset> failures = new();
        private DateTimeOffset lockoutUntil = DateTimeOffset.MinValue;

        internal void RecordFailure(DateTimeOffset now)
        {
            Trim(now);
            failures.Add(now);
            // Ten failures within the last 120 s set a lockout of 300 s from the tenth failure.
            // Each further failure while the count stays at ten or more pushes the lockout end
            // later.
            if (failures.Count >= FailedAttemptLimit)
            {
                lockoutUntil = now.AddSeconds(LockoutSeconds);
            }
        }

        internal bool LockedOut(DateTimeOffset now) => now < lockoutUntil;

        /// <summary>
        /// Idle requires both conditions, so a locked-out key is kept even when its failure list is
        /// empty.
        /// </summary>
        internal bool Idle(DateTimeOffset now) => now >= lockoutUntil && failures.Count == 0;

        internal void Trim(DateTimeOffset now)
        {
            DateTimeOffset window = now.AddSeconds(-FailedAttemptWindowSeconds);
            failures.RemoveAll(stamp => stamp < window);
        }
    }

    private enum CodeStatus
    {
        Live,

        /// <summary>Redeemed — retained briefly so a retry is told "already used", not
        /// "invalid".</summary>
        Used,

        /// <summary>Revoked by an operator before redemption — reads to the retrying caller
        /// exactly like an unknown code.</summary>
        Invalidated,

        /// <summary>The clock passed this code's <c>ExpiresAt</c> before it was
        /// redeemed.</summary>
        Expired,
    }
}

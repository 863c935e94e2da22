/*
 * Turns a pairing intake or a stored credential into the live sidecar connection: the pairing
 * client redeems the code, the result is checked, the credential is saved to the secure store, an
 * optional sink installs it, and only then are the shared certificate pin, options base address
 * and cleartext credential updated and Paired raised. Restore follows the same publish path, but
 * starts from the stored credential and a bearer-token refresh instead of a code redemption. Every
 * public operation first takes a one-at-a-time operation gate, then a publication gate around any
 * store change or state publication. Any failed save or handoff, and every unpair, goes through
 * one retirement routine that clears the sink and the store, resets the shared objects to the home
 * address and collects cleanup errors into an AggregateException.
 */
using System.Security.Cryptography;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Orchestrates the sidecar pairing lifecycle: consumes a one-time code, persists the
/// signed credential in the secure store, re-seats the pinned transport to the paired host,
/// and clears the cleartext code once the exchange succeeds.
/// </summary>
public sealed class SidecarPairingCoordinator
{
    /// <summary>
    /// Pairing, restore and unpair write to the shared options, certificate and credential objects
    /// below; later requests read these as the current transport state.
    /// </summary>
    private readonly ISidecarPairingClient _client;
    private readonly ISecureTokenStore _store;
    private readonly SidecarOptions _options;
    private readonly PairedSidecarHostCertificate _cert;
    private readonly SidecarPairingCredential _credential;
    private readonly IPairedSidecarToken? _token;
    private readonly Uri? _platformValidatedHttpsTarget;
    private readonly Uri? _expectedPairingTarget;
    /// <summary>
    /// Held in normalized form, so later comparisons with presented fingerprints ignore prefix and
    /// separator differences.
    /// </summary>
    private readonly string? _expectedCertificateSha256;
    private readonly IAcceptedSidecarPairingSink? _acceptedPairingSink;
    /// <summary>
    /// Caller-supplied when given, so the same instance can also serialize other code holding it;
    /// otherwise private to this coordinator.
    /// </summary>
    private readonly SidecarPairingPublicationGate _publicationGate;
    /// <summary>
    /// Captured at construction; retirement writes it back to the options, replacing any paired
    /// address.
    /// </summary>
    private readonly string _homeBaseAddress;
    /// <summary>
    /// Serializes PairAsync, RestorePersistedPairingAsync and UnpairAsync, so only one of them runs
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Raised synchronously while both gates are held, so a handler that awaits a gated method of
    /// this coordinator would wait on itself.
    /// </summary>
    public event EventHandler<PairedEventArgs>? Paired;

    /// <summary>
    /// The crew-device authority from the sidecar's paired session, once a handoff completes.
    /// </summary>
    public PairedEventArgs? CurrentPairing { get; private set; }

    /// <summary>
    /// The requesting party's display name passed to the sidecar when a pairing code is
    /// redeemed. The UI composition layer may replace the default value.
    /// </summary>
    public string OriginatorDisplay { get; set; } = "RenvaTor Mobile";

    /// <summary>
    /// Checks the optional targets and fingerprint up front, so every later validation can rely on
    /// them being well-formed origins and a 64-character fingerprint.
    /// </summary>
    public SidecarPairingCoordinator(
        ISidecarPairingClient client,
        ISecureTokenStore store,
        SidecarOptions options,
        PairedSidecarHostCertificate cert,
        SidecarPairingCredential credential,
        IPairedSidecarToken? token = null,
        Uri? platformValidatedHttpsTarget = null,
        string? expectedCertificateSha256 = null,
        Uri? expectedPairingTarget = null,
        IAcceptedSidecarPairingSink? acceptedPairingSink = null,
        SidecarPairingPublicationGate? publicationGate = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _cert = cert ?? throw new ArgumentNullException(nameof(cert));
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        _token = token;
        _acceptedPairingSink = acceptedPairingSink;
        _publicationGate = publicationGate ?? new SidecarPairingPublicationGate();
        if (platformValidatedHttpsTarget is not null
            && !IsAbsoluteRootHttpsOrigin(platformValidatedHttpsTarget))
        {
            throw new ArgumentException(
                "The platform-validated browser target must be an absolute HTTPS origin.",
                nameof(platformValidatedHttpsTarget));
        }

        _platformValidatedHttpsTarget = platformValidatedHttpsTarget;
        if (expectedPairingTarget is not null && !IsAbsoluteRootHttpOrigin(expectedPairingTarget))
        {
            throw new ArgumentException(
                "The expected sidecar target must be an absolute root HTTP(S) origin.",
                nameof(expectedPairingTarget));
        }

        _expectedPairingTarget = expectedPairingTarget;
        // A null or blank fingerprint leaves the expected pin unset; any other value must
        // normalize or construction fails.
        if (!string.IsNullOrWhiteSpace(expectedCertificateSha256))
        {
            if (!TryNormalizeFingerprint(expectedCertificateSha256, out var normalized))
            {
                throw new ArgumentException(
                    "The expected sidecar certificate fingerprint must be a SHA-256 value.",
                    nameof(expectedCertificateSha256));
            }

            _expectedCertificateSha256 = normalized;
        }
        _homeBaseAddress = _options.BaseAddress;
    }

    /// <summary>
    /// Cancellation applies while waiting for the gates and during redemption and save; once saved,
    /// the handoff and any rollback ignore the token.
    /// </summary>
    public async Task<SidecarPairingResult> PairAsync(
        PairingIntake intake,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(intake);

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PairCoreAsync(intake, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task<SidecarPairingResult> PairCoreAsync(
        PairingIntake intake,
        CancellationToken cancellationToken)
    {
        var result = await intake.ResolveAsync(_client, OriginatorDisplay, cancellationToken)
            .ConfigureAwait(false);
        // A reported success still has to carry a token, a host authority, a future expiry and an
        // exact session authority before anything is persisted.
        if (!result.Succeeded
            || string.IsNullOrWhiteSpace(result.Token)
            || string.IsNullOrWhiteSpace(result.HostPort)
            || result.ExpiresAt <= DateTimeOffset.UtcNow
            || !result.HasExactSessionAuthority)
        {
            // Only a success that fails these checks is turned into a ProtocolError; a failure
            // from the client comes back unchanged.
            return result.Succeeded
                ? SidecarPairingResult.Failure(
                    PairingErrorReason.ProtocolError,
                    "The sidecar did not bind this pairing to an exact crew-device session.")
                : result;
        }

        // Runs before address resolution because the effective fingerprint decides whether the
        // target must be HTTPS or HTTP.
        if (!TryResolveCertificate(intake.CertSha256, out var cert))
        {
            return SidecarPairingResult.Failure(
                PairingErrorReason.RequestError,
                "The pairing certificate does not match this application's configured sidecar pin.");
        }

        if (!TryResolveBaseAddress(result, cert, out var target))
        {
            return SidecarPairingResult.Failure(
                PairingErrorReason.RequestError,
                "The paired sidecar target does not match this application's secured transport boundary.");
        }
        var baseAddress = target.ToString();

        // The engine capabilities go into the stored credential in persisted form, with a flag
        // recording that they could not be read.
        var (engineCapabilities, capabilitiesUnreadable) = PairedCredential.Persist(result.EngineCapabilities);

        var credential = new PairedCredential(
            Token: result.Token,
            HostPort: target.Authority,
            ExpiresAt: result.ExpiresAt,
            CertSha256: cert,
            ProtocolVersion: result.ProtocolVersion,
            Capabilities: engineCapabilities,
            ServerBuild: result.ServerBuild,
            MinimumProtocolVersion: result.MinimumProtocolVersion,
            MaximumProtocolVersion: result.MaximumProtocolVersion,
            DeviceId: result.DeviceId,
            OpsSessionId: result.OpsSessionId,
            LeaseGeneration: result.LeaseGeneration,
            TrainId: result.TrainId,
            Role: result.Role,
            CapabilitiesUnreadable: capabilitiesUnreadable);

        // The publication gate covers the save, the handoff and the state update, so a concurrent
        // restore or expiry cleanup under this gate sees either the old pairing or the fully
        // published new one.
        await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await _store.SaveAsync(credential, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception saveException)
            {
                // A failed save retires everything; if cleanup also failed, the save error comes
                // first in the AggregateException, otherwise the original exception is rethrown
                // unchanged.
                var saveFailures = await RetirePairingAsync().ConfigureAwait(false);
                ThrowIfCleanupFailed(
                    "The pairing save failed and its rollback was incomplete.",
                    saveFailures,
                    saveException);
                throw;
            }

            // The sink sees the credential only after it is durably stored; a refusal or exception
            // rolls back both the store and the in-memory state.
            var handoff = await TryAcceptCredentialAsync(credential).ConfigureAwait(false);
            if (!handoff.Accepted)
            {
                var handoffFailures = await RetirePairingAsync().ConfigureAwait(false);
                ThrowIfCleanupFailed(
                    "The live pairing handoff failed and its rollback was incomplete.",
                    handoffFailures,
                    handoff.Failure);
                return SidecarPairingResult.Failure(
                    PairingErrorReason.Transport,
                    "The accepted sidecar credential could not be installed in the secured transport.");
            }

            // Shared transport state changes only after save and handoff succeed; a blank
            // effective fingerprint clears the pin rather than setting an empty one.
            _cert.ExpectedSha256Fingerprint = string.IsNullOrWhiteSpace(cert) ? null : cert;
            _options.BaseAddress = baseAddress;
            _credential.Clear();
            // The null-forgiving access depends on the HasExactSessionAuthority check above having
            // passed.
            var authority = result.SessionAuthority!;
            PairedEventArgs paired = new(
                baseAddress,
                target.Authority,
                result.Origin,
                result.ExpiresAt,
                authority);
            CurrentPairing = paired;
            Paired?.Invoke(this, paired);

            return result;
        }
        finally
        {
            _publicationGate.Release();
        }
    }

    /// <summary>
    /// Restores a previously paired sidecar without presenting or re-entering the one-time
    /// pairing code. Returns a not-paired or failed result when no valid credential exists,
    /// letting callers choose whether to route the user to manual pairing.
    /// </summary>
    public async Task<PersistedPairingRestoreResult> RestorePersistedPairingAsync(
        CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RestorePersistedPairingCoreAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task<PersistedPairingRestoreResult> RestorePersistedPairingCoreAsync(
        CancellationToken cancellationToken)
    {
        // The store reports either a credential or a failure reason; a null credential with no
        // reason means there was never a pairing.
        var initial = await _store.LoadResultAsync(cancellationToken).ConfigureAwait(false);
        if (initial.Credential is null)
        {
            // For an expired pairing the store is reloaded under the publication gate and cleared
            // only if it is still expired, so a credential saved in the meantime by another path
            // is kept.
            if (string.Equals(
                    initial.FailureReason,
                    "pairing_expired",
                    StringComparison.Ordinal))
            {
                await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var current = await _store.LoadResultAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (current.Credential is null
                        && string.Equals(
                            current.FailureReason,
                            "pairing_expired",
                            StringComparison.Ordinal))
                    {
                        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                finally
                {
                    _publicationGate.Release();
                }
            }

            // The result reflects the first load, so an expired pairing is reported as failed even
            // after its record has been cleared.
            return string.IsNullOrWhiteSpace(initial.FailureReason)
                ? PersistedPairingRestoreResult.NotPaired()
                : PersistedPairingRestoreResult.Failed(initial.FailureReason);
        }

        // Without a token provider the stored credential cannot be refreshed, so restore fails
        // rather than publishing an unverified token.
        if (_token is null)
        {
            return PersistedPairingRestoreResult.Failed("pairing_restore_unavailable");
        }

        // The server-bearing refresh contract MUST succeed before either the cached token
        // or the transport boundary is published as current.
        var attempt = await _token.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
        // The refresh has to yield both a token and a usable session authority; a missing failure
        // reason defaults to session_authority_mismatch.
        if (string.IsNullOrWhiteSpace(attempt.Token)
            || attempt.SessionAuthority is not { IsUsable: true } authority)
        {
            return PersistedPairingRestoreResult.Failed(
                attempt.FailureReason ?? "session_authority_mismatch");
        }

        await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PublishRestoredPairingAsync(attempt, authority, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _publicationGate.Release();
        }
    }

    /// <summary>
    /// Runs with the publication gate held, so the reload below and the state update see the same
    /// stored credential.
    /// </summary>
    private async Task<PersistedPairingRestoreResult> PublishRestoredPairingAsync(
        SidecarTokenAttempt attempt,
        PairedSessionAuthority authority,
        CancellationToken cancellationToken)
    {
        // The store is read again because the refresh ran outside the gate; the stored token must
        // equal the refreshed token exactly and its authority must equal the refreshed one.
        var currentResult = await _store.LoadResultAsync(cancellationToken).ConfigureAwait(false);
        var current = currentResult.Credential;
        if (current is null
            || string.IsNullOrWhiteSpace(current.Token)
            || !string.Equals(current.Token, attempt.Token, StringComparison.Ordinal)
            || current.SessionAuthority is not { IsUsable: true } durableAuthority
            || durableAuthority != authority
            || string.IsNullOrWhiteSpace(current.HostPort))
        {
            return PersistedPairingRestoreResult.Failed(
                currentResult.FailureReason ?? "session_authority_mismatch");
        }

        // The stored fingerprint is checked against the configured pin again before the stored
        // host is rebuilt into an address; a mismatch reports pairing_target_invalid.
        var restoredCert = current.CertSha256;
        if (!TryResolveCertificate(restoredCert, out restoredCert)
            || !TryResolveBaseAddress(current.HostPort, restoredCert, out var target))
        {
            return PersistedPairingRestoreResult.Failed("pairing_target_invalid");
        }

        // A refused or failed handoff retires the stored pairing as well, so the next restore
        // attempt reports not paired instead of retrying the same credential.
        var handoff = await TryAcceptCredentialAsync(current).ConfigureAwait(false);
        if (!handoff.Accepted)
        {
            var handoffFailures = await RetirePairingAsync().ConfigureAwait(false);
            ThrowIfCleanupFailed(
                "The restored pairing handoff failed and its rollback was incomplete.",
                handoffFailures,
                handoff.Failure);
            return PersistedPairingRestoreResult.Failed("pairing_transport_handoff_failed");
        }

        _cert.ExpectedSha256Fingerprint = restoredCert;
        _options.BaseAddress = target.ToString();

        PairedEventArgs args = new(
            target.ToString(),
            target.Authority,
            Origin: "GuestUser",
            current.ExpiresAt,
            authority);
        CurrentPairing = args;
        Paired?.Invoke(this, args);

        return PersistedPairingRestoreResult.Restored();
    }

    /// <summary>
    /// Clears the persisted pairing credential and restores the home sidecar base address.
    /// The host must re-pair before engine requests can resume.
    /// </summary>
    public async Task UnpairAsync(CancellationToken cancellationToken = default)
    {
        // The operation gate is taken before the publication gate, the same order every other path
        // uses.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var failures = await RetirePairingAsync().ConfigureAwait(false);
                // Retirement always resets the in-memory state; this throws only when clearing the
                // sink or the store failed.
                ThrowIfCleanupFailed("The pairing could not be fully retired.", failures);
            }
            finally
            {
                _publicationGate.Release();
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// A base address returned by the sidecar is used only when its authority matches the reported
    /// host, compared case-insensitively; without one, the address is built from the host
    /// authority.
    /// </summary>
    private bool TryResolveBaseAddress(
        SidecarPairingResult result,
        string cert,
        out Uri target)
    {
        if (result.BaseAddress is { } returned)
        {
            // The returned target must match the reported host authority before this
            // coordinator re-seats host trust and mutual-TLS material.
            if (!string.Equals(
                    result.HostPort,
                    returned.Authority,
                    StringComparison.OrdinalIgnoreCase))
            {
                target = null!;
                return false;
            }

            return TryValidateBaseAddress(returned, cert, out target);
        }

        return TryResolveBaseAddress(result.HostPort ?? string.Empty, cert, out target);
    }

    private bool TryResolveBaseAddress(
        string hostPort,
        string cert,
        out Uri target)
    {
        target = null!;
        if (string.IsNullOrWhiteSpace(hostPort))
        {
            return false;
        }

        // A platform-validated target or a certificate fingerprint forces HTTPS; with neither, the
        // sidecar is reached over plain HTTP.
        var scheme = _platformValidatedHttpsTarget is not null || !string.IsNullOrWhiteSpace(cert)
            ? Uri.UriSchemeHttps
            : Uri.UriSchemeHttp;
        // A host authority containing a path, query or user info survives TryCreate but is
        // rejected by the root-origin checks that follow.
        if (!Uri.TryCreate($"{scheme}://{hostPort}/", UriKind.Absolute, out var candidate))
        {
            return false;
        }

        return TryValidateBaseAddress(candidate, cert, out target);
    }

    /// <summary>
    /// Beyond the scheme and root-origin checks, a configured target overrides the candidate, and
    /// the configured URI itself is returned.
    /// </summary>
    private bool TryValidateBaseAddress(
        Uri candidate,
        string cert,
        out Uri target)
    {
        target = null!;
        var expectedScheme = _platformValidatedHttpsTarget is not null
                             || !string.IsNullOrWhiteSpace(cert)
            ? Uri.UriSchemeHttps
            : Uri.UriSchemeHttp;
        // Applies the same scheme rule as address building, so a sidecar-returned https address is
        // rejected when no fingerprint or platform target calls for HTTPS.
        if (!candidate.IsAbsoluteUri
            || !string.Equals(candidate.Scheme, expectedScheme, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(candidate.Host)
            || !string.IsNullOrWhiteSpace(candidate.UserInfo)
            || candidate.Port is < 1 or > 65535
            || !string.Equals(candidate.AbsolutePath, "/", StringComparison.Ordinal)
            || candidate.Query.Length != 0
            || candidate.Fragment.Length != 0)
        {
            return false;
        }

        // The platform-validated target is checked before the expected pairing target; when both
        // are configured, only the first is compared.
        if (_platformValidatedHttpsTarget is not null)
        {
            if (!SameAuthority(candidate, _platformValidatedHttpsTarget))
            {
                return false;
            }
            target = _platformValidatedHttpsTarget;
            return true;
        }

        if (_expectedPairingTarget is not null)
        {
            if (!SameAuthority(candidate, _expectedPairingTarget))
            {
                return false;
            }
            target = _expectedPairingTarget;
            return true;
        }

        target = candidate;
        return true;
    }

    /// <summary>
    /// With no sink configured the credential counts as accepted. A sink that returns false gives
    /// no exception; a sink that throws has its exception returned for rollback reporting.
    /// </summary>
    private async Task<(bool Accepted, Exception? Failure)> TryAcceptCredentialAsync(
        PairedCredential credential)
    {
        if (_acceptedPairingSink is null)
        {
            return (true, null);
        }

        try
        {
            // CancellationToken.None keeps a caller's cancellation from interrupting an install
            // that follows a completed save.
            return await _acceptedPairingSink
                       .AcceptAsync(credential, CancellationToken.None)
                       .ConfigureAwait(false)
                ? (true, null)
                : (false, null);
        }
        catch (Exception exception)
        {
            return (false, exception);
        }
    }

    /// <summary>
    /// Each cleanup step is attempted even if an earlier one throws, and the in-memory reset below
    /// runs regardless, so the coordinator always ends unpaired.
    /// </summary>
    private async Task<List<Exception>> RetirePairingAsync()
    {
        List<Exception> failures = [];

        if (_acceptedPairingSink is not null)
        {
            try
            {
                await _acceptedPairingSink.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        try
        {
            await _store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }

        _cert.ExpectedSha256Fingerprint = null;
        _options.BaseAddress = _homeBaseAddress;
        _credential.Clear();
        CurrentPairing = null;
        return failures;
    }

    /// <summary>
    /// Returns without throwing when cleanup succeeded, leaving the caller to rethrow or report its
    /// own failure.
    /// </summary>
    private static void ThrowIfCleanupFailed(
        string message,
        List<Exception> cleanupFailures,
        Exception? precedingFailure = null)
    {
        if (cleanupFailures.Count == 0)
        {
            return;
        }

        if (precedingFailure is not null)
        {
            // The triggering failure goes first so that it leads the inner exceptions, ahead of
            // the cleanup errors.
            cleanupFailures.Insert(0, precedingFailure);
        }

        throw new AggregateException(message, cleanupFailures);
    }

    /// <summary>
    /// Fails on a malformed presented fingerprint or one that differs from the configured pin;
    /// otherwise yields the presented value, or the configured pin when none was presented, or null
    /// when neither exists.
    /// </summary>
    private bool TryResolveCertificate(string? presentedCertificate, out string effectiveCertificate)
    {
        effectiveCertificate = null!;
        string? presentedSha256 = null;
        if (!string.IsNullOrWhiteSpace(presentedCertificate)
            && !TryNormalizeFingerprint(presentedCertificate, out presentedSha256))
        {
            return false;
        }

        if (_expectedCertificateSha256 is not null
            && presentedSha256 is not null
            && !string.Equals(
                _expectedCertificateSha256,
                presentedSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        effectiveCertificate = presentedSha256 ?? _expectedCertificateSha256!;
        return true;
    }

    /// <summary>
    /// The prefix is stripped only for the character check; hex digits, colons, hyphens and
    /// whitespace are allowed before the shared normalizer runs.
    /// </summary>
    private static bool TryNormalizeFingerprint(string value, out string normalized)
    {
        normalized = string.Empty;
        var span = value.AsSpan().Trim();
        if (span.StartsWith("sha256:".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            span = span["sha256:".Length..];
        }

        foreach (var character in span)
        {
            if (!Uri.IsHexDigit(character)
                && character is not ':' and not '-'
                && !char.IsWhiteSpace(character))
            {
                return false;
            }
        }

        normalized = NetworkSidecarHttpClientFactory.NormalizeFingerprint(value);
        // A SHA-256 digest is 32 bytes, which is 64 hex characters, so any other normalized length
        // is rejected.
        return normalized.Length == 64;
    }

    /// <summary>
    /// Used only for the platform-validated target, which must be HTTPS.
    /// </summary>
    private static bool IsAbsoluteRootHttpsOrigin(Uri target)
    {
        return target.IsAbsoluteUri
               && string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(target.Host)
               && string.IsNullOrWhiteSpace(target.UserInfo)
               && target.Port is >= 1 and <= 65535
               && string.Equals(target.AbsolutePath, "/", StringComparison.Ordinal)
               && target.Query.Length == 0
               && target.Fragment.Length == 0;
    }

    /// <summary>
    /// Used for the expected pairing target, which may be either HTTP or HTTPS.
    /// </summary>
    private static bool IsAbsoluteRootHttpOrigin(Uri target)
    {
        return target.IsAbsoluteUri
               && (string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
               && !string.IsNullOrWhiteSpace(target.Host)
               && string.IsNullOrWhiteSpace(target.UserInfo)
               && target.Port is >= 1 and <= 65535
               && string.Equals(target.AbsolutePath, "/", StringComparison.Ordinal)
               && target.Query.Length == 0
               && target.Fragment.Length == 0;
    }

    private static bool SameAuthority(Uri candidate, Uri expected)
    {
        return string.Equals(candidate.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(candidate.IdnHost, expected.IdnHost, StringComparison.OrdinalIgnoreCase)
               && candidate.Port == expected.Port;
    }
}

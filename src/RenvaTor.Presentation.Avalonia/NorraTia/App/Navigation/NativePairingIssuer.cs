using System;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The desktop's pairing code: one call to the engine, one code a phone
/// trades for a session. The desktop already holds an engine session, so minting
/// a code from the backend is a single request.
/// </summary>
public sealed class NativePairingIssuer : ISidecarPairingIssuer
{
    /// <summary>
    /// The code label for a client that predates phone pairing. A client built before
    /// phone pairing has no call for the engine to answer, and says so as plainly as
    /// any other malfunction.
    /// </summary>
    public const string ClientUnavailable = "pairing_unavailable";

    /// <summary>
    /// Null when the account client predates phone pairing; every call then answers with the
    /// unavailable refusal instead of throwing.
    /// </summary>
    private readonly IPhonePairingClient? pairing;
    private readonly TimeSpan compensationTimeout;

    public NativePairingIssuer(IUserAccountClient account, TimeSpan? compensationTimeout = null)
        : this(AsPairingClient(account), compensationTimeout)
    {
    }

    public NativePairingIssuer(IPhonePairingClient? pairing, TimeSpan? compensationTimeout = null)
    {
        this.pairing = pairing;
        var timeout = compensationTimeout ?? DefaultCompensationTimeout;
        // The takeback window must be positive: a zero or negative span would cancel the takeback
        // before it could reach the engine.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(compensationTimeout),
                timeout,
                "Taking an unused pairing code back requires a positive bounded timeout.");
        }

        this.compensationTimeout = timeout;
    }

    private static IPhonePairingClient? AsPairingClient(IUserAccountClient account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // An account client that does not also implement phone pairing yields null, not an error.
        return account as IPhonePairingClient;
    }

    public async Task<PairingMintResult> MintAsync(
        string role,
        string consist,
        int? ttlSeconds,
        CancellationToken cancellationToken = default)
    {
        if (pairing is null)
        {
            return PairingMintResult.Failure(PhonePairingRefusalText.Describe(ClientUnavailable));
        }

        // Blank input becomes null, meaning no preference, so the backend picks and the role check
        // below is skipped.
        var requestedRole = string.IsNullOrWhiteSpace(role) ? null : role.Trim();
        var requestedConsist = string.IsNullOrWhiteSpace(consist) ? null : consist.Trim();

        var outcome = await pairing.MintPhonePairingAsync(
            new NativePhonePairingMintRequest(
                requestedRole,
                requestedConsist,
                ttlSeconds is null or <= 0 ? null : ttlSeconds.Value),
            cancellationToken).ConfigureAwait(false);

        if (!outcome.Success || outcome.Mint is not { } mint)
        {
            return PairingMintResult.Failure(PhonePairingRefusalText.Describe(outcome.ErrorMessage));
        }

        var code = mint.Code.Trim();
        if (code.Length == 0)
        {
            return PairingMintResult.Failure("The backend issued no pairing code.");
        }

        if (string.IsNullOrWhiteSpace(mint.Host))
        {
            // A code with nowhere to be reached is no better than none: say so, and
            // withdraw it, rather than handing the crew a dead code to type in.
            return await RejectAsync(
                code,
                "The backend issued a code without an address for a phone to reach.",
                cancellationToken).ConfigureAwait(false);
        }

        // Each check from here on withdraws the already-minted code before refusing, so a refused
        // code is never left live on the engine.
        if (mint.DeviceId == Guid.Empty ||
            mint.SessionId == Guid.Empty ||
            mint.LeaseGeneration <= 0 ||
            string.IsNullOrWhiteSpace(mint.Role))
        {
            return await RejectAsync(
                code,
                "The backend issued a code without the exact train, session and role a phone has to be held to.",
                cancellationToken).ConfigureAwait(false);
        }

        // An empty train id is accepted only for a role that is assigned to the board rather than
        // to one train.
        if (mint.TrainId == Guid.Empty &&
            !NorraTia.Domain.Enums.RenvaTor.CrewRoleTraits.IsBoardAssigned(mint.Role))
        {
            return await RejectAsync(
                code,
                "The backend issued a code without the exact train, session and role a phone has to be held to.",
                cancellationToken).ConfigureAwait(false);
        }

        if (requestedRole is not null &&
            !string.Equals(mint.Role, requestedRole, StringComparison.OrdinalIgnoreCase))
        {
            return await RejectAsync(
                code,
                "The backend issued a code for a different crew role.",
                cancellationToken).ConfigureAwait(false);
        }

        // A consist that does not parse as a Guid can never match, so it is refused the same as a
        // different train.
        if (requestedConsist is not null &&
            (!Guid.TryParse(requestedConsist, out var requestedTrainId) || mint.TrainId != requestedTrainId))
        {
            return await RejectAsync(
                code,
                "The backend issued a code for a different train.",
                cancellationToken).ConfigureAwait(false);
        }

        // The engine may name the certificate in two spellings. Canonicalise them before
        // they reach the model or a display. A certificate that is absent is not a
        // contradiction; only two fields that name different certificates are refused.
        var protocol = string.IsNullOrWhiteSpace(mint.Protocol)
            ? Uri.UriSchemeHttps
            : mint.Protocol.Trim().ToLowerInvariant();
        var cert = string.IsNullOrWhiteSpace(mint.Cert) ? null : mint.Cert.Trim();
        var certSha256 = string.IsNullOrWhiteSpace(mint.CertSha256) ? null : mint.CertSha256.Trim();
        // The SHA-256 field wins when both are present; they only disagree if the normalised forms
        // differ, which is refused below.
        var fingerprint = certSha256 ?? cert;
        if (cert is not null && certSha256 is not null &&
            !string.Equals(
                NetworkSidecarHttpClientFactory.NormalizeFingerprint(cert),
                NetworkSidecarHttpClientFactory.NormalizeFingerprint(certSha256),
                StringComparison.OrdinalIgnoreCase))
        {
            return await RejectAsync(
                code,
                "The backend issued two different certificate fingerprints for the same address.",
                cancellationToken).ConfigureAwait(false);
        }

        // A port outside 1..65535 is treated as no TLS port at all, which for https is a refusal.
        var tlsPort = mint.TlsPort is > 0 and <= 65535 ? mint.TlsPort : (int?)null;

        if (string.Equals(protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            if (tlsPort is null || string.IsNullOrWhiteSpace(fingerprint))
            {
                return await RejectAsync(
                    code,
                    "The backend issued an https code without a complete certificate to pin it to.",
                    cancellationToken).ConfigureAwait(false);
            }

            // A normalised SHA-256 fingerprint is 64 hex characters, e.g. 32 bytes times 2.
            if (NetworkSidecarHttpClientFactory.NormalizeFingerprint(fingerprint).Length != 64)
            {
                return await RejectAsync(
                    code,
                    "The backend issued an unreadable certificate fingerprint.",
                    cancellationToken).ConfigureAwait(false);
            }
        }
        else if (string.Equals(protocol, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            // A plain-http code that also carries certificate data contradicts itself.
            if (tlsPort is not null || fingerprint is not null)
            {
                return await RejectAsync(
                    code,
                    "The backend issued a plain-http code carrying certificate data, which cannot both be true.",
                    cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            // An unknown protocol is a refusal naming the protocol.
            return await RejectAsync(
                code,
                PhonePairingRefusalText.Malformed.UnsupportedProtocol(protocol),
                cancellationToken).ConfigureAwait(false);
        }

        // An out-of-range or missing port falls back to 5080 rather than refusing.
        var port = mint.Port is > 0 and <= 65535 ? mint.Port : 5080;
        var ttl = mint.TtlSeconds > 0 ? mint.TtlSeconds : 0;
        // With no expiry given, expiry is derived from the lifetime, e.g. ttl 300 gives now plus
        // five minutes; with neither, the code is treated as expiring now.
        var expiresAt = mint.ExpiresAt == default
            ? ttl > 0 ? DateTimeOffset.UtcNow.AddSeconds(ttl) : DateTimeOffset.UtcNow
            : mint.ExpiresAt;

        return PairingMintResult.Success(
            code,
            mint.Host,
            port,
            ttl,
            expiresAt,
            mint.Role,
            mint.Consist,
            mint.DeviceId,
            mint.SessionId,
            mint.LeaseGeneration,
            mint.TrainId,
            protocol,
            tlsPort,
            cert,
            certSha256);
    }

    public async Task<PairingInvalidationResult> InvalidateAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return PairingInvalidationResult.Failure("A pairing code is required to take one back.");
        }

        if (pairing is null)
        {
            return PairingInvalidationResult.Failure(
                PhonePairingRefusalText.Describe(ClientUnavailable));
        }

        // The code is trimmed here too, so a code with stray spaces still matches the one minted.
        var outcome = await pairing.InvalidatePhonePairingAsync(code.Trim(), cancellationToken)
            .ConfigureAwait(false);

        return outcome.Success
            ? PairingInvalidationResult.Success()
            : PairingInvalidationResult.Failure(PhonePairingRefusalText.Describe(outcome.ErrorMessage));
    }

    /// <summary>
    /// A refusal, phrased once: the code the desktop will not show is taken back within a
    /// bounded time, and the refusal says what was wrong and whether the takeback finished.
    /// </summary>
    /// <param name="code">The code that is being withdrawn.</param>
    /// <param name="failureReason">The sentence for what was wrong.</param>
    /// <param name="callerCancellationToken">The minting call's token: its cancellation survives.</param>
    private async Task<PairingMintResult> RejectAsync(
        string code,
        string failureReason,
        CancellationToken callerCancellationToken)
    {
        var takenBack = false;
        // The window is separate from the caller's token, so a caller that cancels does not stop
        // the code being withdrawn.
        using var window = new CancellationTokenSource(compensationTimeout);
        try
        {
            takenBack = (await InvalidateAsync(code, window.Token)
                .ConfigureAwait(false)).Succeeded;
        }
        catch (OperationCanceledException) when (window.IsCancellationRequested)
        {
            // The takeback ran out of its bounded time; the refusal says it did not finish.
        }
        catch (Exception)
        {
            // Whatever the compensation did, it is not the reason this one was refused, and
            // the refusal is what the crew needs to be told.
        }

        // A caller that cancelled went away while this was pending; there is no one left to be
        // refused.
        callerCancellationToken.ThrowIfCancellationRequested();
        // The refusal reports whether the takeback finished, so the crew know if a live code may
        // remain.
        return PairingMintResult.Failure(
            PhonePairingRefusalText.Rejected(failureReason, takenBack));
    }

    private static readonly TimeSpan DefaultCompensationTimeout = TimeSpan.FromSeconds(5);
}

/*
 * Holds the pairing data types and the persistence helpers around a paired credential. A QR parse
 * yields either real connection data or one of two sentinels: unreadable, or readable with an
 * unsupported protocol. A restore outcome separates "nothing saved" from "saved but unusable". The
 * in-memory store keeps a single credential behind a lock. The serializer converts a
 * PairedCredential to and from compact camelCase JSON through a private DTO, and it rejects blank,
 * malformed, expired or protocol-incompatible data in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services.Pairing;

public sealed record ParsedPairingQr(
    string Host,
    int Port,
    string PairingCode,
    int ProtocolVersion,
    string? CertSha256,
    string? Role,
    string? Consist,
    // WORK-ORDER TRUST CHAIN v1.0: the link's deterministic RedemptionId.
    // Null when the link omits rid and no /p/<token> fetch is performed.
    Guid? RedemptionId,
    bool IsVersionIncompatible)
{
    /// <summary>
    /// Both this and VersionIncompatible carry an empty host and port 0, so callers must check
    /// IsVersionIncompatible to tell a garbage QR from an unsupported one.
    /// </summary>
    public static readonly ParsedPairingQr None =
        new(string.Empty, 0, string.Empty, 0, null, null, null, null, false);

    /// <summary>
    /// The QR decoded cleanly but advertises a protocol outside THIS device's
    /// supported window. Distinguished from <see cref="None"/> (garbage QR) so
    /// the UI shows "station is too old/new" instead of a bare "invalid QR".
    /// </summary>
    public static ParsedPairingQr VersionIncompatible(int version)
        => new(string.Empty, 0, string.Empty, version, null, null, null, null, true);
}

/// <summary>
/// HadPersistedCredential is false only for NotPaired, so the UI can tell a first run apart from a
/// saved pairing that failed to restore; Restored uses the default null reason.
/// </summary>
public sealed record PersistedPairingRestoreResult(
    bool HadPersistedCredential,
    bool Succeeded,
    string? FailureReason = null)
{
    public static PersistedPairingRestoreResult NotPaired() => new(false, false, null);

    public static PersistedPairingRestoreResult Restored() => new(true, true);

    public static PersistedPairingRestoreResult Failed(string? failureReason = null) => new(true, false, failureReason);
}

/// <summary>
/// Keeps at most one credential in a field for the process lifetime, with every access taken under
/// a single lock; the cancellation tokens are ignored.
/// </summary>
public sealed class InMemorySecureTokenStore : ISecureTokenStore
{
    private readonly object _gate = new();
    private PairedCredential? _credential;

    public Task SaveAsync(PairedCredential credential, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A null credential or one with a blank token clears the slot rather than being
            // stored, so LoadAsync never hands back a blank-token credential.
            _credential = credential is null || string.IsNullOrWhiteSpace(credential.Token)
                ? null
                : credential;
        }

        return Task.CompletedTask;
    }

    public Task<PairedCredential?> LoadAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            return Task.FromResult(_credential);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _credential = null;
        }

        return Task.CompletedTask;
    }
}

public static class PairedCredentialSerializer
{
    /// <summary>
    /// Serialize and Deserialize share these options, so property names match on a round trip, and
    /// nulls omitted on write come back as null on read.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Wraps Deserialize and drops the failure reason, reporting only whether a credential came
    /// back.
    /// </summary>
    public static bool TryDeserialize(string? blob, out PairedCredential? credential, DateTimeOffset? now = null)
    {
        var result = Deserialize(blob, now);
        credential = result.Credential;
        return credential is not null;
    }

    public static string? Serialize(PairedCredential? credential)
    {
        // Returns null instead of JSON when the token is blank or the protocol is incompatible, so
        // an unusable credential is never written.
        if (credential is null || string.IsNullOrWhiteSpace(credential.Token) || !credential.IsProtocolCompatible)
        {
            return null;
        }

        var dto = new Dto(
            credential.Token,
            credential.HostPort,
            credential.ExpiresAt,
            credential.CertSha256,
            credential.ProtocolVersion,
            credential.MinimumProtocolVersion,
            credential.MaximumProtocolVersion,
            credential.ServerBuild,
            credential.DeviceId,
            credential.OpsSessionId,
            credential.LeaseGeneration,
            credential.TrainId,
            credential.Role,
            credential.Capabilities?.Tokens,
            credential.CapabilitiesUnreadable);
        return System.Text.Json.JsonSerializer.Serialize(dto, Options);
    }

    public static PairedCredentialLoadResult Deserialize(string? blob, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(blob))
        {
            return PairedCredentialLoadResult.Failed();
        }

        Dto? dto;
        try
        {
            dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(blob, Options);
        }
        catch (System.Text.Json.JsonException)
        {
            return PairedCredentialLoadResult.Failed();
        }

        // Token and HostPort are required; a blob missing either one yields null here and fails
        // without a reason.
        if (dto is null || string.IsNullOrWhiteSpace(dto.Token) || string.IsNullOrWhiteSpace(dto.HostPort))
        {
            return PairedCredentialLoadResult.Failed();
        }

        // ExpiresAt == default sentinel means "no expiry tracked" (never synthesize one).
        var reference = now ?? DateTimeOffset.UtcNow;
        // Expiry uses <=, so a credential expiring exactly at the reference instant fails, while a
        // default ExpiresAt skips the check entirely.
        if (dto.ExpiresAt != default && dto.ExpiresAt <= reference)
        {
            return PairedCredentialLoadResult.Failed("pairing_expired");
        }

        if (!NorraTia.RenvaTor.Contracts.PairingContract.IsPeerCompatible(
                dto.ProtocolVersion, dto.MinimumProtocolVersion, dto.MaximumProtocolVersion))
        {
            var detail = NorraTia.RenvaTor.Contracts.PairingContract.DescribeIncompatibility(
                dto.ProtocolVersion, dto.MinimumProtocolVersion, dto.MaximumProtocolVersion, dto.ServerBuild);
            // The reason is "version_mismatch:" followed by the contract's description, so callers
            // can match on the prefix and still show the detail.
            return PairedCredentialLoadResult.Failed("version_mismatch:" + detail);
        }

        var credential = new PairedCredential(
            dto.Token,
            dto.HostPort,
            dto.ExpiresAt,
            dto.CertSha256,
            dto.ProtocolVersion,
            dto.MinimumProtocolVersion,
            dto.MaximumProtocolVersion,
            dto.ServerBuild,
            dto.DeviceId,
            dto.OpsSessionId,
            dto.LeaseGeneration,
            dto.TrainId,
            dto.Role,
            dto.Capabilities is null
                ? null
                : NorraTia.RenvaTor.Contracts.CapabilitySet.From(dto.Capabilities),
            dto.CapabilitiesUnreadable);
        return PairedCredentialLoadResult.FromCredential(credential);
    }

    /// <summary>
    /// Parameters mirror the PairedCredential constructor order; capabilities are stored as plain
    /// token strings, and the two trailing defaults let blobs without those properties still load.
    /// </summary>
    private sealed record Dto(
        string Token,
        string HostPort,
        DateTimeOffset ExpiresAt,
        string? CertSha256,
        int ProtocolVersion,
        int? MinimumProtocolVersion,
        int? MaximumProtocolVersion,
        string? ServerBuild,
        Guid? DeviceId,
        Guid? OpsSessionId,
        long? LeaseGeneration,
        Guid? TrainId,
        string? Role,
        IReadOnlyList<string>? Capabilities = null,
        bool CapabilitiesUnreadable = false);
}

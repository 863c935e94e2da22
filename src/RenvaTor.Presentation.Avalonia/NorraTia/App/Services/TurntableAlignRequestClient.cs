using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.App.Services;

/// <summary>
/// Result of an attest call. Mirrors the sidecar's
/// <c>TurntableAlignAttestResponse</c> shape (RP-031a §6.2).
/// </summary>
public sealed record TurntableAttestResult(
    bool Accepted,
    string Reason,
    Guid? MatchedRequestId)
{
    public static TurntableAttestResult NotAccepted(string reason)
        => new(Accepted: false, Reason: reason, MatchedRequestId: null);
}

/// <summary>
/// Single align-request row. Mirrors the sidecar's
/// <c>TurntableAlignRequestResponse</c> (RP-031a §6.2 + §9).
/// </summary>
public sealed record TurntableAlignRequestItem(
    Guid RequestId,
    string NodeGuid,
    int TargetPositionIndex,
    string State,
    string RequestedByRole,
    string? RouteId,
    DateTimeOffset? ExpiresAt)
{
    public bool IsPending => string.Equals(State, "pending", StringComparison.OrdinalIgnoreCase);
    public bool IsTimedOut => string.Equals(State, "timed_out", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A row is actionable on the board only while it is "pending" or "timed_out", compared
    /// case-insensitively.
    /// </summary>
    public bool IsBoardActionable => IsPending || IsTimedOut;
}

/// <summary>
/// Default <see cref="ITurntableAttestationClient"/> that always
/// returns "unavailable". Used by tests / mobile flows that do not
/// have a turntable hardware bridge yet. RP-031a §6.
/// </summary>
public sealed class UnavailableTurntableAttestationClient : ITurntableAttestationClient
{
    /// <summary>
    /// The instance is stateless, so a single shared instance serves every caller.
    /// </summary>
    public static UnavailableTurntableAttestationClient Instance { get; } = new();

    public Task<TurntableAttestResult> AttestAsync(
        string nodeGuid,
        int positionIndex,
        Guid? requestId,
        string roleCode,
        CancellationToken ct = default)
        => Task.FromResult(TurntableAttestResult.NotAccepted("turntable_attestation_unavailable"));

    public Task<IReadOnlyList<TurntableAlignRequestItem>> GetAlignRequestsAsync(
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<TurntableAlignRequestItem>>(
            Array.Empty<TurntableAlignRequestItem>());
}

public sealed record CloudDeviceSessionCredential(
    string BaseUrl,
    string AccessToken,
    string RefreshToken,
    string SessionProof,
    Guid SessionId,
    Guid DeviceId,
    Guid UserId,
    Guid OrganizationId,
    DateTimeOffset ExpiresAtUtc,
    string CacheEncryptionKey);

public static class CloudDeviceSessionCredentialSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string? Serialize(CloudDeviceSessionCredential credential)
    {
        // This returns null instead of throwing for an invalid credential. The stored JSON always
        // carries the normalized base URL.
        if (!IsValid(credential, out string? normalizedBaseUrl)) return null;
        return JsonSerializer.Serialize(
            credential with { BaseUrl = normalizedBaseUrl! },
            JsonOptions);
    }

    public static bool TryDeserialize(
        string? value,
        out CloudDeviceSessionCredential? credential)
    {
        credential = null;
        if (string.IsNullOrWhiteSpace(value)) return false;

        try
        {
            var parsed = JsonSerializer.Deserialize<CloudDeviceSessionCredential>(
                value,
                JsonOptions);
            // The JSON literal "null" deserializes to null and is rejected here, so the non-null
            // assertion below is backed by this check.
            if (!IsValid(parsed, out string? normalizedBaseUrl)) return false;
            credential = parsed! with { BaseUrl = normalizedBaseUrl! };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsValid(
        CloudDeviceSessionCredential? value,
        out string? normalizedBaseUrl)
    {
        normalizedBaseUrl = null;
        // A credential stays valid for up to 30 days after ExpiresAtUtc, so an expired access
        // token still loads; anything expired longer ago is rejected. Every token must be
        // non-blank and every id non-empty.
        return value is not null
               && CloudDeviceSessionEndpoint.TryNormalize(value.BaseUrl, out _, out normalizedBaseUrl)
               && !string.IsNullOrWhiteSpace(value.AccessToken)
               && !string.IsNullOrWhiteSpace(value.RefreshToken)
               && !string.IsNullOrWhiteSpace(value.SessionProof)
               && value.SessionId != Guid.Empty
               && value.DeviceId != Guid.Empty
               && value.UserId != Guid.Empty
               && value.OrganizationId != Guid.Empty
               && value.ExpiresAtUtc > DateTimeOffset.UtcNow.AddDays(-30)
               && IsValidCacheKey(value.CacheEncryptionKey);
    }

    private static bool IsValidCacheKey(string? value)
    {
        // The key must decode to exactly 32 bytes. Longer input fails because it does not fit the
        // span, and shorter input fails the written-length check.
        Span<byte> key = stackalloc byte[32];
        return value is not null
               && Convert.TryFromBase64String(value, key, out int written)
               && written == key.Length;
    }
}

internal static class CloudDeviceSessionEndpoint
{
    public static bool TryNormalize(
        string? value,
        out Uri? baseUri,
        out string? normalized)
    {
        baseUri = null;
        normalized = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.AbsolutePath != "/"
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            return false;
        }

        baseUri = uri;
        normalized = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }
}

/// <summary>
/// Holds the last saved credential as given, without validating or serializing it.
/// </summary>
public sealed class InMemoryCloudDeviceSessionStore : ICloudDeviceSessionStore
{
    private CloudDeviceSessionCredential? _credential;

    public Task SaveCloudSessionAsync(
        CloudDeviceSessionCredential credential,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before the write, so a cancelled save leaves the stored credential
        // unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        _credential = credential;
        return Task.CompletedTask;
    }

    public Task<CloudDeviceSessionCredential?> LoadCloudSessionAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_credential);
    }

    public Task ClearCloudSessionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _credential = null;
        return Task.CompletedTask;
    }
}

/// <summary>
/// JSON-body helper shared by the turntable-align client and the
/// pairing service. Both call sites need to issue POST requests
/// with a typed JSON body, so the helper lives at module scope
/// rather than as a private method on each client.
/// </summary>
public static class SidecarJson
{
    public static StringContent Content<T>(T body, JsonSerializerOptions options) =>
        new(JsonSerializer.Serialize(body, options), System.Text.Encoding.UTF8, "application/json");
}

public sealed class SidecarOptions
{
    public const int DefaultPort = 5080;
    public const double LoopbackReadTimeoutSeconds = 2.0;
    public const double LanReadTimeoutSeconds = 10.0;
    public const double LanPairingHandshakeTimeoutSeconds = 10.0;

    /// <summary>
    /// Placeholder base URL the embedded mobile entry uses before any
    /// successful pair (RP-029). It is NOT a default-pair URL — it is
    /// just the loopback string for the disabled HTTP client. The
    /// mobile UI gates real service calls in <c>IsBoundToStation</c>,
    /// which is false until <c>ApplyBind</c> completes a successful
    /// pair, so this placeholder must never be treated as an
    /// auto-pair target.
    /// </summary>
    public const string UnpairedMobilePlaceholderBaseAddress = "http://127.0.0.1:5080/";

    public string BaseAddress { get; set; } = $"http://127.0.0.1:{DefaultPort}/";
    /// <summary>
    /// The default timeout pairs with the loopback default address; LAN addresses use the longer
    /// constants.
    /// </summary>
    public double TimeoutSeconds { get; set; } = LoopbackReadTimeoutSeconds;
}

/*
 * Sends the device's sign-in, grant refresh and sign-out requests to the cloud and turns each HTTP
 * reply into a CloudAuthResult. Each method validates its input, builds an anonymous body carrying
 * nodeId as the device id, and passes SendAsync two delegates: one giving the Uncertain result and
 * one mapping a status and body to a result. Non-success replies from all three go through
 * SignInRefusal, and sign-out's success path goes through RevokedSession. Refresh and revoke also
 * pass the stored session proof alongside the body.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// The device session itself: password sign-in that issues a device-bound grant, rotation of that
/// grant by its refresh token, and revocation of the device session at sign-out. Every grant is
/// parsed by <see cref="CloudAuthProtocol.Grant"/>, so it is bound to this origin and node.
/// </summary>
internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Caps the reply size for all three requests in this file.
    /// </summary>
    private const int MaximumGrantResponseBytes = 65_536;

    internal Task<CloudAuthResult<CloudAccessGrant>> LoginAsync(
        string email, string password, string deviceName, CancellationToken cancellationToken = default)
    {
        // Invalid input throws before anything is sent: email up to 320, a non-empty password up
        // to 1024, and a device name up to 200 that may contain whitespace.
        if (!CloudAuthProtocol.TextValid(email, 320) || string.IsNullOrEmpty(password) || password.Length > 1024
            || !CloudAuthProtocol.TextValid(deviceName, 200, allowWhitespace: true))
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        object body = new { email, password, deviceName, deviceId = nodeId };
        // No bearer is passed, because the email and password in the body are what authenticate
        // this request.
        return Admit(use => SendAsync<CloudAccessGrant>(
            use, "/api/auth/device/login", body, bearer: null,
            () => new CloudAuthResult<CloudAccessGrant>(CloudAuthDisposition.Uncertain, null, "cloud_auth_outcome_uncertain"),
            (status, bytes) =>
            {
                // Only 200 produces a grant; every other status, including other 2xx codes, is
                // mapped as a refusal.
                if (status != HttpStatusCode.OK)
                {
                    return SignInRefusal(status, bytes);
                }
                using var document = CloudAuthProtocol.Document(bytes);
                // Sign-in reports Accepted, while a refresh of the same grant type reports
                // Observed.
                return new CloudAuthResult<CloudAccessGrant>(
                    CloudAuthDisposition.Accepted, CloudAuthProtocol.Grant(document.RootElement, origin, nodeId), null);
            },
            uncertainRefusals: false, method: HttpMethod.Post, maximumResponseBytes: MaximumGrantResponseBytes), cancellationToken);
    }

    /// <summary>Rotates a stored binding: the same session, a new access and refresh token.</summary>
    internal Task<CloudAuthResult<CloudAccessGrant>> RefreshAsync(
        CloudStoredDeviceBinding binding, CancellationToken cancellationToken = default)
    {
        // The stored binding is checked against this origin and node before its tokens are put in
        // a request.
        CloudAuthProtocol.Binding(binding, origin, nodeId);
        object body = new { refreshToken = binding.RefreshToken, sessionId = binding.SessionId, deviceId = nodeId };
        return Admit(use => SendAsync<CloudAccessGrant>(
            use, "/api/auth/device/refresh", body, bearer: null,
            () => new CloudAuthResult<CloudAccessGrant>(CloudAuthDisposition.Uncertain, null, "cloud_auth_outcome_uncertain"),
            (status, bytes) =>
            {
                if (status != HttpStatusCode.OK)
                {
                    return SignInRefusal(status, bytes);
                }
                using var document = CloudAuthProtocol.Document(bytes);
                // Unlike sign-in, Grant also receives the binding being rotated.
                return new CloudAuthResult<CloudAccessGrant>(
                    CloudAuthDisposition.Observed, CloudAuthProtocol.Grant(document.RootElement, origin, nodeId, binding), null);
            },
            uncertainRefusals: false, method: HttpMethod.Post, maximumResponseBytes: MaximumGrantResponseBytes,
            sessionProof: binding.SessionProof), cancellationToken);
    }

    /// <summary>Ends the grant's device session; Revoked names the session the cloud ended.</summary>
    internal Task<CloudAuthResult<CloudRevokeReceipt>> RevokeAsync(
        CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        // Null is checked first because the next line reads grant.Stored.
        ArgumentNullException.ThrowIfNull(grant);
        CloudAuthProtocol.Binding(grant.Stored, origin, nodeId);
        object body = new { sessionId = grant.Stored.SessionId, deviceId = nodeId };
        return Admit(use => SendAsync<CloudRevokeReceipt>(
            use, "/api/auth/device/revoke", body, grant.AccessToken,
            () => new CloudAuthResult<CloudRevokeReceipt>(CloudAuthDisposition.Uncertain, null, "cloud_auth_outcome_uncertain"),
            (status, bytes) =>
            {
                // A session the cloud no longer knows is already ended.
                if (status is HttpStatusCode.OK or HttpStatusCode.NoContent or HttpStatusCode.Gone)
                {
                    // For example a 204 with no body yields a receipt naming
                    // grant.Stored.SessionId, while a body naming another id yields that id.
                    return new CloudAuthResult<CloudRevokeReceipt>(
                        CloudAuthDisposition.Revoked, new CloudRevokeReceipt(RevokedSession(bytes, grant.Stored.SessionId)), null);
                }
                // SignInRefusal returns a grant-typed result, so only its Disposition and Reason
                // are copied into the revoke-typed result.
                var refused = SignInRefusal(status, bytes);
                return new CloudAuthResult<CloudRevokeReceipt>(refused.Disposition, null, refused.Reason);
            },
            uncertainRefusals: true, method: HttpMethod.Post, maximumResponseBytes: MaximumGrantResponseBytes,
            sessionProof: grant.Stored.SessionProof), cancellationToken);
    }

    /// <summary>The session a revoke answer names; an empty answer names the session asked for.</summary>
    private static Guid RevokedSession(ReadOnlyMemory<byte> bytes, Guid asked)
    {
        // An empty body means the reply named no session, so the requested one is assumed.
        if (bytes.IsEmpty)
        {
            return asked;
        }
        using var document = CloudAuthProtocol.Document(bytes);
        // A non-empty body must be an object with a GUID string sessionId; otherwise the reply is
        // a protocol error, even when the status was 200, 204 or 410.
        return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("sessionId", out var session)
            && session.ValueKind == JsonValueKind.String
            && Guid.TryParse(session.GetString(), out var named)
                ? named
                : throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("session_missing", "sessionId"));
    }

    /// <summary>
    /// Maps a refused sign-in, refresh or revoke: a second factor asked for, credentials refused,
    /// rate limiting, and the server being away are told apart; anything else is uncertain.
    /// </summary>
    private static CloudAuthResult<CloudAccessGrant> SignInRefusal(HttpStatusCode status, ReadOnlyMemory<byte> bytes)
    {
        // 429 is checked first so rate limiting gets its own reason rather than the general
        // unavailable one.
        if (status == HttpStatusCode.TooManyRequests)
            return new(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited");
        // A 404 is treated as the service being unreachable, not as refused credentials.
        if (status is HttpStatusCode.NotFound or HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError)
            return new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable");
        if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // If the body cannot be read, error stays null and the reason then depends on the
            // status alone.
            string? error = null;
            try
            {
                using var document = CloudAuthProtocol.Document(bytes);
                error = CloudAuthProtocol.Text(document.RootElement, "error", 64);
            }
            catch (CloudAuthException)
            {
            }
            // The second-factor check runs before the status split, so a 400, 401 or 403 whose
            // error is mfa_required all give MfaRequired.
            if (error == "mfa_required")
                return new(CloudAuthDisposition.MfaRequired, null, "cloud_auth_mfa_required");
            if (status == HttpStatusCode.Forbidden)
                return new(CloudAuthDisposition.Rejected, null, "cloud_auth_not_permitted");
            // A 400 gives cloud_auth_request_rejected and a 401 gives
            // cloud_auth_credential_rejected.
            return new(CloudAuthDisposition.Rejected, null, status == HttpStatusCode.BadRequest
                ? "cloud_auth_request_rejected" : "cloud_auth_credential_rejected");
        }
        // Any remaining status, such as 409 or a redirect, leaves the outcome Uncertain.
        return new(CloudAuthDisposition.Uncertain, null, "cloud_auth_outcome_uncertain");
    }
}

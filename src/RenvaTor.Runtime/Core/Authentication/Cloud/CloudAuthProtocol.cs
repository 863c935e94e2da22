/*
 * Checks everything the cloud authentication server returns before it is used. Response bodies are
 * parsed under size, depth and duplicate-name limits and read through typed member helpers. Access
 * tokens are split and matched claim by claim against the identity, session and device they belong
 * to. Grant turns a token response into a CloudAccessGrant with a fresh CloudStoredDeviceBinding,
 * and Flow turns a device-authorization response into a CloudDeviceFlow. Payload faults share the
 * reason cloud_auth_payload_invalid through Invalid; Origin and the two binding checks use their
 * own reasons.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Net;
using System.Text.Json;

internal static class CloudAuthProtocol
{
    /// <summary>
    /// Cap of 64 KiB, applied both to response bodies and to each decoded token segment parsed by
    /// Document.
    /// </summary>
    internal const int MaximumResponseBytes = 64 * 1024;

    internal static Uri Origin(Uri? value, bool allowLoopbackHttp)
    {
        if (value is null || !value.IsAbsoluteUri || value.UserInfo.Length != 0 || value.Query.Length != 0 || value.Fragment.Length != 0 || value.AbsolutePath != "/" || !(value.Scheme == Uri.UriSchemeHttps || (allowLoopbackHttp && value.Scheme == Uri.UriSchemeHttp && IsLoopback(value))))
        {
            throw new CloudAuthException("cloud_auth_origin_invalid");
        }

        return value;
    }

    internal static bool SameOrigin(Uri left, Uri right)
    {
        return left.IsAbsoluteUri && right.IsAbsoluteUri && left.Scheme == right.Scheme && left.IdnHost.Equals(right.IdnHost, StringComparison.OrdinalIgnoreCase) && left.Port == right.Port;
    }

    private static bool IsLoopback(Uri uri)
    {
        // Only the name "localhost" or an IP literal in a loopback range counts; other names are
        // not resolved.
        return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(uri.DnsSafeHost, out var address) && IPAddress.IsLoopback(address));
    }

    internal static bool TextValid(string value, int maximum, bool allowWhitespace = false)
    {
        // Setting allowWhitespace skips both the blank check and the control-character check,
        // leaving only the length limits.
        return value is { Length: > 0 } && value.Length <= maximum && (allowWhitespace || (!string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl)));
    }

    internal static void Binding(CloudStoredDeviceBinding binding, Uri origin, Guid node)
    {
        // The stored origin and node must equal the expected ones exactly; the email is limited to
        // 320 characters, and each token to 4096 characters with no whitespace.
        if (binding is null || binding.Origin is null || !binding.Origin.IsAbsoluteUri || binding.Origin != origin || binding.Origin.Fragment.Length != 0 || binding.Origin.UserInfo.Length != 0 || binding.Origin.Query.Length != 0 || binding.NodeId != node || binding.SessionId == Guid.Empty || binding.Identity is null || binding.Identity.UserId == Guid.Empty || binding.Identity.OrganizationId == Guid.Empty || !TextValid(binding.Identity.Email, 320) || !SecretValid(binding.RefreshToken, 4096) || !SecretValid(binding.SessionProof, 4096))
        {
            throw new CloudAuthException("cloud_auth_binding_invalid");
        }
    }

    internal static void AccessBinding(CloudAccessGrant grant)
    {
        try
        {
            CheckClaims(grant.AccessToken, grant.Stored.Identity, grant.Stored.SessionId, grant.Stored.NodeId);
        }
        catch (CloudAuthException)
        {
            throw new CloudAuthException("cloud_auth_binding_invalid");
        }
    }

    internal static bool SecretValid(string value, int maximum)
    {
        return TextValid(value, maximum) && !value.Any(char.IsWhiteSpace);
    }

    internal static JsonDocument Document(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty || bytes.Length > MaximumResponseBytes)
        {
            throw Invalid();
        }

        JsonDocument? document = null;
        try
        {
            // MaxDepth 16 bounds nesting; deeper input throws JsonException and is mapped to
            // Invalid below.
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            Unique(document.RootElement);
            return document;
        }
        catch (Exception error) when (error is JsonException or CloudAuthException)
        {
            document?.Dispose();
            throw Invalid();
        }
    }

    /// <summary>
    /// Walks every level and compares names ordinally, so {"a":1,"a":2} is refused and a later
    /// lookup by name finds a single value.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid();
                }

                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                Unique(item);
            }
        }
    }

    internal static string Text(JsonElement value, string name, int maximum = 4096)
    {
        // A member that is missing, not a string (JSON null included) or outside the length rules
        // is invalid.
        if (!value.TryGetProperty(name, out var member) || member.ValueKind != JsonValueKind.String || !TextValid(member.GetString()!, maximum))
        {
            throw Invalid();
        }

        return member.GetString()!;
    }

    private static string Secret(JsonElement value, string name, int maximum = 4096)
    {
        var text = Text(value, name, maximum);
        if (!SecretValid(text, maximum))
        {
            throw Invalid();
        }

        return text;
    }

    private static Guid Id(JsonElement value, string name)
    {
        // Accepts only an id of at most 64 characters that Guid.TryParse reads; the all-zero Guid
        // is refused.
        if (!Guid.TryParse(Text(value, name, 64), out var id) || id == Guid.Empty)
        {
            throw Invalid();
        }

        return id;
    }

    private static int Positive(JsonElement value, string name)
    {
        // The string "30", 30.5 and values above Int32.MaxValue all fail; only whole numbers from
        // 1 up pass.
        if (!value.TryGetProperty(name, out var member) || member.ValueKind != JsonValueKind.Number || !member.TryGetInt32(out var number) || number <= 0)
        {
            throw Invalid();
        }

        return number;
    }

    /// <summary>
    /// prior is null on first sign-in and holds the stored binding on refresh.
    /// </summary>
    internal static CloudAccessGrant Grant(JsonElement value, Uri origin, Guid node, CloudStoredDeviceBinding? prior = null)
    {
        // Exact, case-sensitive match.
        if (Text(value, "tokenType", 16) != "Bearer")
        {
            throw Invalid();
        }

        var device = Id(value, "deviceId");
        var session = Id(value, "sessionId");
        if (device != node || (prior is not null && session != prior.SessionId))
        {
            throw Invalid();
        }

        // On refresh the stored identity is reused and the identity members become optional; on
        // first sign-in userId, organizationId and email are all required.
        var identity = prior?.Identity ?? new CloudOperatorIdentity(Id(value, "userId"), Id(value, "organizationId"), Text(value, "email", 320));
        // Any identity member that is present must agree with the identity, so a refresh response
        // cannot switch user, organization or email.
        if ((value.TryGetProperty("userId", out _) && Id(value, "userId") != identity.UserId) || (value.TryGetProperty("organizationId", out _) && Id(value, "organizationId") != identity.OrganizationId) || (value.TryGetProperty("email", out _) && Text(value, "email", 320) != identity.Email))
        {
            throw Invalid();
        }

        var access = Secret(value, "accessToken", 32768);
        var refresh = Secret(value, "refreshToken");
        var proof = Secret(value, "sessionProof");
        var expires = Positive(value, "expiresIn");
        CheckClaims(access, identity, session, node);
        // The new binding takes its origin from the argument and the refresh token and proof from
        // this response; ReceivedAtUtc is stamped now.
        return new CloudAccessGrant(new CloudStoredDeviceBinding(origin, node, session, identity, refresh, proof), access, expires, DateTimeOffset.UtcNow);
    }

    private static void CheckClaims(string token, CloudOperatorIdentity identity, Guid session, Guid node)
    {
        // Expects the compact header.payload.signature form.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            throw Invalid();
        }

        using var header = Document(Decode(parts[0]));
        // The header only has to name HS512 or RS256, and the signature segment only has to decode
        // to at least one byte.
        if (Text(header.RootElement, "alg", 32) is not ("HS512" or "RS256"))
        {
            throw Invalid();
        }

        if (Decode(parts[2]).Length == 0)
        {
            throw Invalid();
        }

        using var payload = Document(Decode(parts[1]));
        var root = payload.RootElement;
        var hasNameId = root.TryGetProperty("nameid", out _);
        var hasSubject = root.TryGetProperty("sub", out _);
        // Either nameid or sub is enough, but each one present must match the user. org_id and
        // organization_id are both required and must both match.
        if ((!hasNameId && !hasSubject) || (hasNameId && Id(root, "nameid") != identity.UserId) || (hasSubject && Id(root, "sub") != identity.UserId) || Id(root, "org_id") != identity.OrganizationId || Id(root, "organization_id") != identity.OrganizationId || Id(root, "rsp_session_id") != session || Id(root, "rsp_device_id") != node || Text(root, "rsp_session_kind", 64) != "renvator-device" || Text(root, "email", 320) != identity.Email)
        {
            throw Invalid();
        }

        // iss and aud must only be present as non-empty strings; an array-valued aud fails here.
        Text(root, "iss", 2048);
        Text(root, "aud", 2048);
        // exp must be whole Unix seconds strictly later than now; a token whose exp is the current
        // second is refused.
        if (!root.TryGetProperty("exp", out var expires) || expires.ValueKind != JsonValueKind.Number || !expires.TryGetInt64(out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw Invalid();
        }
    }

    private static byte[] Decode(string value)
    {
        // Only the base64url alphabet without padding is allowed; a length of 4n+1 can never be
        // valid base64, so it is refused before decoding.
        if (value.Length == 0 || value.Length > 32768 || value.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) || value.Length % 4 == 1)
        {
            throw Invalid();
        }

        try
        {
            // Pads back to standard base64: 6 characters get (4 - 2) % 4 = 2 '=' characters, and 8
            // characters get none.
            return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        }
        catch (FormatException)
        {
            throw Invalid();
        }
    }

    internal static CloudDeviceFlow Flow(JsonElement value, Uri origin, Guid node)
    {
        if (Id(value, "deviceId") != node)
        {
            throw Invalid();
        }

        var verification = Link(Text(value, "verificationUri"), origin);
        Uri? complete = null;
        // verificationUriComplete may be absent or JSON null; otherwise it must pass the same link
        // checks.
        if (value.TryGetProperty("verificationUriComplete", out var raw) && raw.ValueKind != JsonValueKind.Null)
        {
            complete = Link(Text(value, "verificationUriComplete"), origin);
        }

        // deviceCode is a secret of at most 64 characters with no whitespace; userCode has the
        // same limit but may contain inner spaces.
        return new CloudDeviceFlow(origin, node, Secret(value, "deviceCode", 64), Text(value, "userCode", 64), verification, complete, Positive(value, "expiresIn"), Positive(value, "interval"), DateTimeOffset.UtcNow);
    }

    private static Uri Link(string text, Uri origin)
    {
        // A query is allowed on a link; user info and a fragment are not.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !SameOrigin(uri, origin) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw Invalid();
        }

        return uri;
    }

    internal static CloudAuthException Invalid(string? detail = null)
    {
        return new CloudAuthException("cloud_auth_payload_invalid", detail);
    }

    /// <summary>
    /// Rule("required", "email") gives "required member=email".
    /// </summary>
    internal static string Rule(string rule, string member)
    {
        return rule + " member=" + member;
    }
}

/// <summary>
/// Outcome wrapper: a disposition, an optional value and reason, plus an init-only Detail.
/// </summary>
internal sealed record CloudAuthResult<T>(CloudAuthDisposition Disposition, T? Value = null, string? Reason = null) where T : class
{
    internal string? Detail { get; init; }
}

internal sealed record CloudRevokeReceipt(Guid SessionId);

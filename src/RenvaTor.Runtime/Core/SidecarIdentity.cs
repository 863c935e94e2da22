/*
 * Issues and checks short-lived HS256 JSON Web Tokens that carry a SidecarIdentity, signed with a
 * 32-byte key held by one SidecarJwtSigner instance. Sign builds the claims, serialises them and
 * appends an HMAC-SHA256 over the base64url header and payload. Verify and VerifyForStop reverse
 * this, rejecting any token whose header bytes, signature, claims or times differ from what Sign
 * produces. The key is shared state guarded by one lock. After Dispose zeroes it, Sign throws
 * while both verify paths return false. SidecarToken carries the verified claims back to callers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The defaults of empty text and zero are also what Verify fills in when the matching optional
/// claim is absent, so an identity built with defaults comes back from Sign and Verify with equal
/// values.
/// </summary>
internal sealed record SidecarIdentity(
    string Subject,
    string Origin,
    string Display,
    string Role = "",
    long RoleExpires = 0,
    int RoleEpoch = 0,
    string SessionId = "",
    long LeaseGeneration = 0,
    string TrainId = "");

// ADR 0084: same-process HMAC JWT where Core is the credential issuer.
internal sealed partial class SidecarJwtSigner : IDisposable
{
    /// <summary>
    /// Token lifetime: exp is set to the issue second plus 300, so a token signed at 1000 expires
    /// at 1300.
    /// </summary>
    internal const int LifetimeSeconds = 300;
    private const string Issuer = "rsp-rc";
    private const string Audience = "rsp-rc:web";
    /// <summary>
    /// HMAC key, always 32 bytes; Dispose zeroes it in place.
    /// </summary>
    private readonly byte[] key;
    private readonly TimeProvider clock;
    private bool disposed;
    /// <summary>
    /// Guards key and disposed so that no hash reads a key while Dispose is zeroing it.
    /// </summary>
    private readonly object gate = new();

    internal SidecarJwtSigner(TimeProvider? clock = null)
    {
        // A fresh random key per instance means tokens verify only against the signer that made
        // them.
        key = RandomNumberGenerator.GetBytes(32);
        this.clock = clock ?? TimeProvider.System;
    }

    internal SidecarJwtSigner(ReadOnlySpan<byte> key, TimeProvider? clock = null)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("A 256-bit key is required.", nameof(key));
        }

        // ToArray copies the span, so later changes to the caller's buffer do not alter the key.
        this.key = key.ToArray();
        this.clock = clock ?? TimeProvider.System;
    }

    internal (string Value, SidecarToken Claims) Sign(SidecarIdentity identity)
    {
        // iat and nbf are both the current second, and jti is a new GUID written as 32 hex digits;
        // checked makes an overflowing expiry throw OverflowException instead of wrapping.
        var now = clock.GetUtcNow().ToUnixTimeSeconds();
        var claims = new SidecarToken(
            identity,
            now,
            now,
            checked(now + LifetimeSeconds),
            Guid.NewGuid().ToString("N"));
        // The header bytes are fixed, and Verify compares the decoded header with exactly these
        // bytes, so any other spelling or key order is rejected.
        var header = Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        var payload = Encode(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = Issuer,
            aud = Audience,
            iat = claims.IssuedAt,
            nbf = claims.NotBefore,
            exp = claims.Expires,
            jti = claims.TokenId,
            sub = identity.Subject,
            origin = identity.Origin,
            display = identity.Display,
            role = identity.Role,
            roleExp = identity.RoleExpires,
            roleEpoch = identity.RoleEpoch,
            sid = identity.SessionId,
            gen = identity.LeaseGeneration,
            trainId = identity.TrainId
        }));
        var message = $"{header}.{payload}";
        // Only the hash runs under the lock; the claims and payload are built outside it.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The HMAC covers the ASCII text header.payload, the same string Verify rebuilds from
            // the first two segments.
            return ($"{message}.{Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(message)))}", claims);
        }
    }

    internal bool Verify(string value, out SidecarToken claims)
    {
        // Expired tokens are rejected here, and the expiry flag is discarded.
        return Verify(value, false, out claims, out _);
    }

    internal bool VerifyForStop(string value, out SidecarToken claims, out bool wasExpired)
    {
        // Accepts a token past its expiry if every other check passes and reports that through
        // wasExpired; whenever this returns false, wasExpired is false.
        return Verify(value, true, out claims, out wasExpired);
    }

    // Checks a token that Sign made: the exact header, the HMAC under this key, issuer, audience,
    // not-before and (unless allowExpired, for a stop request) expiry. Any malformed part is false.
    private bool Verify(string value, bool allowExpired, out SidecarToken claims, out bool wasExpired)
    {
        claims = null!;
        wasExpired = false;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // The token needs exactly three dot-separated segments; an empty segment later fails
        // Decode.
        var parts = value.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            if (!Decode(parts[0]).AsSpan().SequenceEqual("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8))
            {
                return false;
            }

            // FixedTimeEquals returns false for a signature of the wrong length as well as for
            // wrong bytes, and the claims are parsed only after the signature matches.
            var signature = Decode(parts[2]);
            byte[] expected;
            // Once the signer is disposed, verification reports false rather than throwing.
            lock (gate)
            {
                if (disposed)
                {
                    return false;
                }

                expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"));
            }

            if (!CryptographicOperations.FixedTimeEquals(expected, signature))
            {
                return false;
            }

            using var document = JsonDocument.Parse(Decode(parts[1]));
            var root = document.RootElement;
            // Duplicate property names are refused, so a payload cannot carry two values for one
            // claim.
            if (!IsUniqueObject(root) || Text(root, "iss") != Issuer || Text(root, "aud") != Audience)
            {
                return false;
            }

            // Any of these makes the token fail through the catch below: a missing required claim,
            // a claim of the wrong JSON type, a null text claim, or a roleEpoch outside int range.
            var identity = new SidecarIdentity(
                Text(root, "sub"),
                Text(root, "origin"),
                Text(root, "display"),
                Text(root, "role", optional: true),
                Number(root, "roleExp", optional: true),
                checked((int)Number(root, "roleEpoch", optional: true)),
                Text(root, "sid", optional: true),
                Number(root, "gen", optional: true),
                Text(root, "trainId", optional: true));
            var token = new SidecarToken(
                identity,
                Number(root, "iat"),
                Number(root, "nbf"),
                Number(root, "exp"),
                Text(root, "jti"));
            var now = clock.GetUtcNow().ToUnixTimeSeconds();
            // Rejects an empty jti, an expiry that is not after issue, and use before nbf.
            if (token.TokenId.Length == 0 || token.Expires <= token.IssuedAt || now < token.NotBefore)
            {
                return false;
            }

            // Expiry includes its own second: with exp 1300, now 1299 is still valid and now 1300
            // is expired.
            wasExpired = now >= token.Expires;
            if (wasExpired && !allowExpired)
            {
                return false;
            }

            claims = token;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException or OverflowException or KeyNotFoundException)
        {
            wasExpired = false;
            return false;
        }
    }

    /// <summary>
    /// True only for a JSON object whose property names are all distinct under ordinal comparison;
    /// an object that repeats sub fails.
    /// </summary>
    internal static bool IsUniqueObject(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Object &&
            value.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() ==
            value.EnumerateObject().Count();
    }

    private static string Text(JsonElement value, string name, bool optional = false)
    {
        // A required claim is read whether or not it was found, so a missing one throws from the
        // empty element. A missing optional claim becomes empty text. An optional claim that is
        // present as JSON null still throws FormatException.
        return value.TryGetProperty(name, out var item) || !optional ? item.GetString() ?? throw new FormatException("Null token text.") : "";
    }

    private static long Number(JsonElement value, string name, bool optional = false)
    {
        // A missing optional number reads as 0; any value that is present must be a JSON integer
        // that fits in a long.
        return value.TryGetProperty(name, out var item) || !optional ? item.GetInt64() : 0;
    }

    private static string Encode(ReadOnlySpan<byte> bytes)
    {
        // Base64url without padding: + becomes -, / becomes _ and trailing = is removed, so one
        // byte encodes to two characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Decode(string text)
    {
        if (text.Length == 0 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
        {
            throw new FormatException("Invalid base64url.");
        }

        // Pads back to a multiple of four, so length 6 becomes 8; a length of 1 modulo 4 is not
        // valid base64, and FromBase64String throws FormatException.
        var decoded = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
        // Re-encoding must reproduce the input exactly, which rejects text with nonzero unused
        // trailing bits and gives each byte sequence exactly one accepted spelling.
        if (Encode(decoded) != text)
        {
            throw new FormatException("Noncanonical base64url.");
        }

        return decoded;
    }

    public void Dispose()
    {
        lock (gate)
        {
            // After this, Sign throws ObjectDisposedException and Verify returns false; repeated
            // calls only zero the key again.
            CryptographicOperations.ZeroMemory(key);
            disposed = true;
        }
    }
}

// Private HMAC-verified authenticated caller evidence; not interface access by itself.
internal sealed record SidecarToken(
    SidecarIdentity Identity,
    long IssuedAt,
    long NotBefore,
    long Expires,
    string TokenId)
{
    // Do not expose public caller evidence through value-record formatting.
    public override string ToString() => "SidecarToken(authenticated caller evidence)";
}

/*
 * Computes SHA-256 digests for crew authority records: a base digest over an exact snapshot JSON,
 * and a mutation digest over a newline-separated key=value preimage binding one mutation to its
 * nonce, identities, lease generation, revision, previous chain digest, base digest, authorizer
 * and payload hash. ComputeMutationDigest hashes the bytes from BuildMutationCanonicalBytes, which
 * validates all inputs first using IsValidPackageNonce and IsLowerHexDigest. Each preimage begins
 * with its own domain string, so base and mutation preimages cannot coincide. The two snapshot
 * records are plain data holders with no logic here.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// Parsed persisted crew session snapshot.
/// </summary>
public sealed record OfflineCrewSessionSnapshot(
    Guid GameplaySessionId,
    Guid PlantSessionId,
    Guid OpsSessionId,
    Guid OrganizationId,
    Guid LayoutId,
    string Name,
    string Era,
    string HostRole,
    string Richness,
    Guid HostUserId,
    DateTime CreatedAtUtc,
    DateTime CompletedAtUtc);

/// <summary>
/// Parsed persisted base-crew persona snapshot.
/// </summary>
public sealed record OfflineNpcPersonaSnapshot(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string Role,
    string SkillLevel,
    string State,
    string Era,
    bool IsAvailable,
    TimeSpan ShiftStart,
    TimeSpan ShiftEnd,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc);

/// <summary>
/// Digest and canonical byte construction for crew authority records.
/// </summary>
public static class RspkgCrewAuthorityIntegrity
{
    public const string BaseDomain = "renvator-offline-crew-base-v2";
    public const string MutationDomain = "renvator-offline-crew-mutation-v2";
    public const int DigestBytes = 32;
    /// <summary>
    /// Two hex characters per byte, so a 32-byte SHA-256 digest is 64 characters.
    /// </summary>
    public const int DigestHexCharacters = 64;
    public const int Ed25519PublicKeyBytes = 32;
    public const int Ed25519SignatureBytes = 64;

    public static string ComputeBaseDigest(string exactSnapshotJson)
    {
        // Null, empty or whitespace-only JSON throws rather than yielding a digest of the domain
        // prefix alone.
        ArgumentException.ThrowIfNullOrWhiteSpace(exactSnapshotJson);
        // The JSON is hashed exactly as given, so any change in whitespace or key order produces a
        // different digest.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(BaseDomain + "\n" + exactSnapshotJson));
        return Convert.ToHexStringLower(digest);
    }

    public static string ComputeMutationDigest(
        string packageNonce,
        Guid organizationId,
        Guid layoutId,
        Guid opsSessionId,
        long leaseGeneration,
        Guid mutationId,
        string operation,
        long authorityRevision,
        string chainPreviousDigest,
        string crewAuthorityBaseDigest,
        string authorizerKind,
        Guid authorizerUserId,
        string exactPayloadJson)
    {
        byte[] canonicalBytes = BuildMutationCanonicalBytes(
            packageNonce,
            organizationId,
            layoutId,
            opsSessionId,
            leaseGeneration,
            mutationId,
            operation,
            authorityRevision,
            chainPreviousDigest,
            crewAuthorityBaseDigest,
            authorizerKind,
            authorizerUserId,
            exactPayloadJson);
        // The mutation digest hashes the full preimage, which already embeds a separate hash of
        // the payload.
        byte[] digest = SHA256.HashData(canonicalBytes);
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// Builds the exact v2 mutation preimage, including its terminal newline.
    /// Callers must pass the exact canonical payload JSON.
    /// </summary>
    public static byte[] BuildMutationCanonicalBytes(
        string packageNonce,
        Guid organizationId,
        Guid layoutId,
        Guid opsSessionId,
        long leaseGeneration,
        Guid mutationId,
        string operation,
        long authorityRevision,
        string chainPreviousDigest,
        string crewAuthorityBaseDigest,
        string authorizerKind,
        Guid authorizerUserId,
        string exactPayloadJson)
    {
        // Every field is checked before any text is built; operation must be one of six literal
        // values and authorizerKind one of two, compared case-sensitively, so "Assign" fails.
        bool invalidTransitionContext =
            !IsValidPackageNonce(packageNonce)
            || organizationId == Guid.Empty
            || layoutId == Guid.Empty
            || opsSessionId == Guid.Empty
            || leaseGeneration <= 0
            || mutationId == Guid.Empty
            || operation
                is not "assign"
                    and not "link_throttle"
                    and not "bind_throttle"
                    and not "release"
                    and not "reassign"
                    and not "complete_session"
            || authorityRevision <= 0
            || !IsLowerHexDigest(chainPreviousDigest)
            || !IsLowerHexDigest(crewAuthorityBaseDigest)
            || authorizerKind is not "LayoutHost" and not "CrewAssignment"
            || authorizerUserId == Guid.Empty
            || string.IsNullOrWhiteSpace(exactPayloadJson);

        if (invalidTransitionContext)
        {
            // A single generic message is thrown for every invalid field, so the message does not
            // identify which check failed.
            throw new ArgumentException(
                "Crew authority mutation identity or cryptographic context is invalid.");
        }

        // The payload enters the preimage only as its lowercase hex SHA-256, keeping each preimage
        // line short and fixed in form.
        string operationPayloadDigest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(exactPayloadJson)));

        string canonical =
            MutationDomain + "\n"
            + $"package_nonce={packageNonce}\n"
            + $"organization_id={organizationId.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant()}\n"
            + $"layout_id={layoutId.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant()}\n"
            + $"ops_session_id={opsSessionId.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant()}\n"
            + $"lease_generation={leaseGeneration.ToString(CultureInfo.InvariantCulture)}\n"
            + $"mutation_id={mutationId.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant()}\n"
            + $"operation={operation}\n"
            + $"authority_revision={authorityRevision.ToString(CultureInfo.InvariantCulture)}\n"
            + $"chain_previous_digest={chainPreviousDigest}\n"
            + $"crew_authority_base_digest={crewAuthorityBaseDigest}\n"
            + $"authorizer_kind={authorizerKind}\n"
            + $"authorizer_user_id={authorizerUserId.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant()}\n"
            + $"payload_sha256={operationPayloadDigest}\n";

        return Encoding.UTF8.GetBytes(canonical);
    }

    public static bool IsLowerHexDigest(string? value)
    {
        if (value is null || value.Length != DigestHexCharacters)
        {
            return false;
        }

        foreach (char character in value)
        {
            // Only lowercase hex is accepted: a digest containing 'A' through 'F' returns false
            // even though it is valid hex.
            if (!((character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValidPackageNonce(string? value)
    {
        // The nonce must be exactly 26 characters; any other length fails before the characters
        // are inspected.
        if (value is null || value.Length != 26)
        {
            return false;
        }

        foreach (char character in value)
        {
            // Characters are upper-cased before checking, so lowercase letters pass; 'a' is
            // accepted while 'i' becomes 'I' and is rejected.
            char normalized = char.ToUpperInvariant(character);
            bool isDigit = normalized is >= '0' and <= '9';
            // Letters I, L, O and U are excluded; every other ASCII letter and digit is allowed.
            bool isCrockfordLetter = normalized is >= 'A' and <= 'Z'
                && normalized is not 'I' and not 'L' and not 'O' and not 'U';
            if (!isDigit && !isCrockfordLetter)
            {
                return false;
            }
        }

        return true;
    }
}

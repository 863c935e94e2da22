/*
 * Identifies one node in the mesh by id, incarnation, start time and name, and adds a check that
 * rejects empty, malformed or padded values.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshNodeIdentity(
    Guid NodeId,
    Guid Incarnation,
    DateTimeOffset StartedAtUtc,
    string NodeName,
    string? CertificateFingerprint = null)
{
    /// <summary>
    /// A null name fails the length test. A fingerprint, if present, must be exactly 64 lowercase
    /// hex characters, so uppercase fails.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => NodeId != Guid.Empty && Incarnation != Guid.Empty && StartedAtUtc != default
        && NodeName?.Length is >= 1 and <= 128 && !NodeName.Any(char.IsControl)
        && NodeName.Trim().Length == NodeName.Length
        && (CertificateFingerprint is null || CertificateFingerprint.Length == 64
            && CertificateFingerprint.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f'));
}

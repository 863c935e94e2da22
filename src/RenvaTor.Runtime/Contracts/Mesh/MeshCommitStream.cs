/*
 * Defines signed payload records for finalizing and deactivating an operate certificate, each
 * pairing a static ClaimKind string with an IsWellFormed check that is left out of JSON and
 * requires nonempty leader ids, term and generation of at least 1, and token reasons.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshOperateFinalize(MeshSignedClaim Certificate) : IMeshSignedPayload
{
    public static string ClaimKind => "operate_finalize";

    /// <summary>
    /// The wrapped claim must itself be well formed and of the operate certificate kind, so a
    /// finalize cannot carry any other claim type.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        Certificate is not null &&
        Certificate.IsWellFormed &&
        Certificate.Kind == MeshOperateCertificate.ClaimKind;
}

public sealed record MeshOperateFinalizeAck(
    Guid LeaderNodeId,
    long Term,
    long Generation,
    DateTimeOffset ExpiresAtUtc,
    bool Accepted,
    string? Reason) : IMeshSignedPayload
{
    public static string ClaimKind => "operate_finalize_ack";

    [JsonIgnore]
    public bool IsWellFormed =>
        LeaderNodeId != Guid.Empty &&
        Term >= 1 &&
        Generation >= 1 &&
        ExpiresAtUtc != default &&
        (Accepted
            ? Reason is null
            : MeshProtocol.IsToken(Reason));
}

public sealed record MeshOperateDeactivate(
    Guid LeaderNodeId,
    long Term,
    long Generation,
    string Reason) : IMeshSignedPayload
{
    public static string ClaimKind => "operate_deactivate";

    [JsonIgnore]
    public bool IsWellFormed =>
        LeaderNodeId != Guid.Empty &&
        Term >= 1 &&
        Generation >= 1 &&
        MeshProtocol.IsToken(Reason);
}

public sealed record MeshOperateDeactivateAck(
    Guid LeaderNodeId,
    long Term,
    long Generation) : IMeshSignedPayload
{
    public static string ClaimKind => "operate_deactivate_ack";

    /// <summary>
    /// Carries no expiry or reason, so only leader identity, term and generation are checked.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        LeaderNodeId != Guid.Empty &&
        Term >= 1 &&
        Generation >= 1;
}

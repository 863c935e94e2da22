using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The committed log record of one takeover the mesh performed: who took over from whom, on whose
/// statement, how far the replica lagged behind the primary, and how the takeover ended.
/// </summary>
public sealed record MeshTakeoverRecord(Guid TakeoverId, DateTimeOffset AtUtc, Guid SuccessorNodeId,
    string SuccessorNodeName, Guid? DisplacedNodeId, string? DisplacedNodeName,
    string OperatorName, string Statement, long? PrimaryStoreGeneration,
    DateTimeOffset? PrimaryCommittedAtUtc, long? ReplicaStoreGeneration, string Outcome,
    string? Reason, string? Attestation) : IMeshSignedPayload
{
    /// <summary>Upper bound on every free-text field.</summary>
    public const int MaximumTextLength = 500;

    /// <summary>
    /// The claim kind under which an accepted loss is also carried in the ordinary claim ledger.
    /// </summary>
    public static string ClaimKind => "takeover_notice";

    /// <summary>The store generations the displaced owner was ahead of the successor, or null
    /// when either generation is unknown.</summary>
    [JsonIgnore]
    public long? Gap => PrimaryStoreGeneration is { } primary && ReplicaStoreGeneration is { } replica
        ? primary - replica
        : null;

    /// <summary>True when every field the outcome implies is present in well-formed form.</summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        TakeoverId != Guid.Empty &&
        AtUtc != default &&
        SuccessorNodeId != Guid.Empty &&
        Text(SuccessorNodeName, 128) &&
        (DisplacedNodeId is not { } displaced || displaced != Guid.Empty) &&
        (DisplacedNodeName is null || Text(DisplacedNodeName, 128)) &&
        Text(OperatorName, MaximumTextLength) &&
        Text(Statement, MaximumTextLength) &&
        (PrimaryStoreGeneration is not { } primary || primary >= 0) &&
        (ReplicaStoreGeneration is not { } replica || replica >= 0) &&
        MeshTakeoverOutcomes.IsKnown(Outcome) &&
        (Outcome == MeshTakeoverOutcomes.Refused ? MeshProtocol.IsToken(Reason) : Reason is null) &&
        (Attestation is null || Text(Attestation, MaximumTextLength)) &&
        (Outcome != MeshTakeoverOutcomes.AcceptedWithAttestedLoss || Attestation is not null);

    /// <summary>
    /// Non-empty, at most the given length, with no control characters and no leading or trailing
    /// whitespace. A null or all-space value always fails, so "" and " x" are rejected while "x"
    /// passes.
    /// </summary>
    private static bool Text(string? value, int maximum) =>
        value is { Length: >= 1 } && value.Length <= maximum &&
        !value.Any(char.IsControl) && value.Trim().Length == value.Length;
}

/// <summary>
/// How a takeover ended, exhaustively: <see cref="Accepted"/>, <see cref="AcceptedWithAttestedLoss"/>
/// when a gap was accepted with an attestation, or <see cref="Refused"/> when the successor
/// stepped back, with a reason.
/// </summary>
public static class MeshTakeoverOutcomes
{
    /// <summary>
    /// These strings are the wire values of Outcome; renaming one makes every stored record
    /// carrying the old value fail IsKnown and so IsWellFormed.
    /// </summary>
    public const string Accepted = "accepted";
    /// <summary>
    /// A record with this outcome is well-formed only with a non-null Attestation, while the other
    /// outcomes may carry one or omit it.
    /// </summary>
    public const string AcceptedWithAttestedLoss = "accepted_with_attested_loss";
    /// <summary>
    /// Only this outcome may carry a Reason, and it must then be a token; the two accepted outcomes
    /// must leave Reason null.
    /// </summary>
    public const string Refused = "refused";

    /// <summary>
    /// Matching is exact and ordinal: null, different casing or surrounding whitespace are all
    /// unknown.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value is Accepted or AcceptedWithAttestedLoss or Refused;
}

/// <summary>
/// The command: take over this shared path, explicitly, on record.
/// <paramref name="AcceptLoss"/> is a separate declaration from the takeover itself.
/// </summary>
public sealed record MeshTakeoverCommand(string OperatorName, string Statement,
    bool AcceptLoss, string? Attestation);

/// <summary>The daemon's answer to <see cref="MeshTakeoverCommand"/>.</summary>
public sealed record MeshTakeoverAnswer(bool Accepted, string Reason,
    MeshTakeoverRecord Record, string? Witness = null);

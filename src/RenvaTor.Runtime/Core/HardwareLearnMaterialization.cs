/*
 * Immutable record tying a learned hardware address on one connection to a target entity, with the
 * learn session and candidate it came from.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record HardwareLearnMaterialization(
    Guid MaterializationId,
    Guid OrganizationId,
    Guid LayoutId,
    Guid ConnectionId,
    HardwareLearnCandidateKind Kind,
    string? ProtocolId,
    string ProtocolAddress,
    string CanonicalAddress,
    Guid TargetEntityId,
    string? DisplayLabel,
    int? DccAddress,
    int? TransponderAddress,
    string? DetectionSystem,
    Guid LearnedFromSessionId,
    Guid LearnedFromCandidateId,
    DateTimeOffset UpdatedAtUtc);

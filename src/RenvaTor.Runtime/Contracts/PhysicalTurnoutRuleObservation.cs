/*
 * Immutable record of one turnout rule outcome: rejection and reason, catalog revision and digest,
 * point, requested position, lock state, evidence and actions.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalTurnoutRuleObservation(
    bool? Rejected,
    string? Reason,
    string? ProvenanceKind,
    long CatalogRevision,
    string? CatalogDigest,
    string? Point,
    string? RequestedPosition,
    bool? Locked,
    bool LockOwnerKnown,
    Guid? LockedByRoute,
    ImmutableArray<PhysicalTurnoutRuleEvidence> Evidence,
    ImmutableArray<PhysicalTurnoutRuleAction> Actions);

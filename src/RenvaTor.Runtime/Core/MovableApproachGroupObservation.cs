using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One approach group as published: its owner, blocks and reason, its phase, the revision that
/// released or transferred it, and the group that replaced it.
/// </summary>
internal sealed record MovableApproachGroupObservation(
    Guid GroupId,
    Guid OwnerId,
    long AcquiredRevision,
    ImmutableArray<Guid> BlockIds,
    string Reason,
    MovableApproachGroupPhase Phase,
    long? EndedRevision,
    Guid? SuccessorGroupId);

using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Whom an approach owner acts for: the attempt (id and generation), the movable device it
/// protects and the blocks it may reserve.
/// </summary>
internal sealed record MovableApproachOwnerBinding(
    Guid AttemptId,
    long AttemptGeneration,
    Guid DeviceNodeId,
    ImmutableArray<Guid> PermittedBlockIds);

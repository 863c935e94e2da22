namespace RenvaTor.Runtime.Core;

/// <summary>
/// Identity of a staged write target, observed before the edit.
/// </summary>
internal sealed record StageTargetDescriptor(
    int Version = 1,
    string PhysicalPath = "",
    string ParentIdentity = "",
    bool LeafExisted = false);

/// <summary>
/// One queued row per switch cell; Throws accumulates and LastThrownAtUtc keeps the latest.
/// </summary>
internal sealed record SwitchThrowDelta(
    Guid SwitchCellId,
    Guid? GraphNodeId,
    long Throws,
    DateTimeOffset LastThrownAtUtc);

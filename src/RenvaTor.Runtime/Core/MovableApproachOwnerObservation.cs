namespace RenvaTor.Runtime.Core;

/// <summary>One approach owner as published: its binding and, once withdrawn, the revision of the withdrawal.</summary>
internal sealed record MovableApproachOwnerObservation(
    Guid OwnerId,
    MovableApproachOwnerBinding Binding,
    long? WithdrawnRevision);

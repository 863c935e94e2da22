namespace RenvaTor.Runtime.Core;

/// <summary>When an owner was opened and, once withdrawn, at which revision.</summary>
internal sealed record SignalHoldOwnerLifecycle(Guid OwnerId, long OpenedRevision)
{
    internal long? WithdrawnRevision { get; init; }
}

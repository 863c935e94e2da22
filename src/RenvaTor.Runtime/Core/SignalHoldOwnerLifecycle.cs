namespace RenvaTor.Runtime.Core;

/// <summary>When an owner was enrolled and, once withdrawn, at which revision.</summary>
internal sealed record SignalHoldOwnerLifecycle(Guid OwnerId, long EnrolledRevision)
{
    internal long? WithdrawnRevision { get; init; }
}

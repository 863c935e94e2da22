using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Who a signal hold owner acts for: the principal, its assignment (id and generation), the
/// territory and delegation generation it holds, and the signals it may hold.
/// </summary>
internal sealed record SignalHoldOwnerBinding
{
    internal SignalHoldOwnerBinding(
        Guid principalId,
        Guid assignmentId,
        long assignmentGeneration,
        Guid territoryId,
        long delegationGeneration,
        IEnumerable<Guid> signalNodeIds)
    {
        ArgumentNullException.ThrowIfNull(signalNodeIds);
        PrincipalId = principalId;
        AssignmentId = assignmentId;
        AssignmentGeneration = assignmentGeneration;
        TerritoryId = territoryId;
        DelegationGeneration = delegationGeneration;
        SignalNodeIds = signalNodeIds.ToImmutableHashSet();
    }

    internal Guid PrincipalId { get; }
    internal Guid AssignmentId { get; }
    internal long AssignmentGeneration { get; }
    internal Guid TerritoryId { get; }
    internal long DelegationGeneration { get; }
    internal ImmutableHashSet<Guid> SignalNodeIds { get; }
}

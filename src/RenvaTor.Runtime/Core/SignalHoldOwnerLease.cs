namespace RenvaTor.Runtime.Core;

/// <summary>
/// One owner opened on a signal hold runtime. Tokens are issued to this exact instance; its binding
/// says whom it acts for and which signals it may hold.
/// </summary>
internal sealed class SignalHoldOwnerLease(SignalHoldRuntime source, Guid ownerId, SignalHoldOwnerBinding binding)
{
    internal SignalHoldRuntime Source { get; } = source;
    internal Guid OwnerId { get; } = ownerId;
    internal SignalHoldOwnerBinding Binding { get; } = binding;
    internal Guid PrincipalId => Binding.PrincipalId;
    internal Guid AssignmentId => Binding.AssignmentId;
    internal long AssignmentGeneration => Binding.AssignmentGeneration;
    internal Guid TerritoryId => Binding.TerritoryId;
    internal long DelegationGeneration => Binding.DelegationGeneration;

    public override string ToString() => $"SignalHoldOwnerLease {{ OwnerId = {OwnerId:D} }}";
}

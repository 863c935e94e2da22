namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>
/// One block's two-exit facts: the two exit verdicts and their boundary reasons. Immutable.
/// </summary>
public sealed record BlockExitObservation(
    Guid BlockId,
    string End1,
    string End2,
    string End1Reason,
    string End2Reason)
{
    /// <summary>The logic-state cells this fact set names; empty by default.</summary>
    public ImmutableArray<Guid> MirroredCellIds { get; init; } = ImmutableArray<Guid>.Empty;
}

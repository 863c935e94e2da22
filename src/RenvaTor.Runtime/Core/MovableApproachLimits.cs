namespace RenvaTor.Runtime.Core;

/// <summary>
/// Capacity of the movable-approach bookkeeping: owners, reserved blocks, retained receipt units,
/// the work one preparation may spend and the highest revision.
/// </summary>
internal sealed record MovableApproachLimits(
    int MaximumOwners,
    int MaximumActiveBlocks,
    int MaximumRetainedUnits,
    long MaximumPreparationWork,
    long MaximumRevision)
{
    /// <summary>
    /// The budget of a release or withdrawal. It covers the largest state these limits allow (every
    /// retained unit, reserved block and owner projected once, plus a group's blocks checked and
    /// removed), so a terminal change never fails for want of work.
    /// </summary>
    internal long TerminalWork =>
        MaximumRetainedUnits + 3L * MaximumActiveBlocks + MaximumOwners + 4L;
}

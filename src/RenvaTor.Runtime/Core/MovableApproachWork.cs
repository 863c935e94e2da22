namespace RenvaTor.Runtime.Core;

/// <summary>
/// The work budget of one approach operation. Each step charges its units before it runs; a step
/// that would run past the budget throws, so an oversized request fails before it is done.
/// </summary>
internal sealed class MovableApproachWork
{
    internal MovableApproachWork(long budget)
    {
        if (budget < 0)
            throw new InvalidOperationException("movable_approach_work_exhausted");
        Remaining = budget;
    }

    /// <summary>What is left of the budget.</summary>
    internal long Remaining { get; private set; }

    internal void Scan(long units)
    {
        if (units < 0 || units > Remaining)
            throw new InvalidOperationException("movable_approach_work_exhausted");
        Remaining -= units;
    }
}

/*
 * Records a train's hold on a block, with entered and committed flags.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record InterlockingDarkHold(
    Guid BlockId, string TrainId, bool Entered)
{
    internal bool Committed { get; init; }
}

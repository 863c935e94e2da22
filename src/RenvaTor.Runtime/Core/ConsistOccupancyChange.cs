/*
 * Records a block's occupying consist changing between two identifiers, either of which may be
 * null.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record ConsistOccupancyChange(
    Guid BlockId,
    string? PreviousConsistId,
    string? ConsistId);

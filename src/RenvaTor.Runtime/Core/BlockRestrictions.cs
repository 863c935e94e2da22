/*
 * Immutable records pairing a block's class, speed or grade with the source of that designation.
 */
namespace RenvaTor.Runtime.Core;

internal readonly record struct BlockClassValue(string Value, BlockDesignationSource Source)
    { internal bool Answered => Source != BlockDesignationSource.Unanswered; }
internal readonly record struct BlockSpeedValue(decimal? Mph, BlockDesignationSource Source);
/// <summary>
/// Known needs both Present and a non-null percentage.
/// </summary>
internal readonly record struct BlockGradeValue(bool Present, decimal? SignedPctEnd1ToEnd2, BlockDesignationSource Source)
    { internal bool Known => Present && SignedPctEnd1ToEnd2 is not null; }

using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One measured point of a speed-level curve: a level from 1 to 1000 and the speed it runs at.
/// </summary>
public sealed record NativeSpeedLevelPoint(int Level, double MillimetresPerSecond);

/// <summary>
/// The speed-level points an imported variant was measured with, for each direction.
/// </summary>
internal sealed record NativeSpeedLevels(
    ImmutableArray<NativeSpeedLevelPoint> Forward,
    ImmutableArray<NativeSpeedLevelPoint> Reverse);

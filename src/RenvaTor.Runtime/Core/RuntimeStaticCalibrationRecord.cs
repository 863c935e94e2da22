using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One locomotive's calibrated speed-mapping pair — forward and reverse
/// directions are dynamically different on most physical lashups. The immutable
/// identity the resolver overlays on the authored curve.
/// </summary>
internal sealed record RuntimeStaticCalibrationRecord(
    Guid LocomotiveId,
    ImmutableArray<SpeedCurvePoint> Forward,
    ImmutableArray<SpeedCurvePoint> Reverse);

using System.Collections.Immutable;

using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A physical pickup (coupling): the carriages <see cref="PickedCarIds"/> attach to
/// the train, forming <see cref="CombinedBody"/>. <see cref="GapMm"/> is the rail
/// distance to the attachment point and <see cref="OppositeEnd"/> reports an
/// attachment that had to take the far end; <see cref="Residual"/> is what remains
/// unpicked.
/// </summary>
/// <param name="CombinedBody">The combined body's spans.</param>
/// <param name="PickedCarIds">The carriages actually picked, in caller order.</param>
/// <param name="TrainLengthMm">The combined body's extent in millimetres.</param>
/// <param name="PickedLengthMm">The picked carriages' combined extent in millimetres.</param>
/// <param name="GapMm">The rail gap to the attachment point.</param>
/// <param name="OppositeEnd">Whether the attachment had to take the far end.</param>
/// <param name="ContactFace">The span at the attachment point.</param>
/// <param name="Residual">The carriages left behind without an engine.</param>
internal sealed record NativePhysicalFreightPickup(
    ImmutableArray<NativeSimulationTrackSpan> CombinedBody,
    ImmutableArray<Guid> PickedCarIds,
    double TrainLengthMm,
    double PickedLengthMm,
    double GapMm,
    bool OppositeEnd,
    NativeSimulationTrackSpan ContactFace,
    NativeEnginelessTrain Residual);

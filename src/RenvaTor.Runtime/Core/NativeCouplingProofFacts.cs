namespace RenvaTor.Runtime.Core;

/// <summary>
/// What a coupling-proof rule reads about one shunting step: whether it couples or uncouples, the
/// train, its unit and locomotive counts when the makeup could be read, and its measured length.
/// </summary>
internal sealed record NativeCouplingProofFacts(
    string Direction,
    Guid TrainId,
    int? UnitCount,
    int LocomotiveCount,
    double? MeasuredLengthMm);

namespace RenvaTor.Runtime.Contracts;

/// <summary>Asks the owner to turn a completed live-studio detector calibration run into a memory proposal.</summary>
public sealed record FinishSensorCalibrationRequest(Guid MountId, Guid RunId, long ExpectedRevision);

namespace RenvaTor.Runtime.Contracts;

/// <summary>One sensor's live-studio calibration reading.</summary>
public sealed record FeedbackSensorObservation(Guid ElementId, bool Known, bool Active);

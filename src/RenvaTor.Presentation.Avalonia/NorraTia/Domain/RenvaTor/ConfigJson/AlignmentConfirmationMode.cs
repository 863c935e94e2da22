namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>How a movable device's alignment is confirmed.</summary>
public enum AlignmentConfirmationMode
{
    Feedback,
    Attestation,
    CalibratedTiming,
}

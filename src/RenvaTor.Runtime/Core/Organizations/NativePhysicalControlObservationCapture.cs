namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// What one control observation pass had done when it reached the probe seam: its tick, whether
/// it probed the hardware, and whether an authorization hold stood.
/// </summary>
internal sealed record NativePhysicalControlObservationCapture(
    long TickSequence, bool ProbedHardware, bool AuthorizationHeld);

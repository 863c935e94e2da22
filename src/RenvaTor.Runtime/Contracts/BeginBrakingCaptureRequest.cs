/*
 * Holds the startup request, run, train, label and load evidence that a braking capture begins
 * with.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record BeginBrakingCaptureRequest(
    PhysicalStartupRequest Startup,
    Guid RunId,
    Guid TrainId,
    string ReferenceLabel,
    BrakingLoadEvidence Load);

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The phone's copy of a safety stop notice meant for the throttle: which train, what happened
/// and why, and when.
/// </summary>
internal sealed record NativePhoneSafetyNotice(
    Guid TrainId,
    string TrainName,
    string Text,
    string Cause,
    string Severity,
    bool LostPosition,
    string StopKind,
    DateTimeOffset AtUtc,
    long Sequence);

using System;

namespace NorraTia.App.Services;

/// <summary>The safety notice for the throttle screen: stop identity, tier and text,
/// optionally tied to a train.</summary>
public sealed record ThrottleSafetyNoticeView(
    string Text, string Cause, string Severity, bool LostPosition,
    string StopKind, DateTimeOffset AtUtc, long Sequence,
    Guid? TrainId = null, string? TrainName = null)
{
    /// <summary>
    /// Tier values for Severity; the record does not check it, so callers pass one of these.
    /// </summary>
    public const string Alert = "alert";
    public const string Notice = "notice";
    /// <summary>
    /// Values for StopKind.
    /// </summary>
    public const string ServiceStop = "service";
    public const string EmergencyStop = "emergency";
}

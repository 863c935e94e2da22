namespace NorraTia.App.Services;

/// <summary>
/// What a CTC live chip says, with the simulator wording and the not-running wording split out.
///
/// <para>
/// A physical source that is unavailable because the coordinator refused with
/// <c>native_ctc_no_live_runtime</c> counts as not running, and the chip then shows the
/// not-running text the caller chose instead of the unavailable wording.
/// </para>
/// </summary>
public static class LiveSourceChip
{
    public const string PhysicalLive = "Physical · Live";
    public const string FeedUnavailable = "Physical · UNAVAILABLE";
    public const string Simulated = "Simulated";

    public const string NotRunning = "Not running.";
    public const string NotRunningStartDriving = "Not running. Choose Start driving.";
    public const string NotRunningStartDrivingOnCtc = "Not running. Choose Start driving on the CTC Dispatcher.";

    /// <summary>True when a physical refusal means the coordinator has no runtime context at all.</summary>
    public static bool IsNotRunning(bool unavailable, string? reason) =>
        unavailable && string.Equals(reason, "native_ctc_no_live_runtime", StringComparison.Ordinal);

    /// <param name="notRunning">The record says no session is running.</param>
    /// <param name="notRunningText">Which way of saying so fits the panel showing it.</param>
    public static string Label(CtcLiveStateKind source, bool notRunning, string notRunningText) =>
        source switch
        {
            CtcLiveStateKind.PhysicalLive or CtcLiveStateKind.Physical => PhysicalLive,
            CtcLiveStateKind.PhysicalUnavailable => notRunning ? notRunningText : FeedUnavailable,
            _ => Simulated
        };
}

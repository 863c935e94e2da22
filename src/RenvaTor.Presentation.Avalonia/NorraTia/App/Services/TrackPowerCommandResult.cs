using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>The result of <c>IStationService.TrackPowerOnAsync</c> / <c>TrackPowerOffAsync</c>: what happened, and one
/// operator-safe sentence saying why.</summary>
public sealed record TrackPowerCommandResult(TrackPowerDispatchOutcome Outcome, string Reason)
{
    /// <summary>True only when the command was actually dispatched — never for a mere attempt.</summary>
    public bool WasDispatched => Outcome == TrackPowerDispatchOutcome.Dispatched;

    /// <summary>Power-on stops the JMRI Owner Broker reported for this command, in the order they happened; <see langword="null"/> for
    /// every other outcome and for PowerOff. Only ever populated on the Host bridge's JMRI owner path.</summary>
    public TrackPowerOnStopReport? PowerOnStops { get; init; }

    /// <summary>A dispatched command, with an optional operator-safe note appended to its reason (for example that the
    /// resulting power state is not verified back over the wire).</summary>
    public static TrackPowerCommandResult Dispatched(string reason = "") => new(TrackPowerDispatchOutcome.Dispatched, reason);

    /// <summary>A command the broker could not be reached for; nothing was issued.</summary>
    public static TrackPowerCommandResult Pending(string reason) => new(TrackPowerDispatchOutcome.Pending, reason);

    /// <summary>A command that could not be issued, or one the station refused outright.</summary>
    public static TrackPowerCommandResult Refused(string reason) => new(TrackPowerDispatchOutcome.Refused, reason);
}

using System;

namespace NorraTia.App.Services;

/// <summary>One configured connection's own track-power command result, carried by <c>IStationService.DeviceResetAsync</c> so the
/// Devices panel can show a per-connection summary before it re-fetches its own authoritative view.</summary>
public sealed record DeviceResetTrackPowerDispatch(Guid ConnectionId, string DisplayName, TrackPowerDispatchOutcome Outcome, string Reason)
{
    /// <summary>The row's own "Issue Reset" summary — the operator-chosen connection's display name (or a generic fallback when
    /// no name is available), its exact id, and what happened.</summary>
    public string Summary =>
        $"{(string.IsNullOrWhiteSpace(DisplayName) ? "Track-power connection" : DisplayName)} · {ConnectionId:D} · {Outcome.ToString().ToLowerInvariant()}" +
        (string.IsNullOrWhiteSpace(Reason) ? string.Empty : " · " + Reason);
}

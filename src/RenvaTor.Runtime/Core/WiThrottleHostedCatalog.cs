/*
 * Immutable catalog of roster, consist, turnout and route entries plus power state, with an
 * optional fast clock built from a simulation clock snapshot.
 */
using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record WiThrottleHostedCatalog(
    ImmutableArray<WiThrottleRosterEntry> Roster,
    ImmutableArray<WiThrottleConsistEntry> Consists,
    ImmutableArray<WiThrottleTurnoutEntry> Turnouts,
    ImmutableArray<WiThrottleRouteEntry> Routes,
    WiThrottlePowerWireState Power)
{
    /// <summary>
    /// Shared empty catalog with Unknown power; its FastClock is left unset, so it stays null.
    /// </summary>
    internal static WiThrottleHostedCatalog Unavailable { get; } = new(
        ImmutableArray<WiThrottleRosterEntry>.Empty,
        ImmutableArray<WiThrottleConsistEntry>.Empty,
        ImmutableArray<WiThrottleTurnoutEntry>.Empty,
        ImmutableArray<WiThrottleRouteEntry>.Empty,
        WiThrottlePowerWireState.Unknown);

    internal WiThrottleFastClock FastClock { get; init; }
}

internal sealed record WiThrottleFastClock(
    long Revision,
    long Seconds,
    double Rate)
{
    internal static WiThrottleFastClock From(
        SimulationClockSnapshot clock)
    {
        ArgumentNullException.ThrowIfNull(clock);

        // Time becomes whole Unix seconds, and a paused clock reports rate 0, so a ratio of 60
        // while not advancing yields 0.
        return new WiThrottleFastClock(
            clock.Revision,
            clock.Time.ToUnixTimeSeconds(),
            clock.Advancing ? clock.Ratio : 0f);
    }
}

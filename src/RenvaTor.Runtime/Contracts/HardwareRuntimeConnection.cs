/*
 * An immutable snapshot of one hardware connection's runtime state. It holds identity, lifecycle
 * phase and reason, traffic counters, network binding and discovery details, track power readings,
 * capability flags, and optional per-driver fact blocks. The positional values must be given at
 * construction. Everything else is init-only and keeps its default unless set, typically through a
 * `with` expression.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;

/// <summary>
/// Record equality compares every member. The ImmutableArray members compare by their underlying
/// array, so two snapshots with equal endpoint lists held in separate arrays are unequal.
/// </summary>
public sealed record HardwareRuntimeConnection(Guid ConnectionId, string DisplayName, string DriverType, string Phase, string Reason, bool TransportReleased, bool? TrackPowerOn, long PacketsWritten, long SensorReports, long TurnoutReports)
{
    public string? BindAddress { get; init; }
    public int? BoundPort { get; init; }
    /// <summary>
    /// Initialising to Empty keeps the default ImmutableArray, whose IsDefault is true and which
    /// throws when enumerated, out of snapshots that never set this list.
    /// </summary>
    public ImmutableArray<string> ReachableEndpoints { get; init; } = ImmutableArray<string>.Empty;
    public bool DiscoveryAdvertised { get; init; }
    public int ConnectedClients { get; init; }
    public string? DiscoveryStatus { get; init; }
    public string? DiscoveryReason { get; init; }
    public string? DiscoveryInstance { get; init; }
    public ImmutableArray<string> AdvertisedEndpoints { get; init; } = ImmutableArray<string>.Empty;
    public ImmutableArray<string> SignalsNotAtStop { get; init; } = ImmutableArray<string>.Empty;
    public bool? TrackPowerIdle { get; init; }
    public string? TrackPowerStopByAnotherDevice { get; init; }
    public Guid? TrackPowerStopByAnotherDeviceId { get; init; }
    public long DiscoveryPacketsSent { get; init; }
    public long DiscoveryResponsesSent { get; init; }
    public bool DiscoveryWithdrawn { get; init; }
    public DateTimeOffset? StatusRequestedAtUtc { get; init; }
    public long StatusRequests { get; init; }
    public long StatusReports { get; init; }
    public int SettlingSecondsRemaining { get; init; }
    public double SettledAfterSeconds { get; init; }
    public bool CanRequestStatus { get; init; }
    public bool CanInventoryLocoNet { get; init; }
    public bool CanSwitchTrackPower { get; init; }
    /// <summary>
    /// Defaults to true, unlike the other capability flags, which default to false.
    /// </summary>
    public bool ReportsTrackPower { get; init; } = true;
    public bool? TrackPowerCommandedOn { get; init; }
    /// <summary>
    /// Each driver fact block stays null unless an initializer sets it.
    /// </summary>
    public SimulatedLayoutFacts? Simulated { get; init; }
    public NceStationFacts? Nce { get; init; }
    public DccExStationFacts? DccEx { get; init; }
    public bool CanReadCabInput { get; init; }
    public Z21StationFacts? Z21 { get; init; }
    public XpressNetStationFacts? XpressNet { get; init; }
    public EcosStationFacts? Ecos { get; init; }
    public JmriBridgeFacts? Jmri { get; init; }
    public MarklinStationFacts? Marklin { get; init; }
    public Hsi88FeedbackFacts? Hsi88 { get; init; }
    public string? OperatorState { get; init; }
    public string? OperatorDetail { get; init; }
}

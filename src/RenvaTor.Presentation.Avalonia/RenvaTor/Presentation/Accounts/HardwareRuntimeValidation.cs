/*
 * Validates hardware-runtime requests, snapshots and results before the presentation layer uses
 * them. Matches checks one response: first the request against its route with ValidRequest, then
 * the pairing of success and error, the optional track-power-on stop report, and the runtime
 * snapshot. The snapshot must match the request's mount, layout and revisions and pass
 * ValidSnapshot, which checks each connection with ValidConnection. Free text is accepted only
 * through Label, which caps its strict UTF-8 size. Reason codes are accepted only through
 * KnownReason or the discovery reason list.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class HardwareRuntimeValidation
{
    /// <summary>
    /// Null is rejected here before the transport's bounded-token check runs.
    /// </summary>
    public static bool KnownReason(string reason) =>
        reason is not null && UserAccountHttpTransport.IsBoundedReasonToken(reason);

    /// <summary>
    /// A request names a mount and layout, revisions that can exist, and no empty ids; on a
    /// connection or inventory action it also names the connection. A path, when given, must be
    /// one of the hardware-runtime routes.
    /// </summary>
    public static bool ValidRequest(HardwareRuntimeRequest? request, string? path = null) =>
        request is not null && request.MountId != Guid.Empty && request.LayoutId != Guid.Empty &&
        request.ExpectedCatalogRevision >= 0 && request.ExpectedDefinitionRevision >= 1 &&
        request.ConnectionId != Guid.Empty && request.ExpectedRuntimeId != Guid.Empty &&
        (path is null ||
         (path is HardwareRuntimeProtocol.ReadPath or HardwareRuntimeProtocol.ConnectPath
              or HardwareRuntimeProtocol.DisconnectPath ||
          HardwareRuntimeProtocol.IsConnectionAction(path) || HardwareRuntimeProtocol.IsInventoryAction(path)) &&
         (!HardwareRuntimeProtocol.IsConnectionAction(path) && !HardwareRuntimeProtocol.IsInventoryAction(path) ||
          request.ConnectionId is not null));

    /// <summary>
    /// Connection ids must be unique. Each row is judged against the snapshot's OwnsConnections
    /// flag, so the same row can pass in an owning snapshot and fail in a non-owning one.
    /// </summary>
    public static bool ValidSnapshot(HardwareRuntimeSnapshot? value)
    {
        if (value is null || value.RuntimeId == Guid.Empty || value.MountId == Guid.Empty ||
            value.OrganizationId == Guid.Empty || value.LayoutId == Guid.Empty || value.CatalogRevision < 1 ||
            value.DefinitionRevision < 1 || value.Connections.IsDefault ||
            value.Connections.Length > 4096 ||
            !value.Connections.All(row => ValidConnection(row, value.OwnsConnections)) ||
            value.Connections.Select(row => row.ConnectionId).Distinct().Count() !=
            value.Connections.Length)
            return false;
        return true;
    }

    public static bool Matches(HardwareRuntimeResult result, HardwareRuntimeRequest request, string path)
    {
        // A successful result must carry no error message, and a failed one must carry a known
        // reason token.
        if (!ValidRequest(request, path) || result is null ||
            (result.Success ? result.ErrorMessage is not null : !KnownReason(result.ErrorMessage)))
            return false;
        // A stop report is allowed only on the track-power-on route. On success every train must
        // have stopped. A trains-not-stopped failure must count at least one such train, and that
        // reason without a report is rejected.
        if (result.PowerOnStops is { } stops)
        {
            if (path != "/api/v1/organization-files/hardware-runtime/track-power-on" || !ValidPowerOnStops(stops) ||
                (result.Success ? stops.TrainsNotStopped != 0 :
                result.ErrorMessage == "hardware_track_power_trains_not_stopped" && stops.TrainsNotStopped == 0))
                return false;
        }
        else if (result.ErrorMessage == "hardware_track_power_trains_not_stopped")
            return false;
        // A missing snapshot is acceptable except on a successful connect.
        if (result.Runtime is not { } snapshot)
            return !result.Success || path != "/api/v1/organization-files/hardware-runtime/connect";
        // The runtime id is compared only when the request names an expected one.
        if (!ValidSnapshot(snapshot) || snapshot.MountId != request.MountId ||
            snapshot.LayoutId != request.LayoutId ||
            snapshot.CatalogRevision != request.ExpectedCatalogRevision ||
            snapshot.DefinitionRevision != request.ExpectedDefinitionRevision ||
            request.ExpectedRuntimeId is { } expectedRuntimeId && snapshot.RuntimeId != expectedRuntimeId)
            return false;
        // Failures and plain reads need nothing beyond the matching checks above.
        if (!result.Success || path == "/api/v1/organization-files/hardware-runtime/read")
            return true;
        // Connection actions, like connect below, need an owning snapshot that lists the requested
        // connection.
        if (HardwareRuntimeProtocol.IsConnectionAction(path))
            return snapshot.OwnsConnections && snapshot.Connections.Any(row =>
                row.ConnectionId == request.ConnectionId);
        if (path == "/api/v1/organization-files/hardware-runtime/connect")
            return snapshot.OwnsConnections && snapshot.Connections.Any(row =>
                row.ConnectionId == request.ConnectionId);
        // Any other successful route, such as disconnect, must show the requested connection
        // released, with no track power state and in phase "Disconnected". A request without a
        // ConnectionId fails here.
        return request.ConnectionId is { } releasedConnection && snapshot.Connections.Any(row =>
            row.ConnectionId == releasedConnection && row.TransportReleased && row.TrackPowerOn is null &&
            row.Phase == "Disconnected");
    }

    /// <summary>
    /// At most min(TrainsNotStopped, 8) names may be listed: 12 unstopped trains allow up to 8
    /// names, and 0 allow none. NotStoppedReason is present exactly when some train was not
    /// stopped.
    /// </summary>
    private static bool ValidPowerOnStops(TrackPowerOnStopReport stops) =>
        stops.TrainsStopped >= 0 && stops.TrainsNotStopped >= 0 && !stops.NotStoppedTrainNames.IsDefault &&
        stops.NotStoppedTrainNames.Length <= Math.Min(stops.TrainsNotStopped, 8) &&
        stops.NotStoppedTrainNames.All(name => !string.IsNullOrWhiteSpace(name)) &&
        (stops.TrainsNotStopped == 0) == (stops.NotStoppedReason is null) &&
        (stops.NotStoppedReason is null || KnownReason(stops.NotStoppedReason));

    private static bool ValidConnection(HardwareRuntimeConnection row, bool ownsConnections)
    {
        // Status counters and the request time stay zero or null unless the connection is owned,
        // not released and "Connected". Settling values may be nonzero only after a status
        // request. In a non-owning snapshot, each connection must be released with no track power.
        // The other-device stop fields are both null, or both set with a non-empty actor id.
        return row is not null && row.ConnectionId != Guid.Empty && Label(row.DisplayName) &&
            Label(row.DriverType) &&
            row.Phase is "Disabled" or "Unavailable" or "Registered" or "Connecting" or "Opening" or "Created" or
                "Faulted" or "Connected" or "Listening" or "Disconnected" or "Closed" &&
            (row.Reason is null || KnownReason(row.Reason)) &&
            row.PacketsWritten >= 0 && row.SensorReports >= 0 && row.TurnoutReports >= 0 &&
            row.StatusRequests >= 0 && row.StatusReports >= 0 &&
            (row.StatusRequestedAtUtc is null || row.StatusRequests > 0) &&
            (row.StatusRequests == 0 && row.StatusReports == 0 && row.StatusRequestedAtUtc is null ||
                ownsConnections && !row.TransportReleased && row.Phase == "Connected") &&
            row.SettlingSecondsRemaining >= 0 && row.SettledAfterSeconds >= 0 &&
            (row.SettlingSecondsRemaining == 0 && row.SettledAfterSeconds == 0 || row.StatusRequests > 0) &&
            (row.TrackPowerOn is null || ownsConnections && !row.TransportReleased && row.Phase == "Connected") &&
            (ownsConnections || row.TransportReleased && row.TrackPowerOn is null) &&
            (row.BindAddress is null || Label(row.BindAddress)) &&
            (row.OperatorState is null || row.OperatorState.Length is > 0 and <= 64 && Label(row.OperatorState)) &&
            (row.OperatorDetail is null || row.OperatorDetail.Length is > 0 and <= 600 && Label(row.OperatorDetail)) &&
            (row.BoundPort is not { } port || port is > 0 and <= 65535) &&
            row.ConnectedClients >= 0 && row.DiscoveryPacketsSent >= 0 && row.DiscoveryResponsesSent >= 0 &&
            row.DiscoveryStatus is null or "Advertised" or "Disabled" or "Probing" or "Requested" or
                "Retired" or "Unavailable" &&
            (row.DiscoveryReason is null || KnownReason(row.DiscoveryReason) ||
                DiscoveryReason(row.DiscoveryReason)) &&
            (row.DiscoveryInstance is null || Label(row.DiscoveryInstance)) &&
            ValidEndpoints(row.ReachableEndpoints) && ValidEndpoints(row.AdvertisedEndpoints) &&
            (row.SignalsNotAtStop.IsDefault || row.SignalsNotAtStop.Length <= 256 &&
                row.SignalsNotAtStop.All(name => name?.Length is > 0 and <= 300 && Label(name))) &&
            (row.TrackPowerStopByAnotherDevice is null && row.TrackPowerStopByAnotherDeviceId is null ||
                row.TrackPowerStopByAnotherDevice is "power_off" or "idle" &&
                row.TrackPowerStopByAnotherDeviceId is { } actor && actor != Guid.Empty);
    }

    /// <summary>
    /// These discovery codes pass even where they are not general known reason tokens.
    /// </summary>
    private static bool DiscoveryReason(string reason) => reason is "withrottle_discovery_disabled" or
        "withrottle_discovery_loopback_only" or "withrottle_discovery_socket_failed" or
        "withrottle_discovery_no_multicast_interface" or "withrottle_discovery_nothing_to_withdraw" or
        "withrottle_discovery_withdraw_failed" or "withrottle_discovery_collision" or
        "withrottle_discovery_retired";

    private static bool ValidEndpoints(ImmutableArray<string> rows) =>
        rows.IsDefaultOrEmpty || rows.Length <= 4096 && rows.All(Label);

    /// <summary>
    /// Configured to throw on invalid input such as unpaired surrogates instead of substituting a
    /// character, so Label can reject such strings.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    private static bool Label(string value)
    {
        // Each char encodes to at least one UTF-8 byte, so more than 1,048,576 chars is already
        // over the byte cap, and encoding is skipped.
        if (value is null || value.Length > 1_048_576)
            return false;
        try
        {
            // A string under the char limit can still exceed it in bytes: 600,000 two-byte chars
            // make 1,200,000 bytes and fail.
            return StrictUtf8.GetByteCount(value) <= 1_048_576;
        }
        catch (System.Text.EncoderFallbackException)
        {
            return false;
        }
    }
}

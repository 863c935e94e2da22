using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Defines a local-only request to the durable hardware runtime owned by Runtime Application.
/// </summary>
public static class HardwareRuntimeProtocol
{
    /// <summary>Gets the loopback route that reads the durable mounted runtime instance.</summary>
    public const string ReadPath =
        "/api/v1/organization-files/hardware-runtime/read";

    /// <summary>Gets the loopback route that starts the durable mounted runtime owner.</summary>
    public const string ConnectPath =
        "/api/v1/organization-files/hardware-runtime/connect";

    /// <summary>Gets the loopback route that stops the mounted runtime owner.</summary>
    public const string DisconnectPath =
        "/api/v1/organization-files/hardware-runtime/disconnect";

    /// <summary>Gets the loopback route that pulls observed status from an open mounted hardware owner.</summary>
    public const string RequestStatusPath =
        "/api/v1/organization-files/hardware-runtime/request-status";

    /// <summary>Gets the loopback route that asks an open mounted hardware owner to turn track power on.</summary>
    public const string TrackPowerOnPath =
        "/api/v1/organization-files/hardware-runtime/track-power-on";

    /// <summary>Gets the loopback route that asks an open mounted hardware owner to turn track power off.</summary>
    public const string TrackPowerOffPath =
        "/api/v1/organization-files/hardware-runtime/track-power-off";

    /// <summary>Gets the loopback route that starts explicit LocoNet inventory when the owner is mute.</summary>
    public const string LocoNetInventoryPath =
        "/api/v1/organization-files/hardware-runtime/loconet-inventory";

    /// <summary>Gets the loopback route that reads the status bound to an inventory action.</summary>
    public const string LocoNetInventoryStatusPath =
        "/api/v1/organization-files/hardware-runtime/loconet-inventory/status";

    /// <summary>
    /// Gets the documented upper bound for the interface-specific detector response/LACK sweep.
    /// This is a contract guarantee, not a telemetry measurement or travel-time estimate.
    /// </summary>
    public const double DetectorSettleBoundSeconds = 2.2;

    /// <summary>Gets the maximum accepted hardware runtime request frame size in bytes.</summary>
    public const int MaximumRequestBytes = 4 * 1024;

    /// <summary>Gets the maximum accepted hardware runtime response frame size in bytes.</summary>
    public const int MaximumResponseBytes = 4 * 1024 * 1024;

    /// <summary>Gets a value indicating whether <paramref name="path"/> is an inventory-only action.</summary>
    /// <param name="path">The loopback route being evaluated.</param>
    /// <returns><see langword="true"/> when the route observes or mutates LocoNet inventory state.</returns>
    public static bool IsInventoryAction(string path) =>
        path == LocoNetInventoryPath ||
        path == LocoNetInventoryStatusPath;

    /// <summary>Gets a value indicating whether <paramref name="path"/> is a stackable owner-consuming action.</summary>
    /// <param name="path">The loopback route being evaluated.</param>
    /// <returns><see langword="true"/> when ownership can return only to the immediately preceding open owner.</returns>
    public static bool IsConnectionAction(string path) =>
        path == RequestStatusPath ||
        path == TrackPowerOnPath ||
        path == TrackPowerOffPath;
}

/// <summary>
/// Identifies the exact runtime instance and mounted layout package the caller is
/// explicitly scoped to use. Options configure one future call; they do not
/// replace the durable connection state or authorize Session ownership.
/// </summary>
/// <param name="MountId">Gets the explicit mount identifier. Layout authorizes the mount, but does not supply a mount when omitted or ambiguous.</param>
/// <param name="LayoutId">Gets the layout identifier the caller expects the mount to belong to; the mount authority remains the authorization boundary.</param>
/// <param name="ExpectedCatalogRevision">Gets the exact organization configuration revision the caller observed.</param>
/// <param name="ExpectedDefinitionRevision">Gets the exact layout topology revision the caller observed.</param>
/// <param name="ConnectionId">Gets the requested connection for a header-bound action.</param>
/// <param name="ExpectedRuntimeId">Gets the exact mounted runtime instance the caller observed.</param>
public sealed record HardwareRuntimeRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    Guid? ConnectionId = null,
    Guid? ExpectedRuntimeId = null);

/// <summary>
/// Carries the immediate local operation result and the observed runtime projection.
/// The snapshot is observation, not Session ownership or rail authority.
/// </summary>
/// <param name="Success">Gets a value indicating whether the serialized runtime operation reached this program.</param>
/// <param name="Runtime">Gets the projected projection observed at the release boundary, or <see langword="null"/> when rejected.</param>
/// <param name="ErrorMessage">Gets a stable failure message when <paramref name="Success"/> is <see langword="false"/>.</param>
public sealed record HardwareRuntimeResult(
    bool Success,
    HardwareRuntimeSnapshot? Runtime,
    string? ErrorMessage)
{
    /// <summary>Gets stop evidence observed atomically with a successful track-power-on command; otherwise <see langword="null"/>.</summary>
    // This is intentionally advisory evidence rather than new rail authority:
    // it is computed by the command owner around Hard Stop + Enable, while
    // callers must not derive ownership or train identity from it.
    public TrackPowerOnStopReport? PowerOnStops { get; init; }
}

/// <summary>
/// Describes the durable, atomically observed result of turning track power on.
/// </summary>
/// <remarks>
/// The named-train tuple is bounded for a complete projection frame. Later
/// evidence increments the not-stopped count and replaces the previous report as
/// a unit; callers must never mix names from one instant with counts from another.
/// </remarks>
/// <param name="TrainsStopped">Gets the number of captured trains that accepted Hard Stop evidence.</param>
/// <param name="TrainsNotStopped">Gets the number of captured trains that did not acknowledge Hard Stop.</param>
/// <param name="NotStoppedTrainNames">Gets up to <see cref="MaximumNamedTrains"/> acknowledgment-negative display names.</param>
/// <param name="NotStoppedReason">Gets a dotted receipt reason when acknowledgment failed, otherwise <see langword="null"/>.</param>
public sealed record TrackPowerOnStopReport(
    int TrainsStopped,
    int TrainsNotStopped,
    ImmutableArray<string> NotStoppedTrainNames,
    string? NotStoppedReason)
{
    /// <summary>Gets the complete count of inline acknowledgment-negative name entries.</summary>
    public const int MaximumNamedTrains = 8;

    /// <summary>Gets the dotted receipt reason for at least one unacknowledged train.</summary>
    public const string TrainsNotStoppedReason =
        "hardware_track_power_trains_not_stopped";
}

/// <summary>
/// Observable state projected from exactly one open mounted hardware owner.
/// </summary>
/// <remarks>
/// This type answers “what did the owner release?” It never answers “may this
/// client control the layout?” Session and Control Authority remain separate.
/// </remarks>
/// <param name="RuntimeId">Gets the exact service-owned runtime instance.</param>
/// <param name="MountId">Gets the mounted layout package accepted by the service.</param>
/// <param name="OrganizationId">Gets the organization that owns the mount and runtime.</param>
/// <param name="LayoutId">Gets the layout package authorized by the mount.</param>
/// <param name="CatalogRevision">Gets the organization configuration revision that released the snapshot.</param>
/// <param name="DefinitionRevision">Gets the layout topology revision that released the snapshot.</param>
/// <param name="OwnsConnections">Gets a value indicating whether this owner still consumes its serial IO lease.</param>
/// <param name="OutputHeld">Gets a value indicating whether authoritative mounted-owner output/state is still held on the serial line.</param>
/// <param name="Connections">Gets one immutable element per physical serial port matched by the mounted owner path.</param>
public sealed record HardwareRuntimeSnapshot(
    Guid RuntimeId,
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    bool OwnsConnections,
    bool OutputHeld,
    ImmutableArray<HardwareRuntimeConnection> Connections);

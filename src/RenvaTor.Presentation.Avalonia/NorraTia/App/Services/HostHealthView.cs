
namespace NorraTia.App.Services;

/// <summary>
/// Sanitized, read-only host health as projected by a host REST response.
/// The host owns this data and the client presents it verbatim.
/// </summary>
/// <remarks>
/// Every field a mode cannot determine is nullable or otherwise unknown yet
/// still typed: <c>DataMode</c> and <c>CommandStationState</c> carry a
/// nullable string, and <see cref="TrackPowerKnown"/> names whether
/// <c>TrackPowerOn</c> is trustworthy.
/// </remarks>
public sealed record HostHealthView(
    HardwareLinkState LinkState,
    string CommandStationName,
    bool CommandStationOnline,
    bool TrackPowerOn,
    int BoundSlotCount,
    int SlotPoolSize,
    DateTimeOffset SampledAtUtc,
    string? DataMode = null,
    string? CommandStationState = null,
    bool TrackPowerKnown = true)
{
    /// <summary>
    /// True when the link and the configured command station are both online.
    /// </summary>
    public bool IsHardwareReady =>
        LinkState == HardwareLinkState.Online && CommandStationOnline;

    /// <summary>
    /// True when the host reports its data mode as degraded.
    /// </summary>
    public bool IsDegraded =>
        string.Equals(DataMode, "degraded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when no secret has been provisioned yet and the host is waiting in
    /// setup rather than connecting to a command station.
    /// </summary>
    public bool IsAwaitingProvisioning =>
        string.Equals(CommandStationState, "awaiting_provisioning", StringComparison.OrdinalIgnoreCase);
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Whether the host may enable track power, with the reason when it may not.
/// </summary>
public sealed record TrackPowerOnAuthorization(bool Allowed, string Reason)
{
    /// <summary>
    /// One shared allowed value; Reason stays empty only when Allowed is true.
    /// </summary>
    public static TrackPowerOnAuthorization Permit { get; } = new(true, string.Empty);

    public static TrackPowerOnAuthorization Deny(string reason) => new(false, reason);
}

/// <summary>UI seam over the command station's track-power control.</summary>
public interface ITrackPowerControl
{
    /// <summary>
    /// Whether this seam reaches a real command station at all.
    /// <see cref="UnavailableTrackPowerControl"/> reports <c>false</c>; the default is <c>true</c>.
    /// </summary>
    bool IsAvailable => true;

    /// <summary>
    /// Whether the host may enable track power.
    /// </summary>
    TrackPowerOnAuthorization GetPowerOnAuthorization();

    /// <summary>
    /// Port rows that carry a command station (empty when this device has none).
    /// </summary>
    Task<IReadOnlyList<TrackPowerTarget>> ListTargetsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Switches track power on the selected command station. Callers get a
    /// <see cref="TrackPowerCommandResult"/> rather than an exception when there is no
    /// command station.
    /// </summary>
    Task<TrackPowerCommandResult> SetPowerAsync(
        System.Guid connectionId,
        bool on,
        CancellationToken cancellationToken = default);
}

/// <summary>The default seam when no command station is attached to this device.</summary>
public sealed class UnavailableTrackPowerControl : ITrackPowerControl
{
    /// <summary>
    /// The class holds no state, so one shared instance serves every caller.
    /// </summary>
    public static UnavailableTrackPowerControl Instance { get; } = new();

    /// <summary>
    /// Replaces the interface's default of true, so callers holding an ITrackPowerControl also see
    /// false here.
    /// </summary>
    public bool IsAvailable => false;

    public TrackPowerOnAuthorization GetPowerOnAuthorization() =>
        TrackPowerOnAuthorization.Deny(
            "This device does not hold the command station, so it cannot switch track power. "
            + "Use the computer the layout's hardware is connected to.");

    /// <summary>
    /// An empty list rather than null, so callers can enumerate the result without a check.
    /// </summary>
    public Task<IReadOnlyList<TrackPowerTarget>> ListTargetsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<TrackPowerTarget>>(System.Array.Empty<TrackPowerTarget>());

    /// <summary>
    /// Reports refusal as a result rather than throwing, as the interface promises; the connection
    /// id and requested state are never looked at.
    /// </summary>
    public Task<TrackPowerCommandResult> SetPowerAsync(
        System.Guid connectionId,
        bool on,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(TrackPowerCommandResult.Refused("track_power_control_unavailable"));
}

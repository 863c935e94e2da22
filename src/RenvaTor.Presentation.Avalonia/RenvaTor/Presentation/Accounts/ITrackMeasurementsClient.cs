using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Native access to GET/PUT /api/device/measurements for a presentation-supplied Node Authority.
/// The saved observation is the sole calibration authority; command envelopes, keys,
/// credential material and raw command payload types remain outside the Presentation boundary.
/// </summary>
public interface ITrackMeasurementsClient
{
    /// <summary>
    /// The saved observation is the sole calibration authority.
    /// </summary>
    Task<TrackMeasurementsResult> ReadTrackMeasurementsAsync(
        ReadTrackMeasurementsRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keys, envelopes and raw command payload types stay outside the presentation.
    /// </summary>
    Task<TrackMeasurementsResult> SaveTrackMeasurementsAsync(
        SaveTrackMeasurementsRequest request,
        CancellationToken cancellationToken = default);

    Task DrainTrackMeasurementsAsync();
}

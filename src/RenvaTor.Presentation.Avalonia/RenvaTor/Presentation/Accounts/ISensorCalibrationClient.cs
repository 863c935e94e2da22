namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native physical sensor calibration. Every observation crosses back as a
/// host-assigned UI receipt id with no locator, token or machine identity.
/// `CurrentSensorCalibrations` is the bounded freshest-first shoebox queue; the host
/// retains its own per-saved-identity observations so an opened draft survives refreshes.
/// </summary>
public interface ISensorCalibrationClient
{
    /// <summary>
    /// Each observation returns as a host-assigned UI receipt id with no locator or token.
    /// </summary>
    Task<SensorCalibrationResult> BeginSensorCalibrationAsync(
        BeginSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    Task<SensorCalibrationResult> ArmSensorCalibrationAsync(
        ArmSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    Task<SensorCalibrationResult> ReadSensorCalibrationAsync(
        ReadSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    Task<SensorCalibrationResult> FinishSensorCalibrationAsync(
        FinishSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    Task<SensorCalibrationResult> CancelSensorCalibrationAsync(
        CancelSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The host keeps its own per-saved-identity observations so an opened draft survives
    /// refreshes.
    /// </summary>
    Task<SensorCalibrationResult> SaveSensorCalibrationAsync(
        SaveSensorCalibrationRequest request,
        CancellationToken cancellationToken = default);

    Task DrainSensorCalibrationAsync();

    /// <summary>
    /// Bounded queue ordered freshest first.
    /// </summary>
    ImmutableArray<SensorCalibrationSnapshot> CurrentSensorCalibrations { get; }
}

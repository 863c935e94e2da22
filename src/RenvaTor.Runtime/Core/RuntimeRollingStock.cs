/*
 * Holds an immutable runtime snapshot of one piece of rolling stock, keeping raw JSON data beside
 * typed fields. Its coupling details can build a coupling face car for consist checks. Coupling
 * and Contacts fall back to Unknown values when an initializer leaves them out.
 */
using NorraTia.Domain.RenvaTor.Coupling;
using NorraTia.Domain.Enums.RenvaTor;
using System;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality compares every instance field, including the private package address, so two
/// snapshots with the same DccAddress can still differ.
/// </summary>
internal sealed record RuntimeRollingStock(
        Guid Id,
        string Name,
        string RoadName,
        string RoadNumber,
        string Manufacturer,
        string ModelNumber,
        string ScaleName,
        double ScaleRatio,
        bool IsLocomotive,
        int DccAddress,
        double LengthMm,
        double WeightGrams,
        double OdometerMiles,
        string PhotoPath,
        string RollingStockType,
        string DecoderFamily,
        string DecoderModel,
        bool HasSpeedProfile,
        bool HasPhoto,
        Guid ActiveConsistId,
        JsonElement Data)
{
    /// <summary>
    /// Pass this as ScaleRatio when the scale is not known.
    /// </summary>
    internal const double UnknownScaleRatio = 0;

    /// <summary>
    /// Seeded from DccAddress once at construction, so a later `with` that changes DccAddress keeps
    /// the old package address unless PackageDccAddress is set too.
    /// </summary>
    private readonly int packageDccAddress = DccAddress;

    /// <summary>
    /// Any ratio below 1 counts as unknown, including UnknownScaleRatio (0).
    /// </summary>
    internal bool ScaleRatioKnown => ScaleRatio >= 1;

    /// <summary>
    /// The init accessor writes the same backing field, so a value given in an initializer replaces
    /// the DccAddress seed.
    /// </summary>
    internal int PackageDccAddress
    {
        get => packageDccAddress;
        init => packageDccAddress = value;
    }

    internal RosterDecoderResolution DecoderResolution { get; init; }

    /// <summary>
    /// Falls back to Unknown when not set at construction.
    /// </summary>
    internal RuntimeRollingStockCoupling Coupling { get; init; } = RuntimeRollingStockCoupling.Unknown;

    internal decimal? MaxSpeedMph { get; init; }

    internal RuntimeVehicleContacts Contacts { get; init; } = RuntimeVehicleContacts.Unknown;
}

internal sealed record RuntimeRollingStockCoupling(
        string CouplerType,
        string BrakeSystemType,
        EndOfTrainMarkerType? MarkerType,
        EndOfTrainMarkerAttachment? MarkerAttachment)
{
    /// <summary>
    /// consistEnd marks whether this car sits at a consist end. Only a Telemetry marker blocks
    /// coupling, so a null or other marker leaves it false.
    /// </summary>
    internal NorraTia.Domain.RenvaTor.Coupling.CouplingFaceCar FaceCar(bool consistEnd)
    {
        return new NorraTia.Domain.RenvaTor.Coupling.CouplingFaceCar
        {
            CouplerType = CouplerType,
            BrakeSystemType = BrakeSystemType,
            EndOfTrainMarkerType = MarkerType,
            EndOfTrainMarkerAttachment = MarkerAttachment,
            EndOfTrainMarkerBlocksCoupling = MarkerType == EndOfTrainMarkerType.Telemetry,
            IsConsistEnd = consistEnd
        };
    }

    /// <summary>
    /// All four values are null, so FaceCar on it gives null coupler and brake types and a face
    /// that does not block coupling.
    /// </summary>
    internal static readonly RuntimeRollingStockCoupling Unknown = new(null, null, null, null);
}

using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>
/// The coupling face of a train for one coupling event, as resolved by the session (RenvaTor-2 §6).
///
/// A train's physical coupling face is a single typed end when its consist records tell us
/// which end couples. When they don't, several candidate car records may be reported
/// (<see cref="IsAmbiguous"/> is true and the eligibility rules report a warning to verify
/// the actual coupling end). Kept free of any client concern.
/// </summary>
public sealed class CouplingFace
{
    /// <summary>
    /// The car records that could form this coupling face; empty when there is none.
    /// </summary>
    public required IReadOnlyList<CouplingFaceCar> Candidates { get; init; }

    /// <summary>
    /// Only Ambiguous sets this to true; a face with one candidate or none is never ambiguous.
    /// </summary>
    public bool IsAmbiguous { get; init; }

    public static CouplingFace ForCar(CouplingFaceCar car) => new() { Candidates = [car], IsAmbiguous = false };

    /// <summary>
    /// The list passed in is stored as it is, so an ambiguous face may hold one candidate or even
    /// none.
    /// </summary>
    public static CouplingFace Ambiguous(IReadOnlyList<CouplingFaceCar> candidates) => new() { Candidates = candidates, IsAmbiguous = true };

    /// <summary>
    /// A face with no candidates leads to unknown coupler and brake warnings and never triggers an
    /// EOT warning or the EOT block.
    /// </summary>
    public static CouplingFace None() => new() { Candidates = [], IsAmbiguous = false };
}

/// <summary>
/// A physical car that could be the coupling face, with the facts the coupling domain rules need.
/// </summary>
public sealed record CouplingFaceCar
{
    public string? CouplerType { get; init; }

    /// <summary>
    /// The car's brake system type (e.g. "Air", "Vacuum", or another brake value), used for brake-compatibility warnings.
    /// </summary>
    public string? BrakeSystemType { get; init; }

    public EndOfTrainMarkerType? EndOfTrainMarkerType { get; init; }

    /// <summary>
    /// Whether/how the end-of-train device is attached (removable vs permanent). Together with
    /// <see cref="EndOfTrainMarkerBlocksCoupling"/> this decides the hard block on a permanent
    /// coupler-mounted EOT, independent of Warnings and the coupler-family path.
    /// </summary>
    public EndOfTrainMarkerAttachment? EndOfTrainMarkerAttachment { get; init; }

    /// <summary>
    /// Whether this car's end-of-train marker, if any, occupies the coupling face and so blocks coupling to it.
    /// </summary>
    public bool EndOfTrainMarkerBlocksCoupling { get; init; }

    /// <summary>
    /// Whether this car is an end of its consist. Only consist-end cars are checked for end-of-train
    /// markers, both for the EOT warnings and for the permanent-EOT hard block.
    /// </summary>
    public bool IsConsistEnd { get; init; }
}

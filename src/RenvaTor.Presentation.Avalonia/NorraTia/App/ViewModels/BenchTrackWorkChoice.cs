using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>A track-work choice available for operator selection.</summary>
public sealed record SimulationTrackWorkChoice(Guid Id, string Title);

/// <summary>A freight cut available for operator work selection.</summary>
public sealed record SimulationFreightCutChoice(SimulationFreightCut Cut, string Title);

/// <summary>A conductor freight order available for operator selection.</summary>
public sealed record SimulationConductorOrderChoice(
    SimulationConductorFreightOrder Order,
    string Title);

/// <summary>A conductor pickup position available for operator selection.</summary>
public sealed record SimulationConductorPickupChoice(
    System.Guid CutId,
    ImmutableArray<System.Guid> CarIds,
    System.Guid EdgeId,
    double OffsetMm,
    string Title)
{
    /// <summary>
    /// Defaults to true, so a choice built with only the positional arguments counts as having a
    /// known face position unless an initializer sets false.
    /// </summary>
    public bool FacePositionKnown { get; init; } = true;
    /// <summary>
    /// Holds the enum's default value unless an initializer sets it.
    /// </summary>
    public SimulationFreightCutEnd OppositeEnd { get; init; }
}

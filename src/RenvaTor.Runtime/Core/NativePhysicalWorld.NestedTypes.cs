/*
 * Declares private nested data types for the physical world: a passenger reservation record, a
 * shunting step that keeps fixed identity and init-only details beside settable progress flags,
 * and a turnout traversal row.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
private sealed partial record PhysicalSplit;

private sealed record PassengerReservation(
    Guid EngineerJobId, Guid ConductorJobId, Guid TrainId, bool Live, bool Secured,
    bool HandlingOpen, bool CargoHandlingOpen);

internal sealed class PhysicalShuntingStep(Guid id, string kind, Guid trainId)
{
    internal Guid Id { get; } = id; internal string Kind { get; } = kind; internal Guid TrainId { get; } = trainId;
    internal Guid? PartnerId { get; init; }
    internal int? SeparateAt { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a step built without vehicles enumerates as empty rather than
    /// throwing as a default ImmutableArray would.
    /// </summary>
    internal ImmutableArray<Guid> Vehicles { get; init; } = [];
    internal (long Position, long Composition, long Devices) Revisions { get; init; }
    internal bool Armed { get; set; }
    internal StepConfirmationObservation? Observation { get; set; }
    internal string? Ending { get; set; }
    internal bool Proving { get; set; }
    internal bool ProofStarted { get; set; }
    internal NativePhysicalPositionEstimate StretchedFrom { get; set; }
}

/// <summary>
/// One row records a train crossing a point, from the incoming edge to the outgoing edge.
/// </summary>
private sealed record TurnoutTraversalRow(
    Guid TrainId, string PointId, Guid IncomingEdgeId, Guid OutgoingEdgeId);
}

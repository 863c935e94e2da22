/*
 * Immutable records that carry simulation state: a signal's observed state, with optional aspect
 * details added through init, a per-vehicle cargo piece limit, and a cargo consignment located by
 * leg indices.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationSignalObservation(
    Guid SignalNodeId,
    string Name,
    string SystemCode,
    string Aspect,
    bool IsHeld,
    bool OperatorHeld,
    string? Reason = null)
{
    /// <summary>
    /// These init-only properties are optional, so an object initializer or with-expression sets
    /// them after the positional values.
    /// </summary>
    public string? AspectCode { get; init; }

    public string? AspectName { get; init; }

    public int? MaximumSpeedMph { get; init; }

    public string? AspectControl { get; init; }

    public string? AspectController { get; init; }

    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, so it can be read safely even
    /// when never set.
    /// </summary>
    public ImmutableArray<string> AspectChoices { get; init; } = [];

    public string? SignalLogic { get; init; }

    public SignalAttachmentObservation? Attachment { get; init; }

    public bool Virtual { get; init; }

    public Guid? MastId { get; init; }

    public ImmutableArray<Guid> CellIds { get; init; } = [];
}

public sealed record SimulationStationCargoCapacity(
    Guid RollingStockId,
    int MaximumPieces);

public sealed record SimulationStationCargoConsignment(
    Guid ConsignmentId,
    string Kind,
    string Unit,
    string? Reference,
    string? Sender,
    string? Recipient,
    string Description,
    int Pieces,
    int OriginLegIndex,
    int DestinationLegIndex);

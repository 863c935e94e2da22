/*
 * Defines the data contracts for simulated freight handling: a cut of cars standing at a position
 * on a track edge, a record of either end of a cut, and a logged move that carries its session,
 * tick, operator, action and affected cars. The protocol class holds the three action strings and
 * a set of numeric limits. All three records are immutable with init-only properties, and several
 * optional members are left out of JSON when they hold null or their default.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationFreightCut
{
    /// <summary>
    /// The constructor assigns only the positional values, and Reason is null when omitted.
    /// PassengerReservation, CouplingCarIds, OppositeEnd, CouplingEnd and IsSet can be set only
    /// through object initializers.
    /// </summary>
    public SimulationFreightCut(
        Guid CutId,
        ImmutableArray<SimulationConductorEquipment> Cars,
        double LengthMm,
        Guid EdgeId,
        double OffsetMm,
        bool AlongEdge,
        ImmutableArray<Guid> OccupiedBlockIds,
        bool CanPickup,
        string? Reason = null)
    {
        this.CutId = CutId;
        this.Cars = Cars;
        this.LengthMm = LengthMm;
        this.EdgeId = EdgeId;
        this.OffsetMm = OffsetMm;
        this.AlongEdge = AlongEdge;
        this.OccupiedBlockIds = OccupiedBlockIds;
        this.CanPickup = CanPickup;
        this.Reason = Reason;
    }

    public Guid CutId { get; init; }
    public ImmutableArray<SimulationConductorEquipment> Cars { get; init; }
    public double LengthMm { get; init; }
    public Guid EdgeId { get; init; }
    public double OffsetMm { get; init; }
    public bool AlongEdge { get; init; }
    public ImmutableArray<Guid> OccupiedBlockIds { get; init; }
    public bool CanPickup { get; init; }
    public string? Reason { get; init; }
    public SimulationPassengerReservation? PassengerReservation { get; init; }
    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, because enumerating a default
    /// ImmutableArray throws.
    /// </summary>
    public ImmutableArray<Guid> CouplingCarIds { get; init; } = ImmutableArray<Guid>.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFreightCutEnd? OppositeEnd { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFreightCutEnd? CouplingEnd { get; init; }
    /// <summary>
    /// With WhenWritingDefault, IsSet appears in JSON only when it is true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsSet { get; init; }
}

/// <summary>
/// Gives a position with the same three fields the cut uses for its own location: an edge, an
/// offset in millimetres along that edge, and a direction flag.
/// </summary>
public sealed record SimulationFreightCutEnd(Guid EdgeId, double OffsetMm, bool AlongEdge);

public sealed record SimulationFreightMove
{
    /// <summary>
    /// Remainder is not a constructor parameter, so it can be set only by an initializer, and it is
    /// dropped from JSON while null.
    /// </summary>
    public SimulationFreightMove(
        long Sequence,
        Guid SessionId,
        long TickSequence,
        Guid OperatorId,
        string Action,
        Guid TrainId,
        Guid CutId,
        ImmutableArray<Guid> CarIds,
        double LengthMm,
        Guid EdgeId,
        double OffsetMm)
    {
        this.Sequence = Sequence;
        this.SessionId = SessionId;
        this.TickSequence = TickSequence;
        this.OperatorId = OperatorId;
        this.Action = Action;
        this.TrainId = TrainId;
        this.CutId = CutId;
        this.CarIds = CarIds;
        this.LengthMm = LengthMm;
        this.EdgeId = EdgeId;
        this.OffsetMm = OffsetMm;
    }

    public long Sequence { get; init; }
    public Guid SessionId { get; init; }
    public long TickSequence { get; init; }
    public Guid OperatorId { get; init; }
    public string Action { get; init; }
    public Guid TrainId { get; init; }
    public Guid CutId { get; init; }
    public ImmutableArray<Guid> CarIds { get; init; }
    public double LengthMm { get; init; }
    public Guid EdgeId { get; init; }
    public double OffsetMm { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFreightRemainder? Remainder { get; init; }
}

public static class SimulationFreightProtocol
{
    public const string ReadAction = "read-freight";
    public const string SetoutAction = "setout-cars";
    public const string PickupAction = "pickup-cars";
    public const int MaximumCuts = 64;
    public const int MaximumMoves = 128;
    public const int MaximumCars = 512;
    public const int MaximumDetachedCars = 1024;

    /// <summary>
    /// Constant patterns compare strings exactly and case-sensitively, so "pickup-cars" returns
    /// true while "Pickup-Cars" or null returns false.
    /// </summary>
    public static bool IsAction(string action) =>
        action is ReadAction or SetoutAction or PickupAction;
}

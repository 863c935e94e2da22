/*
 * Checks simulation freight commands and freight snapshots against fixed shape and range rules,
 * and matches replies and pickup receipts to the commands behind them. ValidCommand gates a
 * command by its action. IsValid walks a snapshot's train members, cuts and move log, using one
 * set of rolling-stock ids across all of them. MatchesAcknowledgement runs both checks, then
 * compares revisions with an earlier snapshot when one is given. The small helpers hold the
 * length, reason, end-position and car-id rules that the larger checks reuse.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationFreightValidation
{
    /// <summary>
    /// A command counts as freight only when the train and freight payload are set and every
    /// movement, speed, length, engineer and formation field is null. A write needs revisions from
    /// 1 to long.MaxValue - 1, a non-empty cut id and confirmation. A setout needs a tail count of
    /// 1 to 512 and a finite cut length between 0 and 1,000,000, both ends excluded. A pickup
    /// forbids a tail count and may carry a cut length only alongside a valid pick list; unknown
    /// actions fail.
    /// </summary>
    public static bool ValidCommand(SimulationSessionCommand command) => command is {
            TrainId: { } trainId,
            Freight: not null, EdgeId: null, OffsetMm: null, Forward: null, SpeedStep: null,
            LengthMm: null, EngineerJobId: null, EngineerAssignmentGeneration: null,
            Formation: null
        } freight && freight.SessionId != System.Guid.Empty && trainId != System.Guid.Empty &&
        (freight.Action != "read-freight"
            ? freight.Freight.ExpectedRevision is > 0 and < long.MaxValue &&
              freight.Freight.ExpectedFormationRevision is > 0 and < long.MaxValue &&
              freight.Freight.CutId is { } cutId && cutId != System.Guid.Empty &&
              freight.Freight.Confirmed && freight.Action switch
              {
                  "setout-cars" => !freight.Freight.PickupCarIds.HasValue &&
                      freight.Freight.TailCarCount is > 0 and <= 512 &&
                      freight.Freight.CutLengthMm is { } length && length > 0d && length < 1_000_000d && System.Double.IsFinite(length),
                  "pickup-cars" => freight.Freight.TailCarCount is null &&
                      (freight.Freight.PickupCarIds.HasValue
                          ? ValidCarIds(freight.Freight.PickupCarIds.Value) &&
                            freight.Freight.CutLengthMm is null or (< 1_000_000d and > 0d)
                          : freight.Freight.CutLengthMm is null),
                  _ => false,
              }
            : freight is {
                // A read must send zeroed revisions and no cut, count, length, picks or
                // confirmation, so any filled field makes the read invalid.
                Action: "read-freight", Freight.ExpectedRevision: 0, Freight.ExpectedFormationRevision: 0,
                Freight.CutId: null, Freight.TailCarCount: null, Freight.CutLengthMm: null,
                Freight.Confirmed: false, Freight.PickupCarIds: null,
            });

    public static bool IsValid(SimulationFreightSnapshot freight, SimulationSessionSnapshot session)
    {
        // With 64 cuts of 512 cars each, the running total reaches 1024 after two cuts and passes
        // maxTotalCars at the third, which then fails.
        const int maxMembers = 512, maxCuts = 64, maxMoves = 128, maxCarsPerCut = 512, maxTotalCars = 1024, maxOccupied = 65_536;
        // SavedRevision must lie between 0 and Revision, so Revision 5 with SavedRevision 6 fails.
        // The train length may be zero here, but cut and move lengths may not.
        if (freight.SessionId != session.SessionId || freight.TrainId == System.Guid.Empty ||
            !session.Trains.Any(train => train.TrainId == freight.TrainId) ||
            freight.Revision is <= 0 or long.MaxValue || freight.SavedRevision < 0 || freight.SavedRevision > freight.Revision ||
            freight.FormationRevision is <= 0 or long.MaxValue || !Length(freight.LengthMm, true) ||
            freight.Members.IsDefault || freight.Members.Length > maxMembers ||
            freight.Members.Any(member => !SimulationFormationValidation.ValidEquipment(member)) ||
            freight.Cuts.IsDefault || freight.Cuts.Length > maxCuts || freight.Moves.IsDefault || freight.Moves.Length > maxMoves ||
            !Reason(freight.Reason))
        {
            return false;
        }
        // This set is filled from train members and then extended by cut cars, so a car listed
        // twice in the train, in both train and a cut, or in two cuts, fails.
        var stock = new HashSet<System.Guid>();
        foreach (var member in freight.Members)
        {
            if (!stock.Add(member.RollingStockId))
            {
                return false;
            }
        }
        var cutIds = new HashSet<System.Guid>();
        var cutStock = 0;
        foreach (var cut in freight.Cuts)
        {
            // Coupling car ids, when given, must equal the whole car list read from either end. A
            // coupling end also needs coupling cars. A reservation on a cut that can be picked up
            // must name this train and be secured. Occupied block ids must be non-empty and
            // distinct.
            if (cut is null || cut.CutId == System.Guid.Empty || !cutIds.Add(cut.CutId) || !Length(cut.LengthMm) ||
                cut.EdgeId == System.Guid.Empty || !System.Double.IsFinite(cut.OffsetMm) || cut.OffsetMm < 0d ||
                !Reason(cut.Reason) || cut.Cars.IsDefaultOrEmpty || cut.Cars.Length > maxCarsPerCut ||
                cut.Cars.Any(car => !SimulationFormationValidation.ValidEquipment(car) || car.IsLocomotive || !stock.Add(car.RollingStockId)) ||
                cut.CouplingCarIds.IsDefault || !cut.CouplingCarIds.IsEmpty &&
                !IsEndPrefix(cut.Cars.Select(car => car.RollingStockId), cut.CouplingCarIds, true) ||
                cut.PassengerReservation is { } passengerReservation &&
                (!ValidPassengerReservation(passengerReservation, cut) ||
                 (cut.CanPickup && (passengerReservation.TrainId != freight.TrainId || !passengerReservation.SecuredForPickup))) ||
                cut.OppositeEnd is { } opposite && !ValidEnd(opposite) || cut.CouplingEnd is { } coupling &&
                    (!ValidEnd(coupling) || cut.CouplingCarIds.IsEmpty) ||
                cut.OccupiedBlockIds.IsDefault || cut.OccupiedBlockIds.Length > maxOccupied ||
                cut.OccupiedBlockIds.Any(id => id == System.Guid.Empty) || cut.OccupiedBlockIds.Distinct().Count() != cut.OccupiedBlockIds.Length)
            {
                return false;
            }
            // Counted only after a cut passes, so the cap applies to the sum over cuts, not to any
            // single cut.
            cutStock += cut.Cars.Length;
            if (cutStock > maxTotalCars)
            {
                return false;
            }
        }
        // Moves form a log numbered 1, 2, 3 in array order. A move from this session may not carry
        // a tick past session.CompletedTick; moves from other sessions skip that check. Only
        // pickups may carry a remainder, and its cars must not overlap the moved cars.
        foreach (var (move, index) in freight.Moves.Select(static (move, index) => (move, index)))
        {
            if (move is null || move.Sequence != index + 1 || move.SessionId == System.Guid.Empty ||
                move.OperatorId == System.Guid.Empty || move.TickSequence < 0 ||
                move.SessionId == session.SessionId && move.TickSequence > session.CompletedTick ||
                move.Action is not ("setout-cars" or "pickup-cars") || move.TrainId == System.Guid.Empty || move.CutId == System.Guid.Empty ||
                move.CarIds.IsDefaultOrEmpty || move.CarIds.Length > maxCarsPerCut || move.EdgeId == System.Guid.Empty ||
                !Length(move.LengthMm) || !System.Double.IsFinite(move.OffsetMm) || move.OffsetMm < 0d ||
                move.Remainder is { } remainder && (move.Action != "pickup-cars" ||
                !ValidCarIds(remainder.CarIds) || !Length(remainder.LengthMm) ||
                remainder.EdgeId == System.Guid.Empty || !System.Double.IsFinite(remainder.OffsetMm) || remainder.OffsetMm < 0d ||
                remainder.CarIds.Any(move.CarIds.Contains)) ||
                move.CarIds.Any(id => id == System.Guid.Empty) || move.CarIds.Distinct().Count() != move.CarIds.Length)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Engineer and conductor jobs must differ, and the reservation lists 1 to 96 distinct ids,
    /// each of which must be a car in the cut.
    /// </summary>
    internal static bool ValidPassengerReservation(
        SimulationPassengerReservation reservation, SimulationFreightCut cut) =>
        reservation.EngineerJobId != System.Guid.Empty && reservation.ConductorJobId != System.Guid.Empty &&
        reservation.ConductorJobId != reservation.EngineerJobId && reservation.TrainId != System.Guid.Empty &&
        !reservation.RollingStockIds.IsDefaultOrEmpty && reservation.RollingStockIds.Length <= 96 &&
        reservation.RollingStockIds.All(id => id != System.Guid.Empty && cut.Cars.Any(car => car.RollingStockId == id)) &&
        reservation.RollingStockIds.Distinct().Count() == reservation.RollingStockIds.Length;

    private static bool ValidEnd(SimulationFreightCutEnd end) =>
        end.EdgeId != System.Guid.Empty && System.Double.IsFinite(end.OffsetMm) && end.OffsetMm >= 0d;

    /// <summary>
    /// Lengths are finite and at most 1,000,000; zero passes only with allowZero.
    /// </summary>
    private static bool Length(double length, bool allowZero = false) => System.Double.IsFinite(length) && length <= 1_000_000d &&
        (allowZero ? length >= 0d : length > 0d);

    /// <summary>
    /// A null reason passes; otherwise it needs 1 to 128 characters of lowercase ASCII letters,
    /// digits or underscore, so an empty string or "Late" fails.
    /// </summary>
    private static bool Reason(string reason) => reason is null || reason.Length is > 0 and <= 128 &&
        reason.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');

    /// <summary>
    /// Record equality compares ImmutableArray fields by their underlying array reference. So the
    /// car id arrays (and the remainder's) are first copied from right to remove them from ==, and
    /// then compared element by element.
    /// </summary>
    public static bool SameMove(SimulationFreightMove left, SimulationFreightMove right) =>
        left with { CarIds = right.CarIds, Remainder = right.Remainder } == right &&
        left.CarIds.SequenceEqual(right.CarIds) && (left.Remainder is null
            ? right.Remainder is null
            : right.Remainder is not null && left.Remainder with { CarIds = right.Remainder.CarIds } == right.Remainder &&
              left.Remainder.CarIds.SequenceEqual(right.Remainder.CarIds));

    /// <summary>
    /// Requires 1 to 512 distinct non-empty ids; a default array is rejected before it is
    /// enumerated.
    /// </summary>
    public static bool ValidCarIds(ImmutableArray<System.Guid> ids) =>
        !ids.IsDefaultOrEmpty && ids.Length <= 512 && ids.All(id => id != System.Guid.Empty) && ids.Distinct().Count() == ids.Length;

    public static bool IsEndPrefix(
        IEnumerable<System.Guid> canonical, IEnumerable<System.Guid> picked, bool full = false, bool fromStart = false)
    {
        var source = canonical.ToArray();
        // An empty pick list is rejected; with full set, the picks must cover the whole canonical
        // list, read from either end (only from the start with fromStart set).
        var picks = picked.ToArray();
        // For canonical [A, B, C], picks [A, B] or [C, B] pass, while [B, C] fails because the
        // reversed list starts with C. With fromStart set, only [A, B] passes.
        return picks.Length > 0 && picks.Length <= source.Length &&
               (!full || picks.Length == source.Length) && (
            source.Take(picks.Length).SequenceEqual(picks) ||
            !fromStart && source.Reverse().Take(picks.Length).SequenceEqual(picks));
    }

    public static bool MatchesPickupReceipt(
        SimulationFreightSnapshot freight, SimulationFreightMove receipt)
    {
        // The receipt's cars must be the train's last members in the same order: members [L, A, B]
        // match a receipt of [A, B] but not [B, A].
        if (!freight.Members.TakeLast(receipt.CarIds.Length).Select(car => car.RollingStockId).SequenceEqual(receipt.CarIds))
        {
            return false;
        }
        // With a remainder, the cut must still exist and hold exactly the remainder cars at the
        // same length, edge, offset and direction. Without one, the cut must be gone.
        var cut = freight.Cuts.FirstOrDefault(row => row.CutId == receipt.CutId);
        return receipt.Remainder is { } remainder
            ? cut is not null && cut.Cars.Select(car => car.RollingStockId).SequenceEqual(remainder.CarIds) &&
              cut.LengthMm == remainder.LengthMm && cut.EdgeId == remainder.EdgeId &&
              cut.OffsetMm == remainder.OffsetMm && cut.AlongEdge == remainder.AlongEdge
            : cut is null;
    }

    /// <summary>
    /// A freight reply that answers the command: a valid command, the same session and train,
    /// freight that passes IsValid; a read must leave the revision where the previous answer had
    /// it, any other action must advance it past the previous one and be saved.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionResult result, SimulationSessionCommand command,
        Guid? operatorId, SimulationFreightSnapshot? previous = null)
    {
        // A null operatorId passes; only an empty Guid fails. IsValid checks the freight against
        // the session in the same reply.
        if (!ValidCommand(command) || operatorId == Guid.Empty || result.Session is not { } session ||
            session.SessionId != command.SessionId || result.Freight is not { } freight ||
            freight.SessionId != command.SessionId || freight.TrainId != command.TrainId ||
            !IsValid(freight, session))
            return false;
        // With no earlier snapshot, only the shape checks above apply.
        if (previous is null) return true;
        // A read accepts an equal or higher revision. Any other action needs a strictly higher one
        // and SavedRevision at least Revision, which IsValid's upper bound narrows to equal.
        return command.Action == "read-freight"
            ? freight.Revision >= previous.Revision
            : freight.Revision > previous.Revision && freight.SavedRevision >= freight.Revision;
    }
}

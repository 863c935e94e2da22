/*
 * Checks freight data that the presentation layer receives before it is used. ValidSnapshot checks
 * a read reply's scope, organization, control revision, position and selected coupling cut, then
 * passes the freight itself to ValidFreight. ValidFreight checks members, cuts and moves against
 * size caps and against one shared set of rolling-stock ids. Matches ties a reply to the request
 * it answers and to the previous snapshot. All methods are static and keep no state.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalFreightValidation
{
    /// <summary>
    /// Null fails the property pattern, so a missing position is invalid here; ValidSnapshot allows
    /// a null position before calling this. The offset may be zero but not negative, NaN or
    /// infinite.
    /// </summary>
    public static bool ValidPosition(PhysicalFreightPosition? value) => value is
    {
        EdgeId: var edge,
        OffsetMm: var offset
    } && edge != Guid.Empty && double.IsFinite(offset) && offset >= 0;

    /// <summary>
    /// The scope must carry an expected session id because the freight's SessionId is compared
    /// against it. ControlRevision must stay below long.MaxValue. A null CouplingCutId passes both
    /// coupling-cut checks; a set one must be non-empty and name one of the freight's cuts.
    /// </summary>
    public static bool ValidSnapshot(PhysicalFreightSnapshot? value) =>
        value is not null &&
        value.Scope is { ExpectedSessionId: not null } scope &&
        PhysicalStartupProtocol.ValidRequest(
            scope,
            "/api/v1/organization-files/physical-startup/read") &&
        value.OrganizationId != Guid.Empty &&
        value.ControlRevision is >= 1 and < long.MaxValue &&
        value.Freight is { } freight &&
        ValidFreight(freight, scope.ExpectedSessionId!.Value) &&
        (value.Position is null ||
            ValidPosition(value.Position)) &&
        value.PositionSource is null or
            "operator-report" or
            "detector-anchor" or
            "detector-measured-reference" or
            "detector-derived-estimate" or
            "dead-reckoning-estimate" &&
        value.CouplingCutId != Guid.Empty &&
        (value.CouplingReason is null ||
            PhysicalStartupValidation.ValidReason(
                value.CouplingReason)) &&
        (value.CouplingCutId is not { } selected ||
            freight.Cuts.Any(row => row.CutId == selected));

    /// <summary>
    /// A freight reply that answers the request on its path: a success carries a valid snapshot of
    /// the request's scope, train session and no error; a failure a valid reason and no snapshot
    /// unless it reports the current freight. Within one control session the control revision
    /// never goes back from the previous answer.
    /// </summary>
    public static bool Matches(PhysicalFreightResult? result, PhysicalFreightRequest request, string path,
        PhysicalFreightSnapshot? previous = null)
    {
        // A success with an error message or without a snapshot is rejected, as is a failure whose
        // message is not a valid reason. A failure may still carry a snapshot, which is then
        // checked below like a success.
        if (!PhysicalFreightProtocol.ValidRequest(request, path) || result is null ||
            (result.Success ? result.ErrorMessage is not null || result.Freight is null
                : !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
            return false;
        // A failure with no snapshot has nothing further to compare.
        if (result.Freight is not { } value) return true;
        // The revision rule applies only when previous has the same scope. For example, previous
        // revision 7 followed by revision 3 fails within one scope but passes across scopes.
        return ValidSnapshot(value) && SameScope(value.Scope, request.Startup) &&
            value.Freight.TrainId == request.TrainId &&
            (previous is null || !SameScope(previous.Scope, value.Scope) ||
             value.ControlRevision >= previous.ControlRevision);
    }

    /// <summary>
    /// Returns false at the first broken rule; the freight's session id must equal the one the
    /// caller passes.
    /// </summary>
    public static bool ValidFreight(
        SimulationFreightSnapshot? freight,
        Guid sessionId)
    {
        // Revision must be positive and below long.MaxValue, and SavedRevision must lie in
        // 0..Revision, so Revision 5 with SavedRevision 6 fails. Default immutable arrays are
        // rejected before their length is read. The caps are 512 members, 64 cuts and 128 moves.
        if (freight is null ||
            freight.SessionId != sessionId ||
            freight.TrainId == Guid.Empty ||
            freight.Revision is <= 0 or long.MaxValue ||
            freight.SavedRevision < 0 ||
            freight.SavedRevision > freight.Revision ||
            freight.FormationRevision is <= 0 or long.MaxValue ||
            !Length(freight.LengthMm, allowZero: true) ||
            freight.Members.IsDefault ||
            freight.Members.Length > 512 ||
            freight.Members.Any(member =>
                !SimulationFormationValidation.ValidEquipment(member)) ||
            freight.Cuts.IsDefault ||
            freight.Cuts.Length > 64 ||
            freight.Moves.IsDefault ||
            freight.Moves.Length > 128 ||
            freight.Reason is not null &&
                !PhysicalStartupValidation.ValidReason(freight.Reason))
            return false;
        // stock is shared by the members and by every cut's cars, so a rolling-stock id may appear
        // only once in the whole freight.
        var stock = new HashSet<Guid>();
        var cutIds = new HashSet<Guid>();
        var formationRows = 0;
        foreach (var member in freight.Members)
        {
            if (!stock.Add(member.RollingStockId))
                return false;
        }
        foreach (var cur in freight.Cuts)
        {
            // A cut needs one to 512 cars, none of them a locomotive. Coupling car ids, when
            // present, must be a prefix from the start of the cut's car list. A coupling end is
            // allowed only with coupling cars. Occupied block ids must be non-empty and distinct.
            if (cur is null ||
                cur.CutId == Guid.Empty ||
                !cutIds.Add(cur.CutId) ||
                !Length(cur.LengthMm) ||
                cur.EdgeId == Guid.Empty ||
                !double.IsFinite(cur.OffsetMm) ||
                cur.OffsetMm < 0 ||
                cur.Reason is not null &&
                    !PhysicalStartupValidation.ValidReason(cur.Reason) ||
                cur.Cars.IsDefaultOrEmpty ||
                cur.Cars.Length > 512 ||
                cur.Cars.Any(car =>
                    !SimulationFormationValidation.ValidEquipment(car) ||
                    car.IsLocomotive ||
                    !stock.Add(car.RollingStockId)) ||
                cur.CouplingCarIds.IsDefault ||
                !cur.CouplingCarIds.IsEmpty &&
                    !SimulationFreightValidation.IsEndPrefix(
                        cur.Cars.Select(car =>
                            car.RollingStockId),
                        cur.CouplingCarIds,
                        fromStart: true) ||
                cur.PassengerReservation is { } reservation &&
                    (!SimulationFreightValidation
                        .ValidPassengerReservation(
                            reservation,
                            cur) ||
                        reservation.TrainId != freight.TrainId) ||
                cur.OppositeEnd is { } oppositeEnd &&
                    !ValidEnd(oppositeEnd) ||
                cur.CouplingEnd is { } couplingEnd &&
                    (!ValidEnd(couplingEnd) ||
                     cur.CouplingCarIds.IsEmpty) ||
                cur.OccupiedBlockIds.IsDefault ||
                cur.OccupiedBlockIds.Any(id => id == Guid.Empty) ||
                !cur.OccupiedBlockIds.Distinct().Count().Equals(
                    cur.OccupiedBlockIds.Length))
                return false;
            // Cars are counted over all cuts, so three cuts of 400 cars each pass the per-cut cap
            // of 512 but reach 1200 and fail the 1024 total.
            formationRows += cur.Cars.Length;
            if (formationRows > 1024)
                return false;
        }
        // Pairing each move with its index makes sequences run 1, 2, 3 in array order with no
        // gaps.
        foreach (var (move, index) in freight.Moves.Select((move, index) =>
            (move, index)))
        {
            // A remainder is allowed only on pickup-cars and must share no car id with the move;
            // the move's car ids must be non-empty and distinct.
            if (move is null ||
                move.Sequence != index + 1 ||
                move.SessionId == Guid.Empty ||
                move.OperatorId == Guid.Empty ||
                move.TickSequence < 0 ||
                move.Action is not ("setout-cars" or "pickup-cars") ||
                move.TrainId == Guid.Empty ||
                move.CutId == Guid.Empty ||
                move.EdgeId == Guid.Empty ||
                !Length(move.LengthMm) ||
                !double.IsFinite(move.OffsetMm) ||
                move.OffsetMm < 0 ||
                move.CarIds.IsDefaultOrEmpty ||
                move.CarIds.Length > 512 ||
                move.Remainder is { } remainder &&
                    (move.Action != "pickup-cars" ||
                    !SimulationFreightValidation.ValidCarIds(
                        remainder.CarIds) ||
                    !Length(remainder.LengthMm) ||
                    remainder.EdgeId == Guid.Empty ||
                    !double.IsFinite(remainder.OffsetMm) ||
                    remainder.OffsetMm < 0 ||
                    remainder.CarIds.Any(move.CarIds.Contains)) ||
                move.CarIds.Any(id => id == Guid.Empty) ||
                move.CarIds.Distinct().Count() != move.CarIds.Length)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Delegates to the formation rule, so freight and formation replies compare scopes the same
    /// way.
    /// </summary>
    public static bool SameScope(
        PhysicalStartupRequest? left,
        PhysicalStartupRequest? right) =>
        PhysicalFormationValidation.SameScope(left, right);

    /// <summary>
    /// With a coupling end set, only that end's position counts. Otherwise the receipt's cars must
    /// match the cut's leading cars at the cut's position, or its trailing cars in reverse order at
    /// the opposite end.
    /// </summary>
    static bool PickupContact(
        SimulationFreightCut cut,
        SimulationFreightMove receipt)
    {
        var cars = cut.Cars.Select(car => car.RollingStockId).ToArray();
        var normal =
            cars.Take(receipt.CarIds.Length).SequenceEqual(
                receipt.CarIds) &&
            receipt.EdgeId == cut.EdgeId &&
            Math.Abs(receipt.OffsetMm - cut.OffsetMm) <= 0.000001;
        // If the cut has no opposite end, matching the reversed cars alone is enough.
        var reverse =
            cars.Reverse().Take(receipt.CarIds.Length).SequenceEqual(
                receipt.CarIds) &&
            (cut.OppositeEnd is not { } end ||
            receipt.EdgeId == end.EdgeId &&
            Math.Abs(receipt.OffsetMm - end.OffsetMm) <= 0.000001);
        // Positions are compared with a tolerance of 0.000001; when a coupling end exists, car
        // order is not checked.
        return cut.CouplingEnd is { } coupling
            ? receipt.EdgeId == coupling.EdgeId &&
              Math.Abs(receipt.OffsetMm - coupling.OffsetMm) <= 0.000001
            : normal || reverse;
    }

    /// <summary>
    /// Applies the same rule as ValidPosition to cut ends.
    /// </summary>
    static bool ValidEnd(SimulationFreightCutEnd end) =>
        end.EdgeId != Guid.Empty &&
        double.IsFinite(end.OffsetMm) && end.OffsetMm >= 0;

    /// <summary>
    /// Rejects NaN, infinities and lengths over 1,000,000. Zero is allowed only with allowZero,
    /// which only the freight's total length uses.
    /// </summary>
    static bool Length(
        double length,
        bool allowZero = false) =>
        double.IsFinite(length) &&
        length <= 1_000_000 &&
        (allowZero ? length >= 0 : length > 0);

    /// <summary>
    /// Returns a copy of the record with DeclaredPosition set to null and leaves the input
    /// unchanged.
    /// </summary>
    static SimulationConductorEquipment Identity(
        SimulationConductorEquipment row) =>
        row with { DeclaredPosition = null };
}

/*
 * Checks formation read and save commands, the formation snapshot a session returns, and whether a
 * session result acknowledges a given command. MatchesAcknowledgement builds on ValidCommand and
 * IsValid. IsValid applies ValidEquipment to members and stock rows, and ValidSearch to the search
 * text.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationFormationValidation
{
    public static bool IsAction(string? action) => action is "read-formation" or "save-formation";
    /// <summary>
    /// Null is rejected, but an empty string passes. Surrogates are refused, so characters outside
    /// the Basic Multilingual Plane fail.
    /// </summary>
    public static bool ValidSearch(string? search) => search is not null &&
        search.Length <= 80 && !search.Any(c => char.IsControl(c) || char.IsSurrogate(c));

    public static bool ValidCommand(SimulationSessionCommand command)
    {
        // Formation commands must leave every movement, engineer and freight field null. Car ids
        // must be initialized, at most 512, non-empty and unique.
        if (command.SessionId == Guid.Empty || command.TrainId is not { } train || train == Guid.Empty ||
            command.Formation is not { } request || command.EdgeId is not null || command.OffsetMm is not null ||
            command.Forward is not null || command.SpeedStep is not null || command.LengthMm is not null ||
            command.EngineerJobId is not null || command.EngineerAssignmentGeneration is not null ||
            command.Freight is not null || request.Page < 0 || !ValidSearch(request.Search) ||
            request.CarIds.IsDefault || request.CarIds.Length > 512 || request.CarIds.Any(id => id == Guid.Empty) ||
            request.CarIds.Distinct().Count() != request.CarIds.Length) return false;
        // A read sends no cars, no length and an expected revision of exactly zero.
        if (command.Action == "read-formation")
            return request.ExpectedRevision == 0 && request.CarIds.IsEmpty && request.LengthMm is null;
        // A save needs an expected revision strictly between 0 and long.MaxValue and a finite
        // length in (0, 1,000,000].
        return command.Action == "save-formation" && request.ExpectedRevision is > 0 and < long.MaxValue &&
            request.LengthMm is { } value and > 0 and <= 1_000_000 && double.IsFinite(value);
    }

    public static bool IsValid(SimulationFormationSnapshot formation, SimulationSessionSnapshot session)
    {
        // The train must belong to the same session as the snapshot.
        bool trainExists = formation.SessionId == session.SessionId && formation.TrainId != Guid.Empty &&
            session.Trains.Any(train => train.TrainId == formation.TrainId);
        // This enforces 0 <= SavedRevision <= Revision < long.MaxValue. The page size must be
        // exactly 64, and a stock page may not hold more rows than TotalStock.
        if (!trainExists || formation.Revision is <= 0 or long.MaxValue || formation.SavedRevision < 0 ||
            formation.SavedRevision > formation.Revision || !double.IsFinite(formation.LengthMm) ||
            formation.LengthMm is < 0 or > 1_000_000 || formation.Members.IsDefault ||
            formation.Members.Length > 512 || formation.Members.Any(member => !ValidEquipment(member)) ||
            formation.Members.Select(member => member.RollingStockId).Distinct().Count() !=
                formation.Members.Length || formation.Stock.IsDefault || formation.Stock.Length > 64 ||
            formation.Page < 0 || formation.PageSize != 64 || formation.TotalStock < 0 ||
            formation.Stock.Length > formation.TotalStock || !ValidSearch(formation.Search))
            return false;
        // A reason, when present, is 1 to 128 characters of lowercase ASCII letters, digits or
        // underscores.
        if (formation.Reason is { } reason && (reason.Length is < 1 or > 128 ||
            !reason.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')))
            return false;
        // Stock rows list only non-locomotive equipment, and a row may not be both assigned to a
        // train and part of a detached cut. An empty page passes, since 0 equals 0.
        if (formation.Stock.All(row => row is not null && ValidEquipment(row.Equipment) &&
            !row.Equipment.IsLocomotive && row.AssignedTrainId != Guid.Empty && row.DetachedCutId != Guid.Empty &&
            (row.AssignedTrainId is null || row.DetachedCutId is null) &&
            (row.KnownLengthMm is not { } length ||
             length is > 0 and <= 1_000_000 && double.IsFinite(length))))
            return formation.Stock.Select(row => row.Equipment.RollingStockId).Distinct().Count() ==
                formation.Stock.Length;
        return false;
    }

    /// <summary>
    /// CatalogText rejects null, so all four text fields must be present.
    /// </summary>
    internal static bool ValidEquipment(SimulationConductorEquipment? equipment) => equipment is not null &&
        equipment.RollingStockId != Guid.Empty &&
        (equipment.DeclaredPosition is not { } position || position >= 0) &&
        CatalogText(equipment.Name) && CatalogText(equipment.RoadName) &&
        CatalogText(equipment.RoadNumber) && CatalogText(equipment.RollingStockType);

    private static bool CatalogText(string? value) => value is { Length: <= 1024 } &&
        !value.Any(char.IsControl);

    public static bool MatchesAcknowledgement(SimulationSessionResult result, SimulationSessionCommand command)
    {
        // The expected page is the requested page clamped to the last page. With TotalStock 130,
        // (130-1)/64 = 2, so a request for page 5 yields 2. With TotalStock 0, integer division
        // gives 0.
        if (!ValidCommand(command) || result.Session is not { } session ||
            session.SessionId != command.SessionId || result.Formation is not { } formation ||
            !IsValid(formation, session) || formation.TrainId != command.TrainId ||
            formation.Page != Math.Min(command.Formation!.Page, Math.Max(0L, (formation.TotalStock - 1) / formation.PageSize)) ||
            formation.Search != command.Formation.Search.Trim())
            return false;
        // A read acknowledgement needs nothing beyond the shared checks.
        if (command.Action == "read-formation") return true;
        // A save must advance the revision past the expected one and leave SavedRevision equal to
        // Revision. Non-locomotive members must match CarIds in order, and the new length must
        // appear on both the formation and its session train.
        return formation.Revision > command.Formation.ExpectedRevision &&
            formation.SavedRevision >= formation.Revision &&
            formation.Members.Where(member => !member.IsLocomotive).Select(member => member.RollingStockId).SequenceEqual(command.Formation.CarIds) &&
            formation.LengthMm == command.Formation.LengthMm &&
            session.Trains.Single(train => train.TrainId == formation.TrainId).LengthMm == formation.LengthMm;
    }
}

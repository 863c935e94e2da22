/*
 * Validates train movement requests by deferring to TrainMovementProtocol, and checks the results
 * returned for them. A result holds either one train's diagnosis or a layout-wide health report.
 * Matches picks which one to expect from the request path and rejects a result that carries the
 * other. Health validation reuses the diagnosis check for every listed train, then checks the
 * controller slots and the roster notices.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class TrainMovementValidation
{
    public static bool ValidRequest(TrainMovementRequest request, string path) =>
        TrainMovementProtocol.ValidRequest(request, path);

    /// <summary>
    /// The checks must be exactly the published codes in their published order. FirstBlocking must
    /// equal the index of the first blocked verdict, or be null when there is none; FirstOrDefault
    /// then yields a default tuple whose row is null. For verdicts passed, blocked, blocked,
    /// FirstBlocking must be 1.
    /// </summary>
    public static bool ValidDiagnosis(TrainMovementDiagnosis diagnosis, Guid layoutId,
        Guid? trainId = null) =>
        diagnosis is not null && diagnosis.LayoutId == layoutId &&
            diagnosis.TrainId != Guid.Empty &&
            (trainId is null || diagnosis.TrainId == trainId.Value) &&
            diagnosis.Source is "physical" or "simulation" &&
            Name(diagnosis.TrainName) && Text(diagnosis.Summary) && diagnosis.Revision >= 0 &&
            (diagnosis.BlockName is null || Name(diagnosis.BlockName)) &&
            diagnosis.Reason is null or "unclassified" &&
            !diagnosis.Checks.IsDefault &&
            diagnosis.Checks.Select(row => row?.Code).SequenceEqual(TrainMovementProtocol.CheckCodes) &&
            diagnosis.Checks.All(ValidCheck) &&
            diagnosis.Checks.Select((row, index) => (row, index))
                .FirstOrDefault(pair => pair.row.Verdict == "blocked") is var blocked &&
            diagnosis.FirstBlocking == (blocked.row is null ? default(int?) : blocked.index);

    /// <summary>
    /// TrainCount may exceed the number of listed rows, so the list can be partial, up to 500 rows.
    /// Each train must share the report's source. Unlike a diagnosis, which may carry
    /// "unclassified", the report itself must have no reason.
    /// </summary>
    public static bool ValidHealth(LayoutMovementHealth health, Guid layoutId) =>
        health is not null && health.LayoutId == layoutId && health.Revision >= 0 &&
            health.Source is "physical" or "simulation" &&
            Text(health.Summary) && health.Reason is null && !health.Trains.IsDefault &&
            health.Trains.Length <= 500 && health.TrainCount >= health.Trains.Length &&
            health.Trains.Select(row => row?.TrainId).Distinct().Count() == health.Trains.Length &&
            health.Trains.All(row => row is not null && row.Source == health.Source && ValidDiagnosis(row, layoutId)) &&
            ValidSlots(health) && ValidRoster(health);

    /// <summary>
    /// Roster entries need unique, non-empty rolling stock ids and a published notice kind.
    /// </summary>
    static bool ValidRoster(LayoutMovementHealth health) =>
        !health.Roster.IsDefault && health.Roster.Length <= 500 &&
        health.Roster.Select(row => row?.RollingStockId).Distinct().Count() == health.Roster.Length &&
        health.Roster.All(row => row is not null && row.RollingStockId != Guid.Empty && Name(row.Name) &&
            TrainMovementProtocol.RosterNoticeKinds.Contains(row.Kind) && Text(row.Text));

    /// <summary>
    /// A simulation report carries no slots. Each connection and slot-number pair is unique, with
    /// slot numbers from 1 to 1,023 and addresses from 1 to 9,983.
    /// </summary>
    static bool ValidSlots(LayoutMovementHealth health) =>
        !health.Slots.IsDefault && health.Slots.Length <= 500 &&
        (health.Source != "simulation" || health.Slots.IsEmpty) &&
        health.Slots.Select(row => (row?.ConnectionId, row?.SlotNumber)).Distinct().Count() == health.Slots.Length &&
        health.Slots.All(row => row is not null && row.ConnectionId != Guid.Empty && Name(row.ConnectionName) &&
            row.SlotNumber is >= 1 and <= 1_023 && row.Address is >= 1 and <= 9_983 &&
            TrainMovementProtocol.SlotNoticeKinds.Contains(row.Kind) && Text(row.Text));

    /// <summary>
    /// A failure must carry neither payload and must hold a protocol token as its error. A success
    /// must hold no error at all.
    /// </summary>
    public static bool Matches(TrainMovementResult result, TrainMovementRequest request, string path)
    {
        if (result is null) return false;
        if (!result.Success)
            return result.Diagnosis is null && result.Health is null &&
                TrainMovementProtocol.IsToken(result.ErrorMessage);
        if (result.ErrorMessage is not null) return false;
        return path == "/api/v1/operate/train-movement/diagnose"
            ? result.Health is null && ValidDiagnosis(result.Diagnosis, request.LayoutId, request.TrainId)
            : result.Diagnosis is null && ValidHealth(result.Health, request.LayoutId);
    }

    /// <summary>
    /// One check row: a published code, a title, a closed verdict, a cause token where it has one
    /// (the backend sends none for a passed check), its text, and a next step that is either absent
    /// (null, or with no token) or a published token of its own kind.
    /// </summary>
    static bool ValidCheck(TrainMovementCheck row) =>
        row is not null && TrainMovementProtocol.CheckCodes.Contains(row.Code) && Name(row.Title) &&
        TrainMovementProtocol.Verdicts.Contains(row.Verdict) && (row.Cause is null || TrainMovementProtocol.IsToken(row.Cause)) &&
        Text(row.Text) && (row.Next is null ||
        (row.Next.Token is null
            ? row.Next.Kind is null
            : TrainMovementProtocol.NextStepTokens.Contains(row.Next.Token) &&
                row.Next.Kind == TrainMovementProtocol.StepKind(row.Next.Token)) &&
        (row.Next.Text is null || Text(row.Next.Text)));

    /// <summary>
    /// Null fails both checks. Names allow 1 to 240 characters and texts allow 1 to 480.
    /// </summary>
    static bool Name(string value) => value is { Length: > 0 and <= 240 };
    static bool Text(string value) => value is { Length: > 0 and <= 480 };
}

/*
 * Decides whether industry commands and snapshots are well formed, and whether a returned session
 * result is exactly the outcome a command should have produced. ValidCommand checks each command's
 * shape by action, and IsValid checks a snapshot's internal consistency. MatchesAcknowledgement
 * runs both, then compares the new snapshot with the one seen before the command, when given.
 * ValidService, Commodity, SameService and SameWork supply the row rules and the equality those
 * checks use.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationIndustryValidation
{
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, each action is one alternative. "read" carries
    /// nothing, has revision 0 and is unconfirmed. "start" carries a valid service but no work id.
    /// "complete" and "cancel" carry only a non-empty work id. "advance" carries neither. Any other
    /// action fails.
    /// </summary>
    public static bool ValidCommand(SimulationIndustryCommand command) => command.SessionId != Guid.Empty
        && (command.Action == "read" && command.ExpectedRevision == 0 && command.Service is null
            && command.WorkId is null && !command.Confirmed
            || command.Action == "start" && Mutation(command) && command.WorkId is null
            && command.Service is { } service && ValidService(service)
            || command.Action is "complete" or "cancel" && Mutation(command) && command.Service is null
            && command.WorkId is { } work && work != Guid.Empty
            || command.Action == "advance" && Mutation(command) && command.Service is null
            && command.WorkId is null);

    /// <summary>
    /// A null session fails; otherwise the session's id and completed tick bound the snapshot.
    /// </summary>
    public static bool IsValid(SimulationIndustrySnapshot state, SimulationSessionSnapshot session) =>
        session is not null && IsValid(state, session.SessionId, session.CompletedTick);

    /// <summary>
    /// An industry snapshot of one session: revisions saved no later than made, no default lists,
    /// work rows with a valid service, unique work ids, a dwell inside the service's cycle bounds
    /// with no more cycles left than dwelt, a status, a finish that is all or nothing, and ticks
    /// from this session no later than its completed tick when that is known; cycles run 1, 2, 3.
    /// </summary>
    public static bool IsValid(SimulationIndustrySnapshot state, Guid sessionId, long? completedTick) =>
        state is not null && sessionId != Guid.Empty && state.SessionId == sessionId &&
        state.Revision >= 0 && state.SavedRevision >= 0 && state.SavedRevision <= state.Revision &&
        !state.Sites.IsDefault && !state.Work.IsDefault && !state.Cars.IsDefault && !state.Cycles.IsDefault &&
        state.Sites.All(row => row is not null) && state.Cars.All(row => row is not null) &&
        state.Work.All(row => row is not null && row.Service is not null && ValidService(row.Service) &&
            row.StartedSessionId != Guid.Empty && row.StartedBy != Guid.Empty && row.StartedTick >= 0 &&
            (row.StartedSessionId != sessionId || completedTick is not { } tick || row.StartedTick <= tick) &&
            row.DwellCycles >= row.Service.MinimumCycles && row.DwellCycles <= row.Service.MaximumCycles &&
            row.RemainingCycles >= 0 && row.RemainingCycles <= row.DwellCycles && !string.IsNullOrEmpty(row.Status) &&
            (row.FinishedSessionId is null) == (row.FinishedBy is null) &&
            (row.FinishedSessionId is null) == (row.FinishedTick is null)) &&
        state.Work.Select(row => row.Service.WorkId).Distinct().Count() == state.Work.Length &&
        state.Cycles.Select((cycle, index) => (cycle, index)).All(pair => pair.cycle is not null &&
            pair.cycle.Sequence == pair.index + 1 && pair.cycle.SessionId != Guid.Empty &&
            pair.cycle.OperatorId != Guid.Empty && pair.cycle.TickSequence >= 0);

    /// <summary>
    /// The upper bound leaves out int.MaxValue, so the ExpectedRevision + 1 comparison in
    /// MatchesAcknowledgement cannot overflow.
    /// </summary>
    private static bool Mutation(SimulationIndustryCommand command) =>
        command.Confirmed && command.ExpectedRevision is > 0 and < int.MaxValue;

    /// <summary>
    /// Trimming must change nothing, so " coal" fails; the text must also be 1 to 128 characters
    /// with no control characters.
    /// </summary>
    public static bool Commodity(string? text) =>
        text is not null && text.Length is > 0 and <= 128 && text == text.Trim() &&
        !text.Any(char.IsControl);

    /// <summary>
    /// The span must be finite, start at 0 or above, be non-empty and end by 1e6, so FromMm 5 with
    /// ToMm 5 fails. The cycle bounds lie in 0 to 365, with the maximum at least the minimum.
    /// </summary>
    public static bool ValidService(SimulationIndustryServiceRequest value) => value.WorkId != Guid.Empty
        && value.IndustryNodeId != Guid.Empty && value.SpotId != Guid.Empty
        && value.CutId != Guid.Empty && value.EdgeId != Guid.Empty
        && value.Operation is "load" or "unload"
        && SimulationFreightValidation.ValidCarIds(value.CarIds)
        && double.IsFinite(value.FromMm) && double.IsFinite(value.ToMm)
        && value.FromMm >= 0 && value.ToMm > value.FromMm && value.ToMm <= 1e6
        && Commodity(value.Commodity) && value.MinimumCycles is >= 0 and <= 365
        && value.MaximumCycles >= value.MinimumCycles && value.MaximumCycles <= 365;

    /// <summary>
    /// Copies right's CarIds into left so record equality judges every other member, then compares
    /// car ids element by element in order.
    /// </summary>
    public static bool SameService(
        SimulationIndustryServiceRequest left,
        SimulationIndustryServiceRequest right) =>
        left with { CarIds = right.CarIds } == right && left.CarIds.SequenceEqual(right.CarIds);

    /// <summary>
    /// Works the same way as SameService: the service is swapped for record equality, then compared
    /// with SameService.
    /// </summary>
    private static bool SameWork(
        SimulationIndustryWork left,
        SimulationIndustryWork right) =>
        left with { Service = right.Service } == right && SameService(left.Service, right.Service);

    public static bool MatchesAcknowledgement(
        SimulationSessionResult result,
        SimulationIndustryCommand command,
        Guid? operatorId,
        SimulationIndustrySnapshot? previous = null)
    {
        // The command, the session match and the snapshot are checked before anything
        // action-specific.
        if (!ValidCommand(command) || result.Session is not { } session ||
            session.SessionId != command.SessionId || result.Industry is not { } state ||
            !IsValid(state, session)) return false;
        // A read needs nothing beyond a valid, matching snapshot.
        if (command.Action == "read") return true;
        // A mutation needs a non-empty operator and exactly one revision step that is already
        // saved, for example expected 4 gives revision 5 and saved 5.
        if (operatorId is not { } actor || actor == Guid.Empty || state.Revision != command.ExpectedRevision + 1 ||
            state.SavedRevision != state.Revision) return false;
        // Against a prior snapshot, only start adds a work row and only advance adds a cycle. The
        // earlier cycles must remain an unchanged prefix.
        if (previous is not null &&
            (previous.SessionId != state.SessionId || previous.Revision != command.ExpectedRevision ||
             state.Work.Length != previous.Work.Length + (command.Action == "start" ? 1 : 0) ||
             state.Cycles.Length != previous.Cycles.Length + (command.Action == "advance" ? 1 : 0) ||
             !state.Cycles.Take(previous.Cycles.Length).SequenceEqual(previous.Cycles)))
            return false;
        if (command.Action == "advance")
        {
            // The newest cycle must belong to this session and operator.
            if (state.Cycles.IsEmpty || state.Cycles[^1] is not { } cycle ||
                cycle.SessionId != session.SessionId || cycle.OperatorId != operatorId)
                return false;
            // Cars stay the same, and every prior row reappears. Working rows lose one remaining
            // cycle: 3 becomes 2 and stays "working", while 1 becomes 0 and turns "ready". Rows in
            // any other status stay as they were.
            return previous is null || previous.Cars.SequenceEqual(state.Cars) &&
                previous.Work.All(prior => state.Work.Any(work =>
                    work.Service.WorkId == prior.Service.WorkId &&
                    SameWork(work, prior.Status != "working" ? prior
                        : prior with { RemainingCycles = prior.RemainingCycles - 1,
                            Status = prior.RemainingCycles == 1 ? "ready" : "working" })));
        }
        // Start takes its id from the service; complete and cancel take it from WorkId.
        var workId = command.Service?.WorkId ?? command.WorkId;
        // The targeted row must exist, and every other prior row must be unchanged.
        if (state.Work.FirstOrDefault(work => work.Service.WorkId == workId) is not { } changed ||
            previous is not null && previous.Work.Where(work => work.Service.WorkId != workId)
            .Any(prior => !state.Work.Any(work => work.Service.WorkId == prior.Service.WorkId &&
                SameWork(work, prior))))
            return false;
        if (command.Action == "start")
        {
            // A new row needs the requested service, this session and operator, and full remaining
            // cycles. It is "ready" at once only when dwell is 0. Each car must show its state
            // before the operation: empty with no commodity for load, or loaded with the service's
            // commodity for unload.
            return SameService(changed.Service, command.Service!) &&
                changed.StartedSessionId == session.SessionId && changed.StartedBy == operatorId &&
                changed.RemainingCycles == changed.DwellCycles &&
                changed.Status == (changed.DwellCycles == 0 ? "ready" : "working") &&
                changed.Service.CarIds.All(id => state.Cars.Any(car => car.RollingStockId == id &&
                    car.LoadState == (changed.Service.Operation == "load" ? "empty" : "loaded") &&
                    car.Commodity == (changed.Service.Operation == "load" ? null : changed.Service.Commodity)));
        }
        // Finishing must stamp this session and operator and set "completed" or "cancelled" to
        // match the action.
        if (changed.FinishedSessionId != session.SessionId || changed.FinishedBy != operatorId ||
            changed.Status != (command.Action == "complete" ? "completed" : "cancelled")) return false;
        var priorWork = previous?.Work.FirstOrDefault(work => work.Service.WorkId == workId);
        // The service itself may not change across the finish.
        if (priorWork is not null && !SameService(changed.Service, priorWork.Service)) return false;
        // Completion shows the result on each car: load leaves it loaded with the commodity, and
        // unload leaves it empty with none.
        if (command.Action != "cancel")
            return changed.Service.CarIds.All(id => state.Cars.Any(car => car.RollingStockId == id &&
                car.LoadState == (changed.Service.Operation == "load" ? "loaded" : "empty") &&
                car.Commodity == (changed.Service.Operation == "load" ? changed.Service.Commodity : null)));
        // Cancel must leave the cars untouched.
        if (previous is not null && !previous.Cars.SequenceEqual(state.Cars)) return false;
        return true;
    }
}

/*
 * Checks the physical industry exchange from start to finish: requests against their endpoint
 * path, snapshots against their own structure, and results against the request that produced them.
 * Matches runs the chain. It checks the request, then the shape of the success or error, then the
 * snapshot and its scope. It requires that revisions never fall behind a previous snapshot. For a
 * successful command, it hands off to MatchesAcknowledgement. That method checks that the new
 * state shows exactly the effect of that one command. SameWork, SourceIdentity, ValidLength and
 * ValidIndustry are shared helpers for these checks.
 */
namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// Validates the one-request, endpoint-specific physical industry boundary.
public static partial class PhysicalIndustryValidation
{
    public static bool ValidRequest(PhysicalIndustryRequest? request, string path)
    {
        // The startup scope must name an expected session and pass as a startup read. The read
        // path then forbids a command, and the command path needs a valid non-read command for
        // that same session; any other path fails.
        if (request is not { Startup: { ExpectedSessionId: not null } startup } ||
            !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read")) return false;
        if (path == "/api/v1/organization-files/physical-industry/read") return request.Command is null;
        if (path != "/api/v1/organization-files/physical-industry/command" || request.Command is not { } command ||
            !SimulationIndustryValidation.ValidCommand(command) || command.Action == "read" ||
            command.SessionId != startup.ExpectedSessionId) return false;
        return true;
    }

    public static bool SameScope(PhysicalStartupRequest left, PhysicalStartupRequest right) =>
        PhysicalFormationValidation.SameScope(left, right);

    public static bool ValidSnapshot(PhysicalIndustrySnapshot value)
    {
        // A change reason must be valid when present and may not appear while CanChange is true; a
        // snapshot can hold at most 64 cuts.
        if (value?.Scope is not { ExpectedSessionId: not null } ||
            !PhysicalStartupProtocol.ValidRequest(value.Scope, "/api/v1/organization-files/physical-startup/read") ||
            value.OrganizationId == Guid.Empty ||
            value.Industry is not { } industry ||
            !ValidIndustry(industry, value.Scope.ExpectedSessionId.Value) ||
            value.Cuts.IsDefault ||
            value.Cuts.Length > 64 ||
            (value.ChangeReason is not null && !PhysicalStartupValidation.ValidReason(value.ChangeReason)) ||
            (value.CanChange && value.ChangeReason is not null)) return false;
        var cutIds = new HashSet<Guid>();
        var cutCars = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var cut in value.Cuts)
        {
            if (cut is null) return false;
            // Each cut needs a unique non-empty id, a length in range, and between 1 and 1024
            // valid cars.
            if (cut.CutId == Guid.Empty || !cutIds.Add(cut.CutId) || !ValidLength(cut.LengthMm) || cut.Cars.IsDefaultOrEmpty ||
                cut.Cars.Length > 1024 || cut.Cars.Any(car => !SimulationFormationValidation.ValidEquipment(car))) return false;
            var ids = new HashSet<Guid>();
            foreach (var car in cut.Cars)
            {
                // Cuts hold only non-locomotive cars, each listed once.
                if (car.IsLocomotive || !ids.Add(car.RollingStockId)) return false;
            }
            cutCars[cut.CutId] = ids;
        }
        // Work that is still working or ready must point at a known cut and use only that cut's
        // cars; a working job naming a car missing from its cut fails the snapshot.
        return industry.Work
            .Where(work => work.Status is "working" or "ready")
            .All(work => cutCars.TryGetValue(work.Service.CutId, out var ids) &&
                work.Service.CarIds.All(ids.Contains));
    }

    public static bool Matches(
        PhysicalIndustryResult? result,
        PhysicalIndustryRequest? request,
        string path,
        Guid? actor = null,
        PhysicalIndustrySnapshot? previous = null)
    {
        // A success must carry no error message, while a failure must carry a valid reason.
        if (!PhysicalIndustryProtocol.ValidRequest(request, path) || !ValidRequest(request, path) || result is null ||
            (result.Success ? result.ErrorMessage is not null : !PhysicalStartupValidation.ValidReason(result.ErrorMessage))) return false;
        var value = result.Industry;
        // A failure may come without a snapshot, but a success needs one.
        if (value is null) return !result.Success;
        // Against a previous snapshot, scope and organisation must stay the same, and neither the
        // revision nor the saved revision may go down.
        if (!ValidSnapshot(value) || !SameScope(value.Scope, request!.Startup) ||
            value.Industry.SessionId != request.Startup.ExpectedSessionId ||
            value.Scope.ExpectedSessionId != request.Startup.ExpectedSessionId ||
            previous is not null && (!SameScope(previous.Scope, value.Scope) || previous.OrganizationId != value.OrganizationId ||
                value.Industry.Revision < previous.Industry.Revision ||
                value.Industry.SavedRevision < previous.Industry.SavedRevision)) return false;
        // Failures and reads stop here; only successful commands are checked against the command
        // itself.
        if (!result.Success || path == "/api/v1/organization-files/physical-industry/read") return true;
        return MatchesAcknowledgement(value.Industry, request.Command!, actor, previous?.Industry);
    }

    public static bool MatchesAcknowledgement(
        SimulationIndustrySnapshot state,
        SimulationIndustryCommand command,
        Guid? operatorId,
        SimulationIndustrySnapshot? previous = null)
    {
        // The state must be exactly one saved revision past the command's expected one:
        // ExpectedRevision 4 needs Revision 5 and SavedRevision 5, with any previous state at 4.
        // Only a start adds one work entry, and only an advance adds one cycle, leaving earlier
        // cycles as they were. A given operator id may not be Guid.Empty.
        if (!SimulationIndustryValidation.ValidCommand(command) ||
            command.Action == "read" ||
            state.SessionId != command.SessionId ||
            !ValidIndustry(state, command.SessionId) ||
            operatorId is Guid && operatorId == Guid.Empty ||
            state.Revision != command.ExpectedRevision + 1 ||
            state.SavedRevision != state.Revision ||
            (previous is not null && (previous.SessionId != state.SessionId || previous.Revision != command.ExpectedRevision ||
                state.Work.Length != previous.Work.Length + (command.Action == "start" ? 1 : 0) ||
                state.Cycles.Length != previous.Cycles.Length + (command.Action == "advance" ? 1 : 0) ||
                !state.Cycles.Take(previous.Cycles.Length).SequenceEqual(previous.Cycles))))
            return false;
        // An advance must end with a cycle for this session and operator, with the cars unchanged.
        // Each earlier working job loses one remaining cycle: 3 becomes 2 and stays working, while
        // 1 becomes 0 and turns ready. Work in any other status must be unchanged.
        if (command.Action == "advance")
        {
            return state.Cycles is { Length: > 0 } cycles && cycles[^1] is { } cycle &&
                cycle.SessionId == state.SessionId && SourceIdentity(cycle.OperatorId, operatorId) &&
                (previous is null || (state.Cars.SequenceEqual(previous.Cars) &&
                    previous.Work.All(prior => state.Work.Any(work =>
                    {
                        if (work.Service.WorkId != prior.Service.WorkId) return false;
                        var expected = prior.Status == "working"
                            ? prior with
                            {
                                RemainingCycles = prior.RemainingCycles - 1,
                                Status = prior.RemainingCycles == 1
                                    ? "ready"
                                    : "working",
                            }
                            : prior;
                        return SameWork(work, expected);
                    }))));
        }
        // The target work id comes from the command's service when present, otherwise from its
        // WorkId, and the state must contain that work.
        var workId = command.Service?.WorkId ?? command.WorkId;
        if (state.Work.FirstOrDefault(work => work.Service.WorkId == workId) is not { } changed) return false;
        // Every work entry other than the target must match its previous form.
        if (previous is not null && previous.Work.Where(work => work.Service.WorkId != workId)
            .Any(prior => !state.Work.Any(work => work.Service.WorkId == prior.Service.WorkId && SameWork(work, prior))))
            return false;
        if (command.Action == "start")
        {
            // A started job begins with RemainingCycles equal to DwellCycles, and a dwell of 0
            // makes it ready at once. Its cars must still be in the starting condition: empty with
            // no commodity for a load, or loaded with the service's commodity for an unload.
            return SimulationIndustryValidation.SameService(changed.Service, command.Service!) &&
                changed.StartedSessionId == state.SessionId && SourceIdentity(changed.StartedBy, operatorId) &&
                changed.RemainingCycles == changed.DwellCycles &&
                changed.Status == (changed.DwellCycles == 0
                    ? "ready"
                    : "working") &&
                changed.Service.CarIds.All(id => state.Cars.Any(car => car.RollingStockId == id &&
                    car.LoadState == (changed.Service.Operation == "load"
                        ? "empty"
                        : "loaded") &&
                    car.Commodity == (changed.Service.Operation == "load"
                        ? null
                        : changed.Service.Commodity)));
        }
        // Complete and cancel both stamp the finish with this session and operator and keep the
        // service unchanged. A complete must leave the cars in the end condition of the operation,
        // while a cancel must leave the cars exactly as they were.
        var prior = previous?.Work.FirstOrDefault(work => work.Service.WorkId == workId);
        return changed.FinishedSessionId == state.SessionId && changed.FinishedBy is Guid source &&
            SourceIdentity(source, operatorId) &&
            changed.Status == (command.Action == "complete"
                ? "completed"
                : "cancelled") &&
            (prior is null || SimulationIndustryValidation.SameService(changed.Service, prior.Service)) &&
            (command.Action != "cancel"
                ? changed.Service.CarIds.All(id => state.Cars.Any(car => car.RollingStockId == id &&
                    car.LoadState == (changed.Service.Operation == "load"
                        ? "loaded"
                        : "empty") &&
                        car.Commodity == (changed.Service.Operation == "load"
                            ? changed.Service.Commodity
                            : null)))
                : previous is null || state.Cars.SequenceEqual(previous.Cars));
    }

    /// <summary>
    /// Compares every field except the service by record equality, then compares the services
    /// through SameService.
    /// </summary>
    private static bool SameWork(SimulationIndustryWork left, SimulationIndustryWork right) =>
        left with { Service = right.Service } == right && SimulationIndustryValidation.SameService(left.Service, right.Service);

    /// <summary>
    /// The source must be non-empty and, when an actor is given, must equal it.
    /// </summary>
    private static bool SourceIdentity(Guid source, Guid? actor) =>
        source != Guid.Empty && (actor is null || source == actor);

    /// <summary>
    /// Accepts a cut length only if it is finite, positive and at most 1,000,000.
    /// </summary>
    private static bool ValidLength(double length) =>
        double.IsFinite(length) && length > 0 && length <= 1_000_000;

    /// <summary>The industry section of a physical read, for the operating session it names.</summary>
    private static bool ValidIndustry(SimulationIndustrySnapshot industry, Guid sessionId) =>
        SimulationIndustryValidation.IsValid(industry, sessionId, null);
}


/*
 * Validates physical-mechanic requests and results against the startup request that scoped them.
 * The chain is the same as for inspection: path-based request checks, a scope match on the control
 * snapshot, snapshot consistency, and result matching with optional previous-snapshot monotonicity
 * and a final ledger check for commands. The difference is a stricter rule for inactive control,
 * which also forbids creation and any allowed actions on work. All members are pure predicates
 * with no shared state.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalMechanicValidation
{
    /// <summary>
    /// Reads require an absent command. Commands need a valid non-read command whose train and
    /// session equal the request train and the startup's expected session.
    /// </summary>
    public static bool ValidRequest(PhysicalMechanicRequest? request, string path) =>
        request?.Startup is { } startup
            && startup.ExpectedSessionId.HasValue
            && PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read")
            && request.TrainId != default
            && (path == "/api/v1/organization-files/physical-mechanic/read"
                ? request.Command is null
                : path == "/api/v1/organization-files/physical-mechanic/command"
                    && request.Command is { } command
                    && SimulationMechanicProtocol.ValidCommand(command)
                    && command.Action != "read"
                    && command.TrainId == request.TrainId
                    && startup.ExpectedSessionId.HasValue
                    && command.SessionId == startup.ExpectedSessionId.Value);

    /// <summary>
    /// Matches only when mount, layout, runtime, session, catalog revision and definition revision
    /// all equal the startup's expectations. A null expected session fails.
    /// </summary>
    public static bool SameScope(PhysicalControlSnapshot control, PhysicalStartupRequest startup) =>
        control.MountId == startup.MountId
        && control.LayoutId == startup.LayoutId
        && control.RuntimeId == startup.ExpectedRuntimeId
        && startup.ExpectedSessionId is { } session
        && control.SessionId == session
        && control.CatalogRevision == startup.ExpectedCatalogRevision
        && control.DefinitionRevision == startup.ExpectedDefinitionRevision;

    /// <summary>
    /// A session save must belong to a different session than the control's current one. When
    /// control is inactive, the mechanic may not create, and no work item may have an assigned
    /// operator or any allowed action.
    /// </summary>
    public static bool ValidSnapshot(PhysicalMechanicSnapshot? value) =>
        value is { } snapshot && PhysicalControlValidation.ValidSnapshot(snapshot.Control)
            && snapshot.Mechanic is { } mechanic
            && SimulationMechanicValidation.IsValid(
                mechanic,
                snapshot.Control.SessionId,
                snapshot.Control.Trains.Any(train => train.TrainId == mechanic.TrainId))
            && mechanic.SessionId == snapshot.Control.SessionId
            && (snapshot.Control.SessionSave is not { } save || save.SessionId != snapshot.Control.SessionId)
            && (snapshot.Control.Active ? true : !mechanic.CanCreate && snapshot.Mechanic.Work.All(
                work => !work.AssignedOperatorId.HasValue && work.AllowedActions.IsEmpty));

    public static bool Matches(PhysicalMechanicResult? result,
        PhysicalMechanicRequest request, string path, Guid? actor = null,
        PhysicalMechanicSnapshot? previous = null)
    {
        // Both protocol and local request checks must pass. Success must pair with no error
        // message, and failure must pair with a valid reason.
        if (!PhysicalMechanicProtocol.ValidRequest(request, path)
            || !ValidRequest(request, path) || result is null
            || (result.Success ? result.ErrorMessage is not null :
                !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
            return false;
        var snapshot = result.Mechanic;
        // A missing mechanic snapshot is acceptable only for a failed result.
        if (snapshot is null) return !result.Success;
        // With a same-session previous snapshot, the train must not change, and mechanic revision,
        // saved revision and control revision may not decrease; for example, saved revision 3
        // followed by 2 is rejected. Across a session change, all work must be "active".
        if (!ValidSnapshot(snapshot) || !SameScope(snapshot.Control, request.Startup)
            || snapshot.Mechanic.TrainId != request.TrainId
            || snapshot.Mechanic.SessionId != request.Startup.ExpectedSessionId
            || snapshot.Control.SessionId != request.Startup.ExpectedSessionId
            || !PhysicalControlValidation.Matches(
                new PhysicalControlResult(true, snapshot.Control, null),
                new PhysicalControlRequest(request.Startup, null, null, null, true, false),
                "/api/v1/organization-files/physical-control/read")
            || !PhysicalControlValidation.SessionSaveFollows(snapshot.Control,
                previous?.Control, "/api/v1/organization-files/physical-control/read")
            || previous is not null
            && previous.Control.OrganizationId != snapshot.Control.OrganizationId
            || previous is not null
            && previous.Control.SessionId == snapshot.Control.SessionId
            && (previous.Mechanic.TrainId != snapshot.Mechanic.TrainId
                || snapshot.Mechanic.Revision < previous.Mechanic.Revision
                || snapshot.Mechanic.SavedRevision < previous.Mechanic.SavedRevision
                || snapshot.Control.Revision < previous.Control.Revision)
            || previous is not null
            && previous.Control.SessionId != snapshot.Control.SessionId
            && snapshot.Mechanic.Work.Any(work => work.Status != "active"))
            return false;
        // Successful commands are further checked against the mechanic ledger. Command is non-null
        // here because only the command path reaches this call.
        return !result.Success || path == "/api/v1/organization-files/physical-mechanic/read"
            || SimulationMechanicValidation.MatchesLedger(snapshot.Mechanic,
                request.Command!, actor, previous?.Mechanic);
    }
}

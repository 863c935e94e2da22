/*
 * Decides whether a physical-inspection request is well formed and whether a returned result
 * plausibly answers it. ValidRequest checks the request against the endpoint path, and SameScope
 * ties a control snapshot to the startup request that scoped it. ValidSnapshot checks that the
 * inspection and its control snapshot agree with each other. Matches chains these checks, adds a
 * success/error consistency test and optional comparison with a previous snapshot, and for
 * commands ends with the inspection ledger check. All members are stateless predicates.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalInspectionValidation
{
    /// <summary>
    /// On the read path the request must carry no command. On the command path it needs a valid,
    /// non-read command for the same train and for the session the startup expects. Any other path
    /// is rejected. The embedded startup is always validated against the startup-read path,
    /// whichever inspection path is given.
    /// </summary>
    public static bool ValidRequest(PhysicalInspectionRequest? request, string path) =>
        request?.Startup is { } startup
            && startup.ExpectedSessionId.HasValue
            && PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read")
            && request.TrainId != default
            && (path == "/api/v1/organization-files/physical-inspection/read"
                ? request.Command is null
                : path == "/api/v1/organization-files/physical-inspection/command"
                    && request.Command is { } command
                    && SimulationInspectionProtocol.ValidCommand(command)
                    && command.Action != "read"
                    && command.TrainId == request.TrainId
                    && startup.ExpectedSessionId.HasValue
                    && command.SessionId == startup.ExpectedSessionId.Value);

    /// <summary>
    /// Every scope field must equal the startup's expectation. A startup without an expected
    /// session never matches, even if the other fields agree.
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
    /// A session save is accepted only when it belongs to a different session than the control's
    /// current one. While control is not active, no inspection work may have an assigned operator.
    /// </summary>
    public static bool ValidSnapshot(PhysicalInspectionSnapshot? value) =>
        value is { } snapshot && PhysicalControlValidation.ValidSnapshot(snapshot.Control)
            && snapshot.Inspection is { } inspection
            && SimulationInspectionValidation.IsValid(
                inspection,
                snapshot.Control.SessionId,
                snapshot.Control.Trains.Any(train => train.TrainId == inspection.TrainId))
            && inspection.SessionId == snapshot.Control.SessionId
            && (snapshot.Control.SessionSave is not { } save || save.SessionId != snapshot.Control.SessionId)
            && (snapshot.Control.Active || snapshot.Inspection.Work.All(
                work => !work.AssignedOperatorId.HasValue));

    /// <summary>
    /// Returns false at the first failed check. The actor and previous arguments only feed the
    /// session-save, revision and ledger comparisons.
    /// </summary>
    public static bool Matches(PhysicalInspectionResult? result,
        PhysicalInspectionRequest request, string path, Guid? actor = null,
        PhysicalInspectionSnapshot? previous = null)
    {
        // A success must have a null error message, and a failure must carry a reason that the
        // startup reason check accepts.
        if (!PhysicalInspectionProtocol.ValidRequest(request, path)
            || !ValidRequest(request, path) || result is null
            || (result.Success ? result.ErrorMessage is not null :
                !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
            return false;
        var snapshot = result.Inspection;
        // A failure may omit the snapshot, but a success with no snapshot is rejected.
        if (snapshot is null) return !result.Success;
        // The embedded control snapshot is revalidated as though it came from a successful control
        // read. With a previous snapshot from the same session, the train must not change and no
        // revision may go backwards; for example, previous inspection revision 5 followed by 4
        // fails. If the session changed, every work item must have status "active".
        if (!ValidSnapshot(snapshot) || !SameScope(snapshot.Control, request.Startup)
            || snapshot.Inspection.TrainId != request.TrainId
            || snapshot.Inspection.SessionId !=
                request.Startup.ExpectedSessionId
            || snapshot.Control.SessionId !=
                request.Startup.ExpectedSessionId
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
            && (previous.Inspection.TrainId != snapshot.Inspection.TrainId
                || snapshot.Inspection.Revision < previous.Inspection.Revision
                || snapshot.Inspection.SavedRevision <
                    previous.Inspection.SavedRevision
                || snapshot.Control.Revision < previous.Control.Revision)
            || previous is not null
            && previous.Control.SessionId != snapshot.Control.SessionId
            && snapshot.Inspection.Work.Any(work => work.Status != "active"))
            return false;
        // Failures and reads stop here. A successful command must also agree with the ledger. The
        // null-forgiving Command holds because ValidRequest required a command on the only other
        // accepted path.
        return !result.Success || path == "/api/v1/organization-files/physical-inspection/read"
            || SimulationInspectionValidation.MatchesLedger(snapshot.Inspection,
                request.Command!, actor, previous?.Inspection);
    }
}

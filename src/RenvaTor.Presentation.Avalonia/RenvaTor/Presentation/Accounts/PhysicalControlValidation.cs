/*
 * Checks physical-control requests, server snapshots and command results before the presentation
 * relies on them, using only pure static predicates with no shared state. SnapshotFault walks a
 * snapshot in a fixed order and returns the first fault code, delegating each train row to
 * TrainFault and its nested position, restricted and calibration checks. Matches ties a result to
 * the request that produced it. It first validates the request and snapshot, then uses
 * SessionSaveFollows, AcknowledgesSessionSave and OpensNewPhysicalSession to compare session-save
 * state against the previous snapshot, and finally checks the path-specific receipt fields.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalControlValidation
{
    /// <summary>
    /// Despite its name, this also caps train, section, block, end and target names, as well as
    /// remote revision strings.
    /// </summary>
    private const int MaximumRemoteRevisionLength = 512;

    /// <summary>Validates a request and its optional person-attributed role terminals.</summary>
    public static bool ValidRequest(PhysicalControlRequest request, string path)
    {
        // The base protocol check runs first, so the rules below only add role-terminal
        // constraints on top of it.
        if (!PhysicalControlProtocol.ValidRequest(request, path)) return false;
        // A hostler terminal counts only when both job id and generation are present and valid;
        // one without the other makes both flags false and is rejected on the next check.
        var physicalAction = Paired(request.HostlerJobId, request.HostlerAssignmentGeneration);
        var automaticAction = request.HostlerJobId == null && request.HostlerAssignmentGeneration == null;
        if (!physicalAction && !automaticAction) return false;
        // A request attributed to a hostler may not also carry any engineer field.
        if (physicalAction && (request.EngineerJobId != null || request.EngineerAssignmentGeneration != null)) return false;
        // Hostler fields are allowed only on drive and function; every other route must be
        // automatic, so a claim-train request with a hostler pair returns false.
        var hostlerRoute = path == "/api/v1/organization-files/physical-control/drive"
            || path == "/api/v1/organization-files/physical-control/function";
        return hostlerRoute || automaticAction;
    }

    /// <summary>
    /// The generation must lie strictly between 0 and long.MaxValue, so 0 and long.MaxValue both
    /// fail, as does an empty id.
    /// </summary>
    private static bool Paired(Guid? id, long? generation) =>
        id is { } receiver && receiver != Guid.Empty && generation is > 0 and < long.MaxValue;

    /// <summary>
    /// A null reason is acceptable; any other value must pass the startup reason rule.
    /// </summary>
    private static bool Reason(string value) => value is null || PhysicalStartupValidation.ValidReason(value);

    /// <summary>
    /// Speed steps are accepted from 0 through 128 inclusive.
    /// </summary>
    private static bool Step(int step) => step is >= 0 and <= 128;

    /// <summary>
    /// Dispatch statuses on train rows may also be safety-stop statuses, whereas command receipts
    /// use CommandStatus below, which accepts only the three plain outcomes.
    /// </summary>
    private static bool Status(string? status) =>
        status is "accepted" or "refused" or "uncertain" || PhysicalControlProtocol.IsSafetyStopStatus(status);

    private static bool CommandStatus(string? status) => status is "accepted" or "refused" or "uncertain";

    /// <summary>Validates an optional in-memory consequential-safety sentence and origin.</summary>
    public static bool ValidSafetyNotice(PhysicalControlSafetyNotice? value)
    {
        // The notice is optional, so absence is valid.
        if (value is null) return true;
        // Text must be 1 to 480 characters with no surrounding whitespace or control characters,
        // and at least one of Throttle or Dispatcher must be set.
        return value.Text is { Length: > 0 and <= 480 } text
            && text.Trim().Length == text.Length
            && !text.Any(char.IsControl)
            && value.Cause is { Length: > 0 } cause
            && Reason(cause)
            && value.Severity is "alert" or "notice"
            && value.StopKind is "service" or "emergency"
            && (value.Throttle || value.Dispatcher)
            && value.AtUtc != default
            && value.Sequence > 0;
    }

    /// <summary>
    /// Same shape as notice text, but limited to 512 characters: non-empty, no control characters,
    /// no leading or trailing whitespace.
    /// </summary>
    private static bool RemoteRevision(string? value) =>
        value is { Length: > 0 and <= MaximumRemoteRevisionLength } && !value.Any(char.IsControl)
        && value.Trim().Length == value.Length;

    /// <summary>Validates optional session-save state; a pending upload carries no remote revision.</summary>
    public static bool ValidSessionSave(PhysicalSessionSaveSnapshot? value)
    {
        if (value is null) return true;
        // StateRevision must be at least 1 and below long.MaxValue, the session id must be set,
        // and the reason must be null or valid.
        if (value.SessionId == Guid.Empty || value.StateRevision is < 1 or long.MaxValue || !Reason(value.Reason)) return false;
        // A pending upload must not yet have a remote revision, an uploaded save must have a valid
        // one, and any other status is rejected.
        if (value.Status == "pending-upload") return value.RemoteRevision is null;
        return value.Status == "uploaded" && RemoteRevision(value.RemoteRevision);
    }

    /// <summary>Whether <paramref name="current"/> keeps or advances the upload outcome acknowledged by <paramref name="previous"/>.</summary>
    public static bool AcknowledgesSessionSave(PhysicalSessionSaveSnapshot? current, PhysicalSessionSaveSnapshot? previous)
    {
        // Both sides are validated first, with null counting as valid.
        if (!ValidSessionSave(current) || !ValidSessionSave(previous)) return false;
        // If nothing was acknowledged before, any valid current state, including null,
        // acknowledges it.
        if (previous is null) return true;
        // Dropping a save that was previously present does not acknowledge it.
        if (current is null) return false;
        if (current.SessionId != previous.SessionId || current.StateRevision != previous.StateRevision) return false;
        // A pending previous save may be kept pending or become uploaded with any revision; an
        // uploaded one must stay uploaded with the identical remote revision, so uploaded "r1"
        // followed by pending returns false.
        return previous.Status != "uploaded"
            || current.Status == "uploaded" && current.RemoteRevision == previous.RemoteRevision;
    }

    /// <summary>Whether a successful start was followed by new unacknowledged state associated with the new session.</summary>
    public static bool SessionSaveFollows(PhysicalControlSnapshot current, PhysicalControlSnapshot? previous, string path)
    {
        // A null current snapshot never follows.
        if (current is null || !ValidSessionSave(current.SessionSave)) return false;
        if (previous is null) return true;
        if (!ValidSessionSave(previous.SessionSave)) return false;
        // Keeping or advancing the same save is enough; only a replaced save needs the
        // session-opening rule below.
        if (AcknowledgesSessionSave(current.SessionSave, previous.SessionSave)) return true;
        if (!OpensNewPhysicalSession(current, previous, path)) return false;
        // On the start path OpensNewPhysicalSession already requires a null save, so this returns
        // true there.
        if (current.SessionSave is null) return true;
        // Reaching this point means previous held a save, since a null previous is acknowledged
        // above. The new save must be pending, belong to a different session, and have a state
        // revision no lower than before: session A revision 5 replaced by pending session B
        // revision 5 passes, but B revision 4 fails.
        return current.SessionSave.Status == "pending-upload"
            && previous.SessionSave is { } replaced
            && current.SessionSave.StateRevision >= replaced.StateRevision
            && current.SessionSave.SessionId != replaced.SessionId;
    }

    /// <summary>True only for a start or an accepted train claim that advanced the revision within the same live session.</summary>
    public static bool OpensNewPhysicalSession(PhysicalControlSnapshot current, PhysicalControlSnapshot previous, string path)
    {
        // Every scope id and catalog or definition revision must be unchanged, the session must be
        // active, and the revision must not decrease.
        if (current.MountId != previous.MountId || current.OrganizationId != previous.OrganizationId ||
            current.LayoutId != previous.LayoutId || current.RuntimeId != previous.RuntimeId ||
            current.SessionId != previous.SessionId || current.CatalogRevision != previous.CatalogRevision ||
            current.DefinitionRevision != previous.DefinitionRevision || !current.Active || current.Revision < previous.Revision)
            return false;
        // A start opens a session only when the resulting snapshot carries no session save yet.
        if (path == "/api/v1/organization-files/physical-operations/start") return current.SessionSave is null;
        // Otherwise the revision must strictly increase and the last command must be an accepted
        // claim-train, seen either on the claim path itself or on one of the two read paths.
        return current.Revision > previous.Revision && current.LastCommand is
        {
            Action: "claim-train",
            Status: "accepted"
        } && path is "/api/v1/organization-files/physical-control/claim-train"
            or "/api/v1/organization-files/physical-control/read"
            or "/api/v1/organization-files/physical-operations/read";
    }

    /// <summary>True when the read carries its scope and authority fields coherently.</summary>
    public static bool ValidSnapshot(PhysicalControlSnapshot? value) => SnapshotFault(value) is null;

    /// <summary>Returns the first authority-boundary fault without disclosing values or request data.</summary>
    public static string? SnapshotFault(PhysicalControlSnapshot? value)
    {
        // Checks run in a fixed order and return the first failing code, so tests and callers see
        // one stable code per snapshot; codes are fixed strings and never echo values.
        if (value is null) return "snapshot";
        if (value.MountId == Guid.Empty || value.OrganizationId == Guid.Empty || value.LayoutId == Guid.Empty ||
            value.RuntimeId == Guid.Empty || value.SessionId == Guid.Empty || value.CatalogRevision <= 0 ||
            value.DefinitionRevision <= 0 || value.Revision <= 0)
            return "scope";
        if (!RuleNotificationValidation.MatchesScope(value.RuleNotifications, value.MountId,
            value.OrganizationId, value.LayoutId, value.SessionId)) return "rule_notifications";
        if (!Reason(value.HoldReason) || !Reason(value.Reason)) return "reason";
        if (!ValidSessionSave(value.SessionSave)) return "session_save";
        // An inactive session must always report output held.
        if (!value.Active && !value.OutputHeld) return "output_held";
        // An end report must be valid and may appear only once the session is inactive.
        if (!PhysicalSessionEndProtocol.Valid(value.EndReport) || (value.Active && value.EndReport is not null)) return "end_report";
        // This check must precede every list access, because touching a default ImmutableArray
        // throws.
        if (value.Trains.IsDefault || value.TrackSections.IsDefault || value.MeasuredBlocks.IsDefault)
            return "lists";
        if (!StepConfirmationValidation.Valid(value.StepConfirmations)) return "step_confirmations";
        // Each of the three lists is capped at 500 rows.
        if (value.Trains.Length > 500) return "trains.count";
        if (value.TrackSections.Length > 500) return "track_sections.count";
        if (value.MeasuredBlocks.Length > 500) return "measured_blocks.count";
        // A catalog reason is allowed only as the capacity code and only when all three lists are
        // empty.
        if (value.CatalogReason is not null && (value.CatalogReason != "physical_control_catalog_capacity" ||
            !(value.Trains.IsEmpty && value.TrackSections.IsEmpty && value.MeasuredBlocks.IsEmpty)))
            return "catalog_reason";
        // The first train fault is returned with a "trains." prefix, for example
        // "trains.speed_step".
        if (value.Trains.Select(TrainFault).FirstOrDefault(found => found is not null) is { } trainFault)
            return $"trains.{trainFault}";
        if (value.TrackSections.Any(row => row is null || row.EdgeId == Guid.Empty ||
            row.StartName is null or { Length: > MaximumRemoteRevisionLength } ||
            row.EndName is null or { Length: > MaximumRemoteRevisionLength } ||
            !double.IsFinite(row.LengthMm) || row.LengthMm <= 0)) return "track_sections.row";
        // A measured block needs a positive finite length, and an unmeasured one must report
        // exactly 0.
        if (value.MeasuredBlocks.Any(row => row is null || row.BlockId == Guid.Empty || row.Name is null or { Length: > MaximumRemoteRevisionLength } ||
            !double.IsFinite(row.LengthMm) || (row.Measured ?
                row.LengthMm <= 0 :
                row.LengthMm != 0))) return "measured_blocks.row";
        // Null rows were already rejected above, so Ends can be read safely; each block needs 1 to
        // 500 ends with distinct, non-empty connection ids.
        if (value.MeasuredBlocks.Any(row => row.Ends.IsDefaultOrEmpty || row.Ends.Length > 500 || row.Ends.Any(end => end is null ||
            end.ConnectionId == Guid.Empty || end.Name is null or { Length: > MaximumRemoteRevisionLength }) || row.Ends.Select(end => end.ConnectionId).Distinct().Count() != row.Ends.Length))
            return "measured_blocks.ends";
        // Null rows are already excluded, so ids can be read safely; any repeated id fails the
        // count comparison.
        if (value.Trains.Select(row => row.TrainId).Distinct().Count() != value.Trains.Length) return "trains.duplicate";
        if (value.TrackSections.Select(row => row.EdgeId).Distinct().Count() != value.TrackSections.Length) return "track_sections.duplicate";
        if (value.MeasuredBlocks.Select(row => row.BlockId).Distinct().Count() != value.MeasuredBlocks.Length) return "measured_blocks.duplicate";
        // A known position must point at a listed block, fit within its length (offset 1200 fails
        // on a 1000 mm block), and enter through one of that block's ends.
        if (value.Trains.Any(row => row.KnownPosition is { } known && !value.MeasuredBlocks.Any(block =>
            block.BlockId == known.BlockId && known.OffsetMm <= block.LengthMm && known.FromFacedEndMm <= block.LengthMm &&
            block.Ends.Any(end => end.ConnectionId == known.BlockEntryEdgeId)))) return "trains.known_position_block";
        // A block position must fit within a listed block and enter through one of its ends, while
        // an edge position must fit within a listed track section.
        if (value.Trains.Any(row => row.Position is { } position && (position.BlockId is { } blockId
            ? !value.MeasuredBlocks.Any(block => block.BlockId == blockId && position.OffsetMm <= block.LengthMm &&
                block.Ends.Any(end => position.BlockEntryEdgeId is { } edge && end.ConnectionId == edge))
            : !value.TrackSections.Any(edge => edge.EdgeId == position.EdgeId &&
                position.OffsetMm <= edge.LengthMm))))
            return "trains.position_track";
        // A receipt needs non-empty ids, a known action, at most one role terminal, role fields
        // only on drive or function, valid steps, and a function number from 0 to 28 when one is
        // present.
        if (value.LastCommand is { } c && (c.CommandId == Guid.Empty || c.OperatorId == Guid.Empty ||
            c.TrainId == Guid.Empty ||
            c.Action is not ("claim-train" or "drive" or "function"
                or "stop-all" or "stop-train" or "end"
                or "report-restricted") ||
            !ValidRestrictedReceipt(c) ||
            !RoleReceipt(c.EngineerJobId, c.EngineerAssignmentGeneration, c.Action) ||
            !RoleReceipt(c.HostlerJobId, c.HostlerAssignmentGeneration, c.Action) ||
            (c.EngineerJobId is not null && c.HostlerJobId is not null) || !CommandStatus(c.Status) || !Reason(c.Reason) ||
            c.RequestedSpeedStep is { } requested && !Step(requested) ||
            c.AppliedSpeedStep is { } applied && !Step(applied) ||
            c.Function is < 0 or > 28))
            return "last_command";
        return null;
    }
    /// <summary>
    /// Codes come back in a fixed order; a null row reports "null".
    /// </summary>
    private static string? TrainFault(PhysicalControlTrain row)
    {
        if (row is null) return "null";
        if (row.TrainId == Guid.Empty) return "id";
        if (row.Name is null or { Length: > MaximumRemoteRevisionLength }) return "name";
        if (row.ControllerUserId == Guid.Empty) return "controller";
        if (row.CurrentBlockId == Guid.Empty) return "current_block";
        if (!Step(row.RequestedSpeedStep) || !Step(row.AppliedSpeedStep)) return "speed_step";
        // "none" is accepted in addition to the statuses allowed by Status.
        if (((row.LastDispatchStatus != "none" && !Status(row.LastDispatchStatus)) || !Reason(row.LastDispatchReason)))
            return "last_dispatch";
        if (!ValidSafetyNotice(row.SafetyNotice)) return "safety_notice";
        if (!ValidKnownPosition(row)) return "known_position";
        if (!TrainSymbolProtocol.IsValid(row.Symbol)) return "symbol";
        if (!TrainTagProtocol.IsValid(row.Tag)) return "tag";
        // A tag must carry exactly one mark, and that mark must lie on the train's current block.
        if (row.Tag is { } tag && (tag.Marks.Length != 1 || tag.Marks[0].BlockId != row.CurrentBlockId)) return "tag_marks";
        if (!TrainLapProtocol.ValidObservation(row.Lap)) return "lap";
        // When present, the decoder car list must hold 1 to 64 non-empty names, each at most 512
        // characters.
        if (row.FunctionDecoderCars is { } decoders && (decoders.IsDefaultOrEmpty || decoders.Length > 64 ||
            decoders.Any(car => car is not { Length: > 0 and <= MaximumRemoteRevisionLength }))) return "function_decoder_cars";
        if (!ValidDynamicCalibration(row.DynamicCalibration)) return "dynamic_calibration";
        if (!ValidRestrictedTrain(row)) return "restricted";
        if (!CivilSpeedValidation.ValidPhysical(row.CivilSpeed)) return "civil_speed";
        if (!TurnoutSpeedValidation.Valid(row.TurnoutSpeed)) return "turnout_speed";
        // A position needs a consistent block or edge identity, a finite non-negative offset, a
        // set timestamp and one of four sources.
        if (row.Position is { } position && (!ValidPositionIdentity(position) || !double.IsFinite(position.OffsetMm) ||
            position.OffsetMm < 0 || position.UpdatedAtUtc == default ||
            position.Source is not ("operator-report"
                or "dead-reckoning-estimate"
                or "detector-anchor" or "detector-measured-reference")))
            return "position";
        return null;
    }

    /// <summary>
    /// A known position must sit on the train's current block, with finite non-negative offsets and
    /// any face names well formed.
    /// </summary>
    private static bool ValidKnownPosition(PhysicalControlTrain row)
    {
        if (row.KnownPosition is not { } position) return true;
        return position.BlockId != Guid.Empty && position.BlockId == row.CurrentBlockId
            && position.BlockEntryEdgeId != Guid.Empty && double.IsFinite(position.OffsetMm)
            && position.OffsetMm >= 0 && double.IsFinite(position.FromFacedEndMm) && position.FromFacedEndMm >= 0
            && PhysicalControlKnownPositionProtocol.IsSource(position.Source)
            && (position.FacedEndDirection is null || BlockEndProtocol.IsDirection(position.FacedEndDirection))
            && KnownName(position.FacedEndName) && KnownName(position.BehindEndName);
    }

    /// <summary>
    /// A null name is allowed; otherwise it follows the same trimmed, control-free, 512-character
    /// rule as remote revisions.
    /// </summary>
    private static bool KnownName(string? value) =>
        value is null || value is { Length: > 0 and <= MaximumRemoteRevisionLength } && value.Trim().Length == value.Length
        && !value.Any(char.IsControl);

    /// <summary>
    /// A block position must leave EdgeId empty and give an entry edge. An edge position must give
    /// EdgeId, have no entry edge, and must not be awaiting block entry.
    /// </summary>
    private static bool ValidPositionIdentity(PhysicalControlPosition value) =>
        value.BlockId is { } blockId
            ? blockId != Guid.Empty && value.EdgeId == Guid.Empty
                && value.BlockEntryEdgeId is { } edge && edge != Guid.Empty
            : value.EdgeId != Guid.Empty && value.BlockEntryEdgeId is null &&
                !value.AwaitingBlockEntry;

    /// <summary>True when <paramref name="value"/> is absent or a valid dynamic measurement observation.</summary>
    public static bool ValidDynamicCalibration(PhysicalDynamicCalibrationObservation? value) =>
        value is null || (value.MeasurementCount is >= 1 and < long.MaxValue &&
            value.Source == "dynamic-measurement" &&
            value.LastSpeedMmPerSec is { } speed && double.IsFinite(speed) && speed > 0 &&
            (value.Reason is null || Reason(value.Reason)));

    /// <summary>
    /// Absent role fields are always fine; present ones must be paired and appear only on drive or
    /// function.
    /// </summary>
    private static bool RoleReceipt(Guid? id, long? generation, string action)
    {
        if (id is null && generation is null) return true;
        return action is "drive" or "function" && Paired(id, generation);
    }

    /// <summary>True when the result belongs to the known request and refuses a replayed identical command.</summary>
    public static bool Matches(PhysicalControlResult result, PhysicalControlRequest request, string path, Guid? operatorId = null,
        PhysicalControlSnapshot? previous = null)
    {
        // A successful result must not carry an error message, and a failed one must carry a valid
        // reason.
        if (!ValidRequest(request, path) || result is null || (result.Success && result.ErrorMessage is not null)
            || (!result.Success && !PhysicalStartupValidation.ValidReason(result.ErrorMessage))) return false;
        // A missing snapshot is acceptable only for a failure or a plain read.
        if (result.Control is not { } control)
            return !result.Success || path == "/api/v1/organization-files/physical-control/read";
        var expected = request.Startup;
        // The snapshot must match the scope the request's startup expected, and its session save
        // must follow the previous snapshot's.
        if (!ValidSnapshot(control) || control.MountId != expected.MountId || control.LayoutId != expected.LayoutId ||
            control.RuntimeId != expected.ExpectedRuntimeId || control.SessionId != expected.ExpectedSessionId ||
            control.CatalogRevision != expected.ExpectedCatalogRevision || control.DefinitionRevision != expected.ExpectedDefinitionRevision
            || !SessionSaveFollows(control, previous, path))
            return false;
        // Failures and reads need no receipt check once scope and save state agree.
        if (!result.Success || path == "/api/v1/organization-files/physical-control/read") return true;
        // Lap paths are judged by the train's lap observation rather than by the command receipt.
        if (TrainLapProtocol.IsPhysicalPath(path))
        {
            var row = control.Trains.FirstOrDefault(row => row.TrainId == request.TrainId);
            if (row is null) return false;
            var expectedAction = TrainLapProtocol.ActionOf(path);
            return expectedAction switch
            {
                "lap-start" => row.Lap is
                {
                    // A lap start must show zero laps, no timing, and a start block equal to the
                    // current block; a reset shows zero laps; any other lap action clears the lap.
                    Laps: 0, LastLapMilliseconds: null, BlockId: { } started
                } && started == row.CurrentBlockId,
                "lap-reset" => row.Lap is { Laps: 0, LastLapMilliseconds: null },
                _ => row.Lap is null
            };
        }
        var receipt = control.LastCommand;
        // The receipt must be an accepted command for this action and train. The operator is
        // checked only off safety paths and only when supplied. Against a previous snapshot, the
        // same session and organization must show a strictly higher revision and a new command id,
        // which refuses a replayed command.
        if (receipt is not { Status: "accepted" } || receipt.Action != PhysicalControlProtocol.Action(path) ||
            receipt.TrainId != request.TrainId || (!PhysicalControlProtocol.IsSafety(path) &&
            operatorId is { } actor && receipt.OperatorId != actor) ||
            previous is { } prior && (prior.SessionId != control.SessionId ||
              prior.OrganizationId != control.OrganizationId || control.Revision <= prior.Revision ||
              prior.LastCommand?.CommandId == receipt.CommandId))
            return false;
        // The train may be missing, so each branch below checks for null before use.
        var train = control.Trains.FirstOrDefault(row => row.TrainId == request.TrainId);
        if (path == "/api/v1/organization-files/physical-control/report-restricted")
            return control.Active && train is not null && receipt.RestrictedReport == request.RestrictedReport;
        // A claim must leave the train controlled by the receipt's operator, at an
        // operator-reported position matching the request's block or edge, offset and facing, with
        // no speed or function fields on the receipt.
        if (path == "/api/v1/organization-files/physical-control/claim-train")
            return control.Active && train is not null && train.ControllerUserId == receipt.OperatorId &&
                train.Position is { Source: "operator-report" } position &&
                (request.BlockId is { } block
                    ? position.EdgeId == Guid.Empty && position.BlockId == block &&
                        position.BlockEntryEdgeId == request.BlockEntryEdgeId && train.CurrentBlockId == block &&
                        !position.AwaitingBlockEntry
                    : position.BlockId == null && position.EdgeId == request.EdgeId) &&
                    position.OffsetMm == request.OffsetMm && position.FacingIncreasing == request.FacingIncreasing &&
                    receipt.RequestedSpeedStep is null && receipt.AppliedSpeedStep is null && receipt.Function is null &&
                    receipt.FunctionOn is null;
        // For requested steps 0 or 1 the applied step must match exactly; above that it may be
        // lower, so 10 requested with 6 applied passes, but 1 requested with 0 applied fails.
        if (path == "/api/v1/organization-files/physical-control/drive")
            return control.Active && train is not null && train.ControllerUserId == receipt.OperatorId && receipt.EngineerJobId == request.EngineerJobId &&
                receipt.EngineerAssignmentGeneration == request.EngineerAssignmentGeneration &&
                receipt.HostlerJobId == request.HostlerJobId &&
                receipt.HostlerAssignmentGeneration == request.HostlerAssignmentGeneration &&
                receipt.RequestedSpeedStep == request.SpeedStep && receipt.AppliedSpeedStep is { } applied &&
                (request.SpeedStep < 2 ? applied == request.SpeedStep : applied <= request.SpeedStep) && receipt.Forward == request.Forward &&
                receipt.Function is null && receipt.FunctionOn is null;
        // A function receipt must echo the function, its on state and all role fields, and carry
        // no speed steps.
        if (path == "/api/v1/organization-files/physical-control/function")
            return control.Active && train is not null && train.ControllerUserId == receipt.OperatorId && receipt.Function == request.Function &&
                receipt.FunctionOn == request.FunctionOn &&
                receipt.RequestedSpeedStep is null && receipt.AppliedSpeedStep is null &&
                receipt.EngineerJobId == request.EngineerJobId &&
                receipt.EngineerAssignmentGeneration == request.EngineerAssignmentGeneration &&
                receipt.HostlerJobId == request.HostlerJobId &&
                receipt.HostlerAssignmentGeneration == request.HostlerAssignmentGeneration;
        // The remaining paths carry no function fields. Stop-train needs the train at step 1 or
        // lower, and stop-all needs output held with every train at step 1 or lower. End needs an
        // inactive session with output held, and any train still moving must be named by the end
        // report, whose reason reflects whether items were not released.
        return receipt is not { Function: not null } && receipt is not { FunctionOn: not null } &&
            (path != "/api/v1/organization-files/physical-control/end" || !control.Active && control.OutputHeld) &&
            (path != "/api/v1/organization-files/physical-control/stop-train" || train is not null && train.AppliedSpeedStep <= 1) &&
            (path != "/api/v1/organization-files/physical-control/stop-all" || control.OutputHeld) &&
            (path != "/api/v1/organization-files/physical-control/stop-all" || control.Trains.All(row => row.AppliedSpeedStep <= 1)) &&
            (path != "/api/v1/organization-files/physical-control/end" || (control.EndReport is not { } ended
                ? control.Trains.All(row => row.AppliedSpeedStep <= 1)
                : control.Trains.All(row => row.AppliedSpeedStep <= 1 || PhysicalSessionEndProtocol.Names(ended, row.TrainId)) &&
                    receipt.Reason == (ended.NotReleased.IsEmpty ? null : "end_completed_with_items_not_released")));
    }

    /// <summary>
    /// The current restricted snapshot and every encounter row must each validate.
    /// </summary>
    private static bool ValidRestrictedTrain(PhysicalControlTrain train)
    {
        if (!ValidRestricted(train.Restricted)) return false;
        // Because && binds tighter than ||, a default or empty list passes outright. Otherwise it
        // needs at most 500 valid rows with distinct encounter ids, and, when one is set, a row
        // equal to the current restricted snapshot.
        return train.RestrictedEncounters.IsDefaultOrEmpty || train.RestrictedEncounters.Length <= 500
            && train.RestrictedEncounters.All(row => row is not null && ValidRestricted(row))
            && train.RestrictedEncounters.Select(row => row.EncounterId).Distinct().Count() == train.RestrictedEncounters.Length
            && (train.Restricted is null || train.RestrictedEncounters.Any(row => SameRestricted(row, train.Restricted)));
    }

    /// <summary>
    /// Citations are compared element by element with ordinal comparison. The rest of the record is
    /// then compared with citations swapped in, because ImmutableArray equality compares array
    /// references, not contents.
    /// </summary>
    private static bool SameRestricted(PhysicalRestrictedSnapshot left, PhysicalRestrictedSnapshot right) =>
        left.SourceCitations.SequenceEqual(right.SourceCitations, StringComparer.Ordinal)
        && left with { SourceCitations = right.SourceCitations } == right;

    /// <summary>Validates field identity, geometry, report values, provenance, and Unicode-safe citations.</summary>
    public static bool ValidRestricted(PhysicalRestrictedSnapshot? value)
    {
        if (value is null) return true;
        // Ids must be set, the revision must be between 1 and long.MaxValue exclusive, any speed
        // must be non-negative, and each citation must be 1 to 4096 characters with no control
        // characters.
        return value.EncounterId != Guid.Empty && value.Revision is > 0 and < long.MaxValue &&
            value.SignalId != Guid.Empty && value.BlockId != Guid.Empty &&
            value.TargetTrainId != Guid.Empty &&
            value.TargetName is { Length: > 0 and <= MaximumRemoteRevisionLength } &&
            !value.TargetName.Any(char.IsControl) &&
            value.Stage is "approach" or "passed" &&
            value.MaximumSpeedMph is null or >= 0m && RestrictedDistance(value.DistanceToTargetMm) &&
            RestrictedDistance(value.ProjectedStoppingDistanceMm) &&
            RestrictedDistance(value.RemainingVisibleDistanceMm) &&
            RestrictedEvidence(value.StopEvidenceKind, value.StopReportedBy, value.StopReportedAtUtc) &&
            RestrictedEvidence(value.VisibilityEvidenceKind, value.VisibilityReportedBy, value.VisibilityReportedAtUtc) &&
            !value.SourceCitations.IsDefault && value.SourceCitations.Length <= 500 &&
            value.SourceCitations.All(citation => citation is { Length: > 0 and <= 4096 } &&
                !citation.Any(char.IsControl)) && Reason(value.Reason);
    }

    /// <summary>
    /// A distance may be absent, but when present it must be finite and non-negative.
    /// </summary>
    private static bool RestrictedDistance(double? value) => value is null || double.IsFinite(value.Value) && value >= 0;

    /// <summary>
    /// An evidence kind must be "human-report" with a non-empty reporter and a set time; with no
    /// kind, reporter and time must both be absent.
    /// </summary>
    private static bool RestrictedEvidence(string? kind, Guid? reporter, DateTimeOffset? atUtc) =>
        kind is not null ? kind == "human-report" && reporter is not null && reporter != Guid.Empty && atUtc is { } reported && reported != default :
        reporter is null && atUtc is null;
    /// <summary>
    /// A report-restricted receipt must carry a valid report and no drive or function fields, and
    /// every other action must carry no report.
    /// </summary>
    private static bool ValidRestrictedReceipt(PhysicalControlReceipt receipt) =>
        receipt.Action == "report-restricted" ? PhysicalControlProtocol.ValidRestrictedReport(receipt.RestrictedReport) &&
            receipt.RequestedSpeedStep is null && receipt.AppliedSpeedStep is null && receipt.Forward is null && receipt.Function is null && receipt.FunctionOn is null :
        receipt.RestrictedReport is null;
}

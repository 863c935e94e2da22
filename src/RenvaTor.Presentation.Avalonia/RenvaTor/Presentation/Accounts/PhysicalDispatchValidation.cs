/*
 * Checks physical dispatch snapshots and decides whether a server result is a believable answer to
 * the dispatch request that was sent. SnapshotFault walks a snapshot in a fixed order and returns
 * a short label for the first thing wrong, such as "routes.phase". RowFault adds the list name in
 * front of the per-row labels, and the Valid* helpers check whole lists. MatchFault runs
 * SnapshotFault, then compares the result with the request, the acting operator and an optional
 * previous snapshot, ending with a check specific to the path. ValidSnapshot and Matches reduce
 * these labels to booleans.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class PhysicalDispatchValidation
{
    /// <summary>
    /// A missing reason is acceptable; a present one must pass the startup reason rules.
    /// </summary>
    private static bool Reason(string? reason) => reason is null || PhysicalStartupValidation.ValidReason(reason);

    /// <summary>
    /// Null is rejected, while an empty string passes; only the upper bound of 512 characters is
    /// enforced.
    /// </summary>
    private static bool Name(string? name) => name is not null && name.Length <= 512;

    /// <summary>
    /// Only the two settled positions count here; "Unknown" and "Moving" fail, which is what the
    /// turnout "confirmed" rule depends on.
    /// </summary>
    private static bool Position(string? position) => position is "Normal" or "Reverse";

    /// <summary>
    /// Builds a canonical key for an identity that PhysicalDispatchProtocol.ValidIdentity accepts
    /// with its second argument true, and returns null for anything else. The GUID part is
    /// re-rendered in "D" form, so spellings that parse to the same GUID give the same key. A
    /// trailing "/2" is kept, so a point and its "/2" form stay distinct keys.
    /// </summary>
    private static string? PointKey(string? value)
    {
        if (PhysicalDispatchProtocol.ValidIdentity(value, true))
        {
            // value[..^2] removes the "/2" before parsing, and the suffix is then appended again
            // to the formatted GUID.
            return value!.EndsWith("/2", StringComparison.Ordinal)
                ? $"{Guid.Parse(value[..^2]):D}/2"
                : Guid.Parse(value).ToString("D");
        }

        return null;
    }

    public static bool SamePoint(string? left, string? right)
    {
        // Because an invalid left side yields null and the comparison fails, two invalid
        // identities never count as the same point, even when the strings are equal.
        var normalized = PointKey(left);
        return normalized is not null && normalized == PointKey(right);
    }

    public static bool ValidSnapshot(PhysicalDispatchSnapshot? value) =>
        SnapshotFault(value) is null;

    /// <summary>
    /// The first fault of a dispatch snapshot, named by the part that failed (for example
    /// "revision" or "routes.phase"), or null when the snapshot is well formed.
    /// </summary>
    private static string? SnapshotFault(PhysicalDispatchSnapshot? value)
    {
        // The checks run in this order and stop at the first failure, so a snapshot with several
        // problems reports only the earliest label.
        if (value is null)
            return "snapshot";
        if (!PhysicalControlValidation.ValidSnapshot(value.Control))
            return "control";
        if (value.Revision < 0 || value.SavedStateRevision < 0)
            return "revision";
        if (!Reason(value.Reason))
            return "reason";
        // Default arrays are caught here before any row list is enumerated, because enumerating a
        // default ImmutableArray throws.
        if (value.Routes.IsDefault || value.Turnouts.IsDefault || value.Signals.IsDefault
            || value.ManualRequests.IsDefault || value.ManualReports.IsDefault)
            return "lists";
        // Route, turnout and signal faults carry a list prefix, for example "turnouts.position".
        // The other five lists are checked as wholes and report only the list name, such as
        // "dark_holds".
        return RowFault("routes", value.Routes, row => RouteFault(row, value))
            ?? RowFault("turnouts", value.Turnouts, TurnoutFault)
            ?? RowFault("signals", value.Signals, SignalFault)
            ?? (!ValidBlocks(value.Blocks) ? "blocks"
                : !ValidDarkHolds(value.DarkHolds) ? "dark_holds"
                : !ValidClearances(value.Clearances) ? "clearances"
                : !ValidYardRoutes(value.YardRoutes) ? "yard_routes"
                : !ValidBlockEndLocks(value.BlockEndLocks) ? "block_end_locks"
                : null);
    }

    /// <summary>
    /// Select is lazy and FirstOrDefault stops at the first non-null label, so rows after the first
    /// bad one are never examined. Example: routes whose second row has Phase "Bogus" returns
    /// "routes.phase". An empty array returns null.
    /// </summary>
    private static string? RowFault<T>(string list, ImmutableArray<T> rows, Func<T, string?> fault)
    {
        var found = rows.Select(fault).FirstOrDefault(item => item is not null);
        return found is null ? null : $"{list}.{found}";
    }

    /// <summary>
    /// A null TrainId is neither Guid.Empty nor matched by "{ } train", so it passes both train
    /// checks. A known train must appear in Control.Trains, but only when Control.CatalogReason is
    /// null; any catalog reason disables the "train_unknown" check.
    /// </summary>
    private static string? RouteFault(PhysicalDispatchRoute? row, PhysicalDispatchSnapshot value) =>
        row is null
            ? "null"
            : row.RouteId == Guid.Empty
                ? "id"
                : !Name(row.Name)
                    ? "name"
                    : row.TrainId == Guid.Empty
                        ? "train_id"
                        : !Reason(row.Reason)
                            ? "reason"
                            : row.EntranceSignalId == Guid.Empty
                                ? "entrance_signal"
                                : row.ExitSignalId == Guid.Empty
                                    ? "exit_signal"
                                    : row.Phase is not ("Idle" or "Requesting" or "HeldPendingManual" or "Locked"
                                      or "Active" or "Retained" or "ReleasePending" or "Releasing")
                                        ? "phase"
                                        : row.TrainId is { } train
                                            && value.Control.CatalogReason is null
                                            && !value.Control.Trains.Any(item => item.TrainId == train)
                                                ? "train_unknown"
                                                : null;

    /// <summary>
    /// A confirmed turnout must sit at Normal or Reverse, and its position must come from an
    /// observed source: feedback, switch-time or operator-report. A restored or commanded position
    /// cannot be confirmed. A Manual turnout may not report CanSet.
    /// </summary>
    private static string? TurnoutFault(PhysicalDispatchTurnout? row) =>
        row is null
            ? "null"
            : !PhysicalDispatchProtocol.ValidIdentity(row.TurnoutId, true)
                ? "id"
                : !Name(row.Name)
                    ? "name"
                    : row.Position is not ("Unknown" or "Moving" or "Normal" or "Reverse")
                        ? "position"
                        : row.ControlType is not ("Manual" or "Powered")
                            ? "control_type"
                            : row.Ownership is not ("Dispatcher" or "Local")
                                ? "ownership"
                                : row.PositionSource is not ("unknown" or "restored" or "command"
                                  or "feedback" or "switch-time" or "operator-report")
                                    ? "position_source"
                                    : row.Confirmed
                                      && (!Position(row.Position)
                                          || row.PositionSource is not ("feedback" or "switch-time" or "operator-report"))
                                          ? "confirmed"
                                          : row.ControlType == "Manual" && row.CanSet
                                              ? "can_set"
                                              : !Reason(row.Reason)
                                                  ? "reason"
                                                  : null;

    /// <summary>
    /// Optional text fields are length-checked only when present, and a null MaximumSpeedMph passes
    /// the "is &lt; 0" pattern. A hold owner must be null, or a non-empty id on a signal with
    /// IsHeld set. IsHeld without an owner is accepted.
    /// </summary>
    private static string? SignalFault(PhysicalDispatchSignal? row) =>
        row is null
            ? "null"
            : row.SignalNodeId == Guid.Empty
                ? "id"
                : !Name(row.Name)
                    ? "name"
                    : !Name(row.SystemCode)
                        ? "system_code"
                        : row.Aspect is not ("Unknown" or "Stop" or "Approach" or "Clear" or "Restricting"
                          or "AdvanceApproach" or "ApproachLimited" or "ApproachMedium" or "LimitedClear")
                            ? "aspect"
                            : (row.AspectCode is not null && !Name(row.AspectCode)) ? "aspect_code"
                              : (row.AspectName is not null && !Name(row.AspectName)) ? "aspect_name"
                              : row.MaximumSpeedMph is < 0 ? "maximum_speed"
                              : (row.HoldOwnerOperatorId == Guid.Empty || (row.HoldOwnerOperatorId is not null && !row.IsHeld))
                                  ? "hold_owner"
                                  : row.OutputStatus is not ("unknown" or "pending" or "refused" or "held"
                                    or "dispatched" or "uncertain" or "unavailable")
                                      ? "output_status"
                                      : row.OutputAppearance is not null && !Name(row.OutputAppearance)
                                          ? "output_appearance"
                                          : !Reason(row.OutputReason)
                                              ? "output_reason"
                                              : !Reason(row.Reason)
                                                  ? "reason"
                                                  : !SignalAspectProtocol.ValidRow(row.AspectControl, row.AspectController, row.AspectChoices)
                                                      ? "aspect_control"
                                                      : !SignalLogicProtocol.ValidLogic(row.SignalLogic)
                                                          ? "signal_logic"
                                                          : !SignalLogicProtocol.ValidAttachment(row.Attachment)
                                                              ? "attachment"
                                                              : row.MastId == Guid.Empty ? "mast_id"
                                                                : !SignalLogicProtocol.ValidCells(row.CellIds) ? "cell_ids" : null;

    public static bool Matches(PhysicalDispatchResult result,
        PhysicalDispatchRequest request, string path, Guid? actor = null,
        PhysicalDispatchSnapshot? previous = null) =>
        MatchFault(result, request, path, actor, previous) is null;

    /// <summary>
    /// Labels come back in check order: request shape, result shape, snapshot content, control
    /// scope, continuity with the previous snapshot, command receipt, manual reports and requests,
    /// then the outcome for the path.
    /// </summary>
    public static string? MatchFault(PhysicalDispatchResult result, PhysicalDispatchRequest request,
        string path, Guid? actor = null, PhysicalDispatchSnapshot? previous = null)
    {
        if (!PhysicalDispatchProtocol.ValidRequest(request, path))
            return "request";
        if (result is null)
            return "result";
        // A success must carry no error message, and a failure must carry a message that passes
        // the startup reason rules.
        if (result.Success ? result.ErrorMessage is not null
            : !PhysicalStartupValidation.ValidReason(result.ErrorMessage))
            return "error_message";
        var value = result.Dispatch;
        // A failure may omit the snapshot entirely, but a success without one is a fault.
        if (value is null)
            return result.Success ? "dispatch_absent" : null;
        var valueFault = SnapshotFault(value);
        if (valueFault is not null)
            return valueFault;
        // The control section is run through the control validator as if it came from a control
        // read for the same startup, so it must meet the scope rules of such a read.
        var expected = new PhysicalControlResult(true, value.Control, null);
        if (!PhysicalControlValidation.Matches(expected, new PhysicalControlRequest(
                request.Startup, null, null, null, true, false),
            "/api/v1/organization-files/physical-control/read"))
            return "control_scope";
        // Against a previous snapshot, the organization must stay the same and SavedStateRevision
        // may not go backwards, although it may stay equal.
        if (previous is not null && value.Control.OrganizationId != previous.Control.OrganizationId)
            return "previous_organization";
        if (previous is not null && value.SavedStateRevision < previous.SavedStateRevision)
            return "saved_state_revision_regressed";
        // Failed commands and plain reads end here, because only a successful command produces a
        // receipt to check.
        if (!result.Success || path == "/api/v1/organization-files/physical-dispatch/read")
            return null;
        var receipt = value.LastCommand;
        // The receipt must echo the request. That covers its accepted status, the action taken
        // from the path, the actor when one is given, and the train and position. The resource
        // must be present on both sides or neither, and name the same canonical point. RequestId
        // and Evidence must match the manual report, or be null when there is none. The revision
        // must exceed ExpectedRevision, and a CommandId equal to the previous one counts as a
        // stale receipt.
        if (receipt is null ||
            receipt.Status != "accepted" ||
            receipt.Action != PhysicalDispatchProtocol.Action(path) ||
            (actor is not null && receipt.OperatorId != actor) ||
            receipt.TrainId != request.TrainId ||
            receipt.Position != request.Position ||
            request.ResourceId is null != receipt.ResourceId is null ||
            request.ResourceId is not null && !SamePoint(receipt.ResourceId, request.ResourceId) ||
            receipt.RequestId != request.ManualReport?.RequestId ||
            receipt.Evidence != request.ManualReport?.Evidence ||
            value.Revision <= request.ExpectedRevision ||
            previous?.LastCommand?.CommandId == receipt.CommandId)
            return "receipt";
        // For attest-turnout, the newest manual report must be the accepted report this receipt
        // points at, in the current session and by the same operator. Compared with a previous
        // snapshot, exactly one report must be appended, the older ones unchanged, and
        // SavedStateRevision must strictly rise. Every other path must leave the reports alone and
        // carry no ReportSequence.
        if (path == "/api/v1/organization-files/physical-dispatch/attest-turnout")
        {
            var attested = value.ManualReports.LastOrDefault();
            if (attested is not { Accepted: true } ||
                attested.Sequence != receipt.ReportSequence ||
                attested.SessionId != value.Control.SessionId ||
                attested.OperatorId != receipt.OperatorId ||
                !SamePoint(attested.TurnoutId, request.ResourceId) ||
                attested.Position != request.Position ||
                attested.RequestId != request.ManualReport.RequestId ||
                attested.Evidence != request.ManualReport.Evidence ||
                !value.Turnouts.Any(row =>
                    SamePoint(row.TurnoutId, request.ResourceId) &&
                    (row.ControlType == "Manual" && row.Confirmed && row.Position == request.Position
                    || row.ControlType == "Powered" && !row.Confirmed &&
                        row.Reason != "turnout_output_incomplete")) ||
                previous is not null &&
                (value.ManualReports.Length != previous.ManualReports.Length + 1 ||
                !previous.ManualReports.SequenceEqual(value.ManualReports.Take(previous.ManualReports.Length)) ||
                value.SavedStateRevision <= previous.SavedStateRevision))
                return "attest_report";
        }
        else if (receipt.ReportSequence is not null ||
                 previous is not null &&
                 !value.ManualReports.SequenceEqual(previous.ManualReports))
            return "manual_reports_changed";
        // Every earlier manual request must survive with all its fields unchanged; new requests
        // may appear, and order is ignored.
        if (previous is not null && !previous.ManualRequests.All(old =>
                value.ManualRequests.Any(row => row.RequestId == old.RequestId &&
                    row.SessionId == old.SessionId && row.TurnoutId == old.TurnoutId &&
                    row.Position == old.Position && row.RouteId == old.RouteId &&
                    row.DirectedBy == old.DirectedBy && row.CreatedAt == old.CreatedAt &&
                    row.Deadline == old.Deadline)))
            return "manual_requests_dropped";
        // Each known command path checks its visible effect. Begin needs active control whose
        // output is not held. Route needs a non-Idle route for the requested train. A hold needs
        // the signal held by the receipt's operator, and a release needs the hold owner to differ
        // from that operator, being null or someone else. A train symbol must equal the normalized
        // requested symbol. Other paths pass.
        var valid = path switch
        {
            "/api/v1/organization-files/physical-dispatch/begin" =>
                value.Control is { Active: true, OutputHeld: false },
            "/api/v1/organization-files/physical-dispatch/route" => value.Routes.Any(row =>
                SamePoint(row.RouteId.ToString("D"), request.ResourceId)
                && row.TrainId == request.TrainId
                && row.Phase != "Idle"),
            "/api/v1/organization-files/physical-dispatch/hold-signal" => value.Signals.Any(row =>
                SamePoint(row.SignalNodeId.ToString("D"), request.ResourceId)
                && row.IsHeld
                && row.HoldOwnerOperatorId == receipt.OperatorId),
            "/api/v1/organization-files/physical-dispatch/release-signal" => value.Signals.Any(row =>
                SamePoint(row.SignalNodeId.ToString("D"), request.ResourceId)
                && row.HoldOwnerOperatorId != receipt.OperatorId),
            "/api/v1/organization-files/physical-dispatch/train-symbol" => value.Control.Trains.Any(row =>
                SamePoint(row.TrainId.ToString("D"), request.ResourceId) &&
                row.Symbol == TrainSymbolProtocol.Normalize(request.Symbol)),
            _ => true
        };
        if (!valid)
            return "outcome";
        return null;
    }

    /// <summary>
    /// At most 4096 blocks with distinct non-empty ids. Each occupant list is non-default, holds at
    /// most 4096 entries, and has no empty or repeated train id, which the Distinct count
    /// comparison detects.
    /// </summary>
    public static bool ValidBlocks(ImmutableArray<PhysicalBlockObservation> rows) =>
        !rows.IsDefault && rows.Length <= 4096 &&
        rows.All(row => row is not null && row.BlockId != Guid.Empty &&
            !row.OccupantTrainIds.IsDefault &&
            row.OccupantTrainIds.Length <= 4096 &&
            !row.OccupantTrainIds.Contains(Guid.Empty) &&
            row.OccupantTrainIds.Distinct().Count() == row.OccupantTrainIds.Length) &&
        rows.Select(row => row.BlockId).Distinct().Count() == rows.Length;

    /// <summary>
    /// The number of holds is unbounded, but each block may have at most one. TrainId here is a
    /// string of 1 to 64 characters, and an optional TrainName is limited to 256 characters with no
    /// control characters.
    /// </summary>
    public static bool ValidDarkHolds(ImmutableArray<DarkBlockHoldObservation> rows) =>
        !rows.IsDefault &&
        rows.All(row => row is not null && row.BlockId != Guid.Empty &&
            row.TrainId is { Length: >= 1 and <= 64 } &&
            (row.TrainName is null ||
             row.TrainName.Length <= 256 && !row.TrainName.Any(char.IsControl))) &&
        rows.Select(row => row.BlockId).Distinct().Count() == rows.Length;

    /// <summary>
    /// Kind decides which lists must be filled. "routes" needs route ids and no held blocks, "path"
    /// needs held blocks and no routes, and "mixed" needs both, for example two route ids and one
    /// block id. Origin and destination must differ, and there are at most 64 clearances with
    /// unique ids.
    /// </summary>
    public static bool ValidClearances(ImmutableArray<DispatcherClearanceObservation> rows) =>
        !rows.IsDefault && rows.Length <= 64 &&
        rows.All(row => row is not null && row.ClearanceId != Guid.Empty &&
            row.OriginId != Guid.Empty && row.DestinationId != Guid.Empty &&
            row.OriginId != row.DestinationId &&
            row.Kind is "routes" or "path" or "mixed" &&
            !row.RouteIds.IsDefault && !row.HeldBlockIds.IsDefault &&
            row.RouteIds.Length <= 500 &&
            row.HeldBlockIds.Length <= 4096 &&
            !row.RouteIds.Contains(Guid.Empty) && !row.HeldBlockIds.Contains(Guid.Empty) &&
            (row.Kind switch
            {
                "routes" => row.RouteIds.Length > 0 && row.HeldBlockIds.Length == 0,
                "path" => row.RouteIds.Length == 0 && row.HeldBlockIds.Length > 0,
                _ => row.RouteIds.Length > 0 && row.HeldBlockIds.Length > 0
            })) &&
        rows.Select(row => row.ClearanceId).Distinct().Count() == rows.Length;

    /// <summary>
    /// At most 200 yard routes with unique ids, distinct origin and destination, and a name of 1 to
    /// 100 characters with no control characters.
    /// </summary>
    public static bool ValidYardRoutes(ImmutableArray<YardRouteObservation> rows) =>
        !rows.IsDefault && rows.Length <= 200 &&
        rows.All(row => row is not null && row.Id != Guid.Empty &&
            row.OriginId != Guid.Empty && row.DestinationId != Guid.Empty &&
            row.OriginId != row.DestinationId && row.Name is { Length: >= 1 and <= 100 } &&
            !row.Name.Any(char.IsControl)) &&
        rows.Select(row => row.Id).Distinct().Count() == rows.Length;

    /// <summary>
    /// Row rules come from BlockEndLockProtocol.ValidRow. Uniqueness covers the whole (BlockId,
    /// End, Kind) triple, so one block end may hold locks of different kinds.
    /// </summary>
    public static bool ValidBlockEndLocks(ImmutableArray<BlockEndLockObservation> rows) =>
        !rows.IsDefault && rows.Length <= 4096 &&
        rows.All(BlockEndLockProtocol.ValidRow) &&
        rows.Select(row => (row.BlockId, row.End, row.Kind)).Distinct().Count() == rows.Length;
}

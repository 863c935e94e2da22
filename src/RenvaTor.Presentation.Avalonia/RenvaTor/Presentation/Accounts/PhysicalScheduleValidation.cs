/*
 * Checks that a physical-schedule snapshot is well formed, and that a server result plausibly
 * answers a given schedule request. ValidSnapshot checks bounds, allowed status and action
 * strings, and unique ids. It also cross-checks runs and the last command against the embedded
 * control snapshot, using ValidArrival for each run's last arrival. Matches validates the request
 * and the result's success/error shape, then the snapshot and its revisions against an optional
 * previous snapshot. Failed results and reads stop there. Mutating paths also need an accepted
 * command for the path's action and a run that fits both the request and the previous run list.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalScheduleValidation
{
    /// <summary>
    /// An absent reason passes; a present one must pass the startup reason check.
    /// </summary>
    private static bool Reason(string? value) => value == null || PhysicalStartupValidation.ValidReason(value);
    /// <summary>
    /// Only null and length are checked, so any non-null text up to 512 characters passes.
    /// </summary>
    private static bool Name(string? value) => value != null && value.Length <= 512;

    /// <summary>
    /// Inclusive range, so 2 and 128 pass while 1 and 129 fail.
    /// </summary>
    private static bool Speed(int value) => value is >= 2 and <= 128;

    /// <summary>
    /// Runs in these statuses may list no allowed actions, and Matches treats them as finished.
    /// </summary>
    private static bool Terminal(string value) => value is "completed" or "cancelled";

    /// <summary>
    /// Schedules are allowed only when the catalog is present. Schedules may have zero legs, but
    /// runs need 1 to 4096. LegIndex may equal LegCount, so 4 of 4 passes and 5 of 4 fails. A
    /// completed run needs an acknowledged stop. A run that is not completed, cancelled or in
    /// recovery must name a train in the control snapshot when control has no catalog reason. It
    /// must also name a listed schedule, or the direct-path schedule, when this snapshot has no
    /// catalog reason. Marker notes, when present, must be non-empty and at most 64.
    /// </summary>
    public static bool ValidSnapshot(PhysicalScheduleSnapshot? value) =>
        value is not null && PhysicalControlValidation.ValidSnapshot(value.Control) &&
        value.Revision >= 1 && value.SavedStateRevision >= 0 &&
        Reason(value.Reason) && Reason(value.CatalogReason) &&
        !value.Schedules.IsDefault && !value.Runs.IsDefault &&
        value.Schedules.Length <= 500 && value.Runs.Length <= 128 &&
        (value.CatalogPresent || value.Schedules.IsEmpty) &&
        !value.Schedules.Any(row => row is null || row.ScheduleId == Guid.Empty || !Name(row.Name) ||
            !Name(row.Type) || row.RepeatCount < 0 || (row.LegCount is < 0 or > 4096) ||
            (row.StartName is not null && !Name(row.StartName)) ||
            (row.StartBlockId is { } start && start == Guid.Empty) ||
            (row.DestinationName is not null && !Name(row.DestinationName)) ||
            (row.DestinationBlockId is { } destination && destination == Guid.Empty) ||
            !Reason(row.Reason)) &&
        !value.Runs.Any(row => row is null || row.RunId == Guid.Empty || row.ScheduleId == Guid.Empty || row.TrainId == Guid.Empty ||
            row.Status is not ("waiting-route" or "moving" or "paused" or "arriving" or "recovery" or "dwell" or
                "departure-delay" or "completing" or "completed" or "cancelled" or "faulted") ||
            row.LegCount is < 1 or > 4096 ||
            row.LegIndex < 0 || row.LegIndex > row.LegCount ||
            (row.CurrentBlockId is { } current && current == Guid.Empty) ||
            (row.TargetBlockId is { } target && target == Guid.Empty) ||
            (row.RouteId is { } route && route == Guid.Empty) ||
            row.RemainingDelayMs < 0 || !Speed(row.RequestedSpeedStep) ||
            row.AllowedActions.IsDefault || row.AllowedActions.Length > 2 ||
            row.AllowedActions.Any(action => action is not ("resume" or "cancel")) ||
            row.AllowedActions.Distinct().Count() != row.AllowedActions.Length ||
            (Terminal(row.Status) && !row.AllowedActions.IsEmpty) ||
            !Reason(row.Reason) ||
            (row.LastArrival is { } arrival && !ValidArrival(arrival, value.Control)) ||
            row.MarkerNotes is { } notes && (notes.IsDefaultOrEmpty || notes.Length > 64 ||
                notes.Any(note => note is null || !Name(note.Type) || (note.SensorId is { } sensor && sensor == Guid.Empty) ||
                    !PhysicalStartupValidation.ValidReason(note.Reason))) ||
            row.Status == "completed" && (row.LastArrival is not { StopAcknowledged: true }) ||
            row.Status is not ("completed" or "cancelled" or "recovery") &&
                (value.Control.CatalogReason is null && !value.Control.Trains.Any(train => train.TrainId == row.TrainId) ||
                value.CatalogReason is null && row.ScheduleId != ScheduleRunToProtocol.DirectPathScheduleId &&
                    !value.Schedules.Any(schedule => schedule.ScheduleId == row.ScheduleId))) &&
        value.Runs.Select(row => row.RunId).Distinct().Count() == value.Runs.Length &&
        value.Schedules.Select(row => row.ScheduleId).Distinct().Count() == value.Schedules.Length &&
        (value.LastCommand is not { } command || (command.CommandId != Guid.Empty && command.OperatorId != Guid.Empty &&
            command.Action is "start" or "resume" or "cancel" or "run-to" &&
            command.Status is "accepted" or "refused" or "uncertain" && Reason(command.Reason) &&
            command.RunId != Guid.Empty && command.ScheduleId != Guid.Empty && command.TrainId != Guid.Empty &&
            (command.RequestedSpeedStep is null || Speed(command.RequestedSpeedStep.Value))));

    /// <summary>
    /// Arrival times must be UTC. The backend sends no estimated marker when the train's block is
    /// known; a marker sent must, when the track catalog is available, lie on a known edge, within
    /// its length; an offset equal to the length is accepted.
    /// </summary>
    private static bool ValidArrival(PhysicalScheduleArrival value, PhysicalControlSnapshot control) =>
        value.BlockId != Guid.Empty && value.DetectorTick > 0 && value.DetectedAtUtc != default && value.DetectedAtUtc.Offset == TimeSpan.Zero &&
        (value.EstimatedMarker is not { } marker || marker.EdgeId != Guid.Empty && double.IsFinite(marker.OffsetMm) && marker.OffsetMm >= 0 &&
            marker.UpdatedAtUtc != default &&
            (marker.Source is "operator-report" or "dead-reckoning-estimate" or "detector-anchor" or "detector-measured-reference") &&
            (control.CatalogReason is not null || control.TrackSections.Any(edge => edge.EdgeId == marker.EdgeId && marker.OffsetMm <= edge.LengthMm)));

    /// <summary>
    /// Returns true only when the result is consistent with sending request to path, optionally by
    /// actor, after previous was seen.
    /// </summary>
    public static bool Matches(
        PhysicalScheduleResult? result,
        PhysicalScheduleRequest request,
        string path,
        Guid? actor = null,
        PhysicalScheduleSnapshot? previous = null)
    {
        // A success must carry no error message, and a failure must carry a valid reason.
        if (!PhysicalScheduleProtocol.ValidRequest(request, path) || result is null ||
            (result.Success ? result.ErrorMessage is not null : !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
        {
            return false;
        }

        // A touched block id may appear only on a failure, and it must be non-empty.
        if (result.BlockId is { } touchedBlockId && (result.Success || touchedBlockId == Guid.Empty)) return false;
        var state = result.Schedules;
        // A failure may omit the snapshot entirely, but a success without one is rejected.
        if (state is null) return !result.Success;
        // The embedded control snapshot is checked as if it had come from a physical-control read
        // with the same startup. Against previous, the organization must match and revisions may
        // stay equal or grow, never shrink.
        if (!ValidSnapshot(state) ||
            !PhysicalControlValidation.Matches(
                new PhysicalControlResult(true, state.Control, null),
                new PhysicalControlRequest(request.Startup, null, null, null, true, false),
                "/api/v1/organization-files/physical-control/read") ||
            previous is not null && (state.Control.OrganizationId != previous.Control.OrganizationId ||
                state.Revision < previous.Revision || state.SavedStateRevision < previous.SavedStateRevision))
        {
            return false;
        }
        // Failures and reads need no command evidence beyond a valid snapshot.
        if (!result.Success || path == "/api/v1/organization-files/physical-schedules/read") return true;

        // Requires an accepted command for this path's action, by actor if given, with a new
        // command id and all ids and the speed step set. Revision must pass ExpectedRevision, so
        // expecting 7 needs at least 8.
        if (state.LastCommand is not { Status: "accepted" } command ||
            command.Action != PhysicalScheduleProtocol.Action(path) ||
            (actor is { } actual && command.OperatorId != actual) ||
            state.Revision <= request.ExpectedRevision ||
            command.CommandId == previous?.LastCommand?.CommandId ||
            command.RunId is not { } runId || command.ScheduleId is not { } scheduleId ||
            command.TrainId is not { } trainId || command.RequestedSpeedStep is not { } speedStep)
        {
            return false;
        }
        var run = state.Runs.FirstOrDefault(row => row.RunId == runId);
        // A run-to's direct path is listed once its route is aligned, so its run may not be listed yet.
        if (run is null && path == "/api/v1/organization-files/physical-schedules/run-to" &&
            scheduleId == ScheduleRunToProtocol.DirectPathScheduleId && trainId == request.TrainId &&
            (request.SpeedStep is not { } wanted || speedStep == wanted))
        {
            // The direct-path run being absent is tolerated only while control is active.
            return state.Control.Active;
        }
        // The run must match the command. Every run in previous must still appear with the same
        // schedule, train, speed step and leg count. The one exception is run-to, where terminal
        // direct-path runs may drop out.
        if (run is null || run.ScheduleId != scheduleId || run.TrainId != trainId ||
            run.RequestedSpeedStep != speedStep ||
            previous is not null && !previous.Runs.Where(old =>
                path != "/api/v1/organization-files/physical-schedules/run-to" ||
                old.ScheduleId != ScheduleRunToProtocol.DirectPathScheduleId ||
                !Terminal(old.Status)).All(old =>
                    state.Runs.Any(row => row.RunId == old.RunId && row.ScheduleId == old.ScheduleId &&
                        row.TrainId == old.TrainId && row.RequestedSpeedStep == old.RequestedSpeedStep &&
                        row.LegCount == old.LegCount)))
        {
            return false;
        }
        // A start must create a new run for exactly the requested schedule, train and speed step.
        if (path == "/api/v1/organization-files/physical-schedules/start")
        {
            return run.ScheduleId == request.ScheduleId && run.TrainId == request.TrainId &&
                run.RequestedSpeedStep == request.SpeedStep &&
                (previous is null || !previous.Runs.Any(row => row.RunId == run.RunId)) &&
                state.Control.Active;
        }
        // For run-to, the schedule id is chosen by the server, so only the train and any requested
        // speed step are compared.
        if (path == "/api/v1/organization-files/physical-schedules/run-to")
        {
            return run.TrainId == request.TrainId &&
                (request.SpeedStep is not { } requested || run.RequestedSpeedStep == requested) &&
                (previous is null || !previous.Runs.Any(row => row.RunId == run.RunId)) && state.Control.Active;
        }
        // For the remaining actions, the requested run must already exist in previous. A cancel
        // must leave it cancelled, while any other action needs active control and a non-terminal
        // run.
        return run.RunId == request.RunId &&
            (previous is null || previous.Runs.Any(row => row.RunId == run.RunId)) &&
            (path != "/api/v1/organization-files/physical-schedules/cancel" ? state.Control.Active && !Terminal(run.Status) : run.Status == "cancelled");
    }
}

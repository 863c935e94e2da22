/*
 * Decides whether physical-startup requests, responses and snapshots are well formed and whether a
 * response shows that a request took effect. `Matches` is the entry point. It checks the request
 * through the protocol, then the result's error text, then the snapshot (`ValidSnapshot`, which
 * pulls in `ValidReset` and `ValidCatalog`), then the snapshot's identity against the request. It
 * ends with a per-path check of the outcome. When a prior snapshot is given for adopt or place
 * calls, `RosterAcknowledgement` also compares before and after. All members are static and keep
 * no state, so calls may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalStartupValidation
{
    /// <summary>
    /// True only for the seven listed paths, matched by exact string; read, release and stop-reset
    /// are not among them.
    /// </summary>
    public static bool Positive(string path) => path is "/api/v1/organization-files/physical-startup/clock" or
        "/api/v1/organization-files/physical-startup/refresh-episode" or
        "/api/v1/organization-files/physical-startup/prepare" or
        "/api/v1/organization-files/physical-startup/accept-state" or
        "/api/v1/organization-files/physical-startup/reset-devices" or
        "/api/v1/organization-files/physical-startup/adopt-locomotive" or
        "/api/v1/organization-files/physical-startup/place-train";

    public static bool ValidRequest(PhysicalStartupRequest request, string path)
        => PhysicalStartupProtocol.ValidRequest(request, path);

    /// <summary>
    /// Accepts 1 to 160 characters drawn only from lowercase ASCII letters, digits and underscore,
    /// so "reset_failed" passes while "Reset", "" and null fail.
    /// </summary>
    public static bool ValidReason(string? value)
        => value is not null && value.Length is > 0 and <= 160 &&
           value.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Unlike `Text`, this rejects the empty string; any characters are allowed up to 512.
    /// </summary>
    private static bool Label(string? value) => value is not null && value.Length is > 0 and <= 512;

    public static bool ValidSnapshot(PhysicalStartupSnapshot? value)
    {
        if (value is null) return false;
        // A clock is optional, but when present it must be a positive revision and a UTC,
        // whole-millisecond time. Its ratio must be finite within 0..60. An advancing clock must
        // also be running, have a ratio above zero and belong to a snapshot that owns the runtime,
        // so ratio 0 with Advancing set fails.
        if (value.Clock is { } clock &&
            (clock.Revision <= 0 || clock.Time == DateTimeOffset.MinValue ||
             clock.Time.Offset != TimeSpan.Zero || clock.Time.UtcTicks % TimeSpan.TicksPerMillisecond != 0 ||
             !float.IsFinite(clock.Ratio) || clock.Ratio is < 0 or > 60 ||
             clock.Advancing && (!clock.Running || clock.Ratio <= 0 || !value.OwnsRuntime)))
            return false;
        // The episode must agree with this snapshot's organization and layout, every identifier
        // must be non-empty, revisions must be positive, and counters may be zero but not
        // negative.
        if (!EpisodeSnapshotValidation.Valid(value.Episode, value.OrganizationId, value.LayoutId) ||
            value.MountId == Guid.Empty || value.OrganizationId == Guid.Empty || value.LayoutId == Guid.Empty ||
            value.RuntimeId == Guid.Empty || value.SessionId == Guid.Empty ||
            value.CatalogRevision <= 0 || value.DefinitionRevision <= 0 || value.Revision <= 0 ||
            value.SavedStateRevision < 0 || value.RestoredTrains < 0 || value.RestoredConsists < 0 ||
            value.UnconfirmedManualTurnouts < 0) return false;
        // Phase must be one of these exact strings; any other value, including null, makes the
        // snapshot invalid.
        var phaseValid = value.Phase is "prepared" or "released" or "awaiting_power" or "manual_control" or
            "resetting" or "reset_completed" or "reset_failed" or "observation_failed" or "state_save_failed" or
            "manual_control_held";
            // OwnsRuntime must be false exactly when the phase is "released". Hold reasons must be
            // a non-default array of at most 128 distinct valid reasons, compared ordinally. An
            // end report is allowed only once the runtime is no longer owned.
            return phaseValid && value.OwnsRuntime == (value.Phase != "released") &&
            value.StateStartupPolicy is "restore-last-known" or "require-attestation" &&
            value.DeviceResetPolicy is "manual" or "automatic-on-session-start" &&
            !value.HoldReasons.IsDefault && value.HoldReasons.Length <= 128 &&
            value.HoldReasons.All(ValidReason) &&
            value.HoldReasons.Distinct(StringComparer.Ordinal).Count() == value.HoldReasons.Length &&
            (value.Automation is null || !value.Automation.AuthoringWarnings.IsDefault &&
            value.Automation.AuthoringWarnings.Length <= 128 &&
            value.Automation.AuthoringWarnings.All(static row => row is not null and {Length: > 0 and <= 512} &&
                !row.Any(char.IsControl))) &&
            value.TrackPowerBasis is null or "as-found" or "observed-off" or "operator-confirmed-off" &&
            PhysicalSessionEndProtocol.Valid(value.EndReport) &&
            (value.EndReport is null || !value.OwnsRuntime) &&
            TrainStartingPositionValidation.Valid(value.StartingPositions, "physical") &&
            (value.Reason is null || ValidReason(value.Reason)) &&
            (value.Reset is null || ValidReset(value.Reset)) && ValidCatalog(value);
    }

    /// <summary>
    /// Checks the four catalog lists for size, per-row content, unique ids and train-to-block
    /// references.
    /// </summary>
    private static bool ValidCatalog(PhysicalStartupSnapshot value)
    {
        // The only accepted catalog reason is the capacity one, and it requires all four lists to
        // be empty, so a truncated catalog is reported instead of partially filled.
        if (value.CatalogReason is not null &&
            (value.CatalogReason != "physical_startup_catalog_capacity" || !value.Roster.IsEmpty ||
             !value.Connections.IsEmpty || !value.Blocks.IsEmpty || !value.Trains.IsEmpty)) return false;
        // Each list must be non-default with at most 500 rows. An available roster row needs a DCC
        // address from 1 to 9999 and no reason; an unavailable one needs a valid reason. A train's
        // current block, when set, must be non-empty and appear in its occupied blocks; with no
        // current block the occupied list must be empty.
        if (value.Roster.IsDefault || value.Connections.IsDefault || value.Blocks.IsDefault ||
            value.Trains.IsDefault || new[]
            {
                value.Roster.Length, value.Connections.Length, value.Blocks.Length, value.Trains.Length
            }.Any(static count => count > 500) ||
            value.Roster.Any(row => row is null || !Text(row.Name) || !Text(row.RoadName) ||
                !Text(row.RoadNumber) || (row.Available
                    ? row.DccAddress is < 1 or > 9999 || row.Reason is not null
                    : !ValidReason(row.Reason))) ||
            value.Connections.Any(static row => row is null || !Text(row.Name)) ||
            value.Blocks.Any(static row => row is null || !Text(row.Name)) ||
            value.Trains.Any(row => row is null || !Text(row.Name) ||
                row.CurrentBlockId == Guid.Empty || row.OccupiedBlockIds.IsDefault ||
                row.OccupiedBlockIds.Length > 500 || !ProjectedIdsValid(row.OccupiedBlockIds) ||
                (row.CurrentBlockId is { } id
                    ? !row.OccupiedBlockIds.Contains(id)
                    : !row.OccupiedBlockIds.IsEmpty))) return false;
        // Ids must be unique and non-empty within each list; the same id in two different lists is
        // not checked here.
        if (!ProjectedIdsValid(value.Roster.Select(static row => row.Id)) ||
            !ProjectedIdsValid(value.Connections.Select(static row => row.Id)) ||
            !ProjectedIdsValid(value.Blocks.Select(static row => row.Id)) ||
            !ProjectedIdsValid(value.Trains.Select(static row => row.TrainId))) return false;
        // Every block a train occupies must exist in the snapshot's block list, so a train
        // pointing at an unknown block rejects the whole snapshot.
        var blocks = value.Blocks.Select(static block => block.Id).ToHashSet();
        return value.Trains.SelectMany(static row => row.OccupiedBlockIds).All(blocks.Contains);
    }

    /// <summary>
    /// Null is rejected but the empty string is accepted, with a 512-character limit.
    /// </summary>
    internal static bool Text(string? text) => text is not null and { Length: <= 512 };

    /// <summary>
    /// The sequence is materialized once because it is enumerated twice; an empty sequence is
    /// valid, while any Guid.Empty or repeated id fails.
    /// </summary>
    internal static bool ProjectedIdsValid(IEnumerable<Guid> ids)
    {
        var values = ids.ToArray();
        return values.All(static id => id != Guid.Empty) && values.Distinct().Count() == values.Length;
    }

    /// <summary>
    /// Failures hold at most 100 rows, so FailureCount 250 requires exactly 100 entries and
    /// FailureCount 3 requires 3. "completed" needs zero failures and all commands done;
    /// "completed_with_failures" needs at least one failure and all commands done.
    /// </summary>
    private static bool ValidReset(PhysicalStartupResetProgress value)
        => value.ResetId != Guid.Empty && value.Trigger is "manual" or "automatic-on-session-start" &&
           value.Phase is "queued" or "non_normal_sweep" or "normal_sweep" or "movable_startup" or "completed" or
               "completed_with_failures" or "aborted" or "not_requested" && value.TotalCommands >= 0 &&
           value.CompletedCommands >= 0 && value.CompletedCommands <= value.TotalCommands &&
           (value.CurrentDeviceName is null || Label(value.CurrentDeviceName)) && value.FailureCount >= 0 &&
           !value.Failures.IsDefault && value.Failures.Length == Math.Min(value.FailureCount, 100) &&
           value.Failures.All(static row => row is not null && Label(row.DeviceName) && ValidReason(row.Reason)) &&
           (value.Phase != "completed" || value.FailureCount == 0 &&
               value.CompletedCommands == value.TotalCommands) &&
           (value.Phase != "completed_with_failures" || value.FailureCount > 0 &&
               value.CompletedCommands == value.TotalCommands);

    /// <summary>
    /// Compares the snapshot before and after an adopt or place call to confirm that only the
    /// expected change happened.
    /// </summary>
    private static bool RosterAcknowledgement(
        PhysicalStartupSnapshot value,
        PhysicalStartupSnapshot prior,
        PhysicalStartupRequest intent,
        string path)
    {
        var locomotives = value.Roster;
        var priorLocomotives = prior.Roster;
        // The session must be unchanged, and both revisions must strictly increase. Connections
        // and blocks must be element-wise equal, and roster identity fields must be equal in the
        // same order; only Available may differ.
        if (prior.SessionId != value.SessionId || value.Revision <= prior.Revision ||
            value.SavedStateRevision <= prior.SavedStateRevision ||
            !prior.Connections.SequenceEqual(value.Connections) ||
            !prior.Blocks.SequenceEqual(value.Blocks) ||
            !priorLocomotives.Select(static row => (row.Id, row.Name, row.RoadName, row.RoadNumber, row.DccAddress))
            .SequenceEqual(locomotives.Select(static row => (row.Id, row.Name, row.RoadName, row.RoadNumber,
                row.DccAddress)))) return false;
        // Adopting is keyed by the rolling stock id, which also becomes the new train's id;
        // placing is keyed by the train id.
        var target = path == "/api/v1/organization-files/physical-startup/adopt-locomotive"
            ? intent.RollingStockId
            : intent.TrainId;
        // With the saved-state-invalid hold present, an adopted train may come back already placed
        // instead of with no blocks.
        var recovering = path == "/api/v1/organization-files/physical-startup/adopt-locomotive" &&
            prior.HoldReasons.Contains("native_physical_saved_state_invalid");
        // Adopt needs an available roster row, a known output connection and no existing train
        // with that id beforehand, then a train with that id afterwards. Place needs the train to
        // exist before and after with the same name and output connection.
        return path == "/api/v1/organization-files/physical-startup/adopt-locomotive"
            ? prior.Roster.Any(row => row.Id == target && row.Available) &&
                prior.Connections.Any(row => row.Id == intent.OutputConnectionId) &&
                prior.Trains.All(row => row.TrainId != target) &&
                value.Trains.Any(row => row.TrainId == target && (recovering || row.CurrentBlockId == null &&
                    row.OccupiedBlockIds.IsEmpty))
            : prior.Trains.Any(row => row.TrainId == target &&
                value.Trains.Any(current => current.TrainId == target && current.Name == row.Name &&
                    current.OutputConnectionId == row.OutputConnectionId));
    }

    public static bool Matches(
        PhysicalStartupResult? result,
        PhysicalStartupRequest request,
        string path,
        PhysicalStartupSnapshot? previous = null)
    {
        // A successful result must carry no error message; a failed one must carry a valid reason
        // as its message.
        if (!ValidRequest(request, path) || result is null ||
            (result.Success ? result.ErrorMessage is not null : !ValidReason(result.ErrorMessage))) return false;
        var startup = result.Startup;
        // A missing snapshot is acceptable only for a failed read or release; every other case
        // without a snapshot fails.
        if (startup is null)
        {
            return !result.Success && (path == "/api/v1/organization-files/physical-startup/read" ||
                path == "/api/v1/organization-files/physical-startup/release");
        }
        // The snapshot must belong to the requested mount, layout, catalog, definition and
        // runtime. The session is compared only when the request names one.
        if (!ValidSnapshot(startup) || startup.MountId != request.MountId ||
            startup.LayoutId != request.LayoutId ||
            startup.CatalogRevision != request.ExpectedCatalogRevision || startup.DefinitionRevision != request.ExpectedDefinitionRevision ||
            startup.RuntimeId != request.ExpectedRuntimeId || request.ExpectedSessionId is { } expected &&
            startup.SessionId != expected) return false;
        // A failed result with a valid, matching snapshot counts as a match, and a read has no
        // effect to confirm.
        if (!result.Success || path == "/api/v1/organization-files/physical-startup/read") return true;
        // The before-and-after comparison runs only when a previous snapshot is supplied.
        if (previous is not null &&
            path is "/api/v1/organization-files/physical-startup/adopt-locomotive" or
                "/api/v1/organization-files/physical-startup/place-train" &&
            !RosterAcknowledgement(startup, previous, request, path)) return false;
        // Each mutation path checks its own visible effect; paths not listed, such as prepare or
        // refresh-episode, only need the runtime to still be owned.
        return path switch
        {
            "/api/v1/organization-files/physical-startup/clock" =>
                startup.OwnsRuntime && startup.Clock is { } clock && request.ClockCommand is { } command &&
                clock.Revision > command.ExpectedRevision &&
                startup.SavedStateRevision > (previous?.SavedStateRevision ?? 0) &&
                (command.Action == "start" ? clock.Running :
                    command.Action == "stop" ? !clock.Running : clock.Ratio == command.Ratio &&
                        clock.Time.TimeOfDay == command.Time!.Value.TimeOfDay),
            "/api/v1/organization-files/physical-startup/adopt-locomotive" =>
                startup.OwnsRuntime && startup.SavedStateRevision > 0 &&
                startup.Roster.Any(row => row.Id == request.RollingStockId && !row.Available) &&
                startup.Trains.Any(row => row.TrainId == request.RollingStockId &&
                    row.OutputConnectionId == request.OutputConnectionId),
            "/api/v1/organization-files/physical-startup/place-train" =>
                startup.OwnsRuntime && startup.SavedStateRevision > 0 &&
                startup.Trains.Any(row => row.TrainId == request.TrainId &&
                    row.CurrentBlockId == request.CurrentBlockId &&
                    row.OccupiedBlockIds.SequenceEqual(request.OccupiedBlockIds) &&
                    row.FacingForward == request.FacingForward &&
                    row.ForwardCommanded == request.ForwardCommanded),
            "/api/v1/organization-files/physical-startup/release" => !startup.OwnsRuntime && startup.Phase == "released",
            "/api/v1/organization-files/physical-startup/reset-devices" =>
                startup.OwnsRuntime && startup.Reset is { Trigger: "manual" },
            "/api/v1/organization-files/physical-startup/accept-state" =>
                startup.OwnsRuntime && startup.SavedStateRevision > 0 &&
                !startup.HoldReasons.Contains("operational_state_attestation_required"),
            "/api/v1/organization-files/physical-startup/stop-reset" => startup.OwnsRuntime && startup.Phase != "resetting",
            _ => startup.OwnsRuntime
        };
    }
}

/*
 * Validates dispatch and schedule data for the account transport at two levels. The serialized
 * checks walk raw JSON rows and accept only the exact kinds they expect: strings, booleans, GUIDs,
 * and numbers that fit Int32 or Int64. The typed checks take deserialized snapshots and
 * observations and enforce consistency between fields. That covers pairing of the automation rule
 * id with its claim key, lap and trip arithmetic for cycle and shuttle runs, start-retry window
 * and tick limits, and uniqueness of route, turnout and signal rows. NormalizeDispatch only
 * rewrites reason text through SimulationReason and validates nothing.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using System_Task = global::System.Threading.Tasks.Task;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    // Tolerate only the exact old absent-null row; never accept partial claim
    // metadata or pending release for an unclaimed row.
    private static bool ValidSerializedRouteAutomation(JsonElement row)
    {
        // The property is omitted before activation, where the wire contract
        // permits a legacy simulation without automation metadata.  If present,
        // both the signed desired-state row and the physical observation row use
        // only exact strings/booleans; never coerce a confused boundary value.
        if (row.TryGetProperty("automationRuleId", out _)
            && !OperationsGuid(row, "automationRuleId", true)
            || row.TryGetProperty("automationClaimKey", out _)
            && !OperationsString(row, "automationClaimKey", true)
            || row.TryGetProperty("automationReleasePending", out _)
            && !OperationsBoolean(row, "automationReleasePending", false)
            || row.TryGetProperty("automationSuspended", out _)
            && !OperationsBoolean(row, "automationSuspended", false))
        {
            // Each pair reads as "present and malformed", because && binds tighter than ||. An
            // absent property passes this gate, while a present one of the wrong kind rejects the
            // whole row.
            return false;
        }
        // Absent and explicit null count the same here: the row is claimed only when
        // automationRuleId holds a non-null value.
        bool claimed = row.TryGetProperty("automationRuleId", out JsonElement rule)
            && rule.ValueKind != JsonValueKind.Null;
        bool key = row.TryGetProperty("automationClaimKey", out JsonElement claimKey)
            && claimKey.ValueKind != JsonValueKind.Null;
        // The rule id and the claim key must be set together or unset together. For example, a
        // rule id with a null or absent claim key is rejected.
        if (claimed != key)
        {
            return false;
        }
        if (claimed)
        {
            // A claimed row needs a non-empty GUID rule id and a string claim key that passes
            // ValidAutomationClaimKey. It also needs a phase string other than "Idle", a non-null
            // trainId, and no automationSuspended set to true.
            if (!rule.TryGetGuid(out Guid ruleId)
                || ruleId == Guid.Empty
                || claimKey.ValueKind != JsonValueKind.String
                || !ValidAutomationClaimKey(claimKey.GetString())
                || !row.TryGetProperty("phase", out JsonElement phase)
                || phase.ValueKind != JsonValueKind.String
                || phase.GetString() == "Idle"
                || !row.TryGetProperty("trainId", out JsonElement train)
                || train.ValueKind == JsonValueKind.Null
                || row.TryGetProperty("automationSuspended", out JsonElement suspended)
                && suspended.ValueKind == JsonValueKind.True)
            {
                return false;
            }
        }
        // Pending release is transient Physical service state; it must never be
        // accepted when the serialized route has no persisted, signed claim.
        return (!row.TryGetProperty("automationReleasePending", out JsonElement pending)
                || pending.ValueKind != JsonValueKind.True)
            || claimed;
    }

    /// <summary>
    /// Null fails the pattern. A key must be 1 to AutomationMaximumDecisions characters with no
    /// whitespace or control characters; the same constant also caps the number of schedule runs.
    /// </summary>
    internal static bool ValidAutomationClaimKey(string? value) =>
        value is { Length: > 0 and <= AutomationMaximumDecisions }
            && value.All(character => !char.IsWhiteSpace(character) && !char.IsControl(character));

    // Dispatch identities must be exact D or N GUID text: braced, parenthesized,
    // or whitespace-decorated identities are not equivalent merely because a
    // permissive Guid parser accepts them.
    internal static bool ValidDispatchIdentity(string? value, bool turnout = false)
    {
        if (value is null)
        {
            // A null identity is never valid, whether or not it names a turnout.
            return false;
        }
        // Only turnout identities may carry the "/2" suffix. It is stripped before parsing, so a
        // 38-character D-form value with "/2" is checked as its 36-character GUID.
        if (turnout && value.EndsWith("/2", StringComparison.Ordinal))
        {
            value = value[..^2];
        }
        // The length chooses the format: 36 characters must parse as "D" (hyphenated) and 32 as
        // "N" (bare hex). Any other length, including braced forms, fails before parsing.
        if (value.Length is not (32 or 36)
            || !Guid.TryParseExact(
                value,
                value.Length == 36 ? "D" : "N",
                out Guid guid))
        {
            return false;
        }
        // A well-formed all-zero GUID is still rejected.
        return guid != Guid.Empty;
    }

    /// <summary>
    /// Checks a typed dispatch snapshot against the session it belongs to: sizes, row shapes,
    /// uniqueness, allowed enum strings, and route trains that must exist in the session.
    /// </summary>
    private static bool ValidDispatchSnapshot(
        SimulationDispatchSnapshot value,
        SimulationSessionSnapshot session)
    {
        // IsDefault is tested before Length and Any because a default ImmutableArray throws on
        // those members. Each collection is capped at 4096 rows, and the revision must be
        // positive.
        if (value.Revision <= 0
            || value.Routes.IsDefault
            || value.Turnouts.IsDefault
            || value.Signals.IsDefault
            || value.Routes.Length > 4096
            || value.Turnouts.Length > 4096
            || value.Signals.Length > 4096
            || value.Routes.Any(row => row is null)
            || value.Turnouts.Any(row => row is null)
            || value.Signals.Any(row => row is null))
        {
            return false;
        }
        // Route rows may name only trains present in the session; the set gives constant-time
        // membership checks.
        HashSet<Guid> trainIds = session.Trains.Select(row => row.TrainId).ToHashSet();
        // Manual-switch and block-end-lock rules are delegated to their own validators; either
        // failure rejects the snapshot.
        if (!SimulationManualSwitchValidation.IsValid(value, session)
            || !PhysicalDispatchValidation.ValidBlockEndLocks(value.BlockEndLocks))
        {
            return false;
        }
        // Uniqueness is by RouteId, by canonical turnout key and by SignalNodeId. Because turnout
        // ids are compared in canonical D form, the N and D spellings of one GUID count as
        // duplicates, while "X" and "X/2" stay distinct.
        return value.Routes.Select(row => row.RouteId).Distinct().Count()
                == value.Routes.Length
            && value.Turnouts.Select(row => DispatchIdentityKey(row.TurnoutId)).Distinct(StringComparer.Ordinal).Count()
                == value.Turnouts.Length
            && value.Signals.Select(row => row.SignalNodeId).Distinct().Count()
                == value.Signals.Length
            && value.Routes.All(row =>
                row.RouteId != Guid.Empty
                && ValidSimulationName(row.Name)
                && row.Phase is "Idle" or "Requesting" or "HeldPendingManual" or "Locked" or "Active"
                    or "Retained" or "ReleasePending" or "Releasing"
                && (row.TrainId is not { } routeTrainId || trainIds.Contains(routeTrainId))
                && row.EntranceSignalId != Guid.Empty
                && row.ExitSignalId != Guid.Empty
                && ValidRouteAutomationObservation(row))
            && value.Turnouts.All(row =>
                ValidDispatchIdentity(row.TurnoutId, true)
                && ValidSimulationName(row.Name)
                && row.Position is "Unknown" or "Normal" or "Reverse")
            && value.Signals.All(row =>
                row.SignalNodeId != Guid.Empty
                && ValidSimulationName(row.Name)
                && row.SystemCode is not null
                && (row.SystemCode.Length == 0 || ValidSimulationName(row.SystemCode))
                && row.Aspect is "Unknown" or "Stop" or "Approach" or "Clear" or "Restricting"
                    or "AdvanceApproach" or "ApproachLimited" or "ApproachMedium" or "LimitedClear"
                && (row.AspectCode is null || ValidSimulationName(row.AspectCode))
                && (row.AspectName is null || ValidSimulationName(row.AspectName))
                && row.MaximumSpeedMph is null or >= 0
                && !(row.OperatorHeld && !row.IsHeld)
                && SignalAspectProtocol.ValidRow(
                    row.AspectControl,
                    row.AspectController,
                    row.AspectChoices)
                && SignalLogicProtocol.ValidLogic(row.SignalLogic)
                && SignalLogicProtocol.ValidAttachment(row.Attachment)
                && row.MastId != Guid.Empty
                && SignalLogicProtocol.ValidCells(row.CellIds));
    }

    /// <summary>
    /// Typed mirror of ValidSerializedRouteAutomation, applied to each deserialized route row in a
    /// dispatch snapshot.
    /// </summary>
    private static bool ValidRouteAutomationObservation(
        SimulationRouteObservation row)
    {
        bool claimed = row.AutomationRuleId is not null;
        // The rule id and the claim key must both be null or both be set.
        if (claimed != (row.AutomationClaimKey is not null))
        {
            return false;
        }
        if (claimed)
        {
            // A claimed route must have a non-empty rule id, a valid claim key, a phase other than
            // "Idle" and a train, and must not be suspended.
            if (row.AutomationRuleId == Guid.Empty
                || !ValidAutomationClaimKey(row.AutomationClaimKey)
                || row.Phase == "Idle"
                || row.TrainId is null
                || row.AutomationSuspended)
            {
                return false;
            }
        }
        // A pending release is allowed only on a claimed route; unclaimed rows must report it
        // false.
        return !row.AutomationReleasePending || claimed;
    }

    // Compare turnout identities by their canonical form; a "/2" suffix stays
    // distinct.
    private static string? DispatchIdentityKey(string? value) =>
        ValidDispatchIdentity(value, true)
            ? value!.EndsWith("/2", StringComparison.Ordinal)
                ? $"{Guid.Parse(value[..^2]):D}/2"
                : Guid.Parse(value).ToString("D")
            : null;

    // Normalizes the reason text of the snapshot and of every row.
    private static SimulationDispatchSnapshot? NormalizeDispatch(SimulationDispatchSnapshot? value)
    {
        // A null snapshot passes through as null. Otherwise the with-expressions build new records
        // and rebuild all three row arrays with normalized reasons, leaving every other field as
        // it was.
        return value is null
            ? null
            : value with
            {
                Reason = SimulationReason(value.Reason),
                Routes = value.Routes.Select(row => row with
                {
                    Reason = SimulationReason(row.Reason)
                }).ToImmutableArray(),
                Turnouts = value.Turnouts.Select(row => row with
                {
                    Reason = SimulationReason(row.Reason)
                }).ToImmutableArray(),
                Signals = value.Signals.Select(row => row with
                {
                    Reason = SimulationReason(row.Reason)
                }).ToImmutableArray()
            };
    }

    /// <summary>
    /// Shape-checks the serialized schedules payload; value ranges and cross-field rules are left
    /// to the typed validators below.
    /// </summary>
    private static bool ValidSerializedSchedules(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            // A null payload is accepted as "no schedule data".
            return true;
        }
        // The top level must be an object with exactly these fields. revision must fit Int64,
        // catalogPresent must be a boolean, the catalog may hold at most 4096 schedules, and runs
        // is capped at AutomationMaximumDecisions.
        if (!CompleteKnownObject(
                value,
                new[] { "revision", "catalogPresent", "schedules", "runs", "reason" },
                nameof(ValidSerializedSchedules))
            || !value.TryGetProperty("revision", out JsonElement revision)
            || revision.ValueKind != JsonValueKind.Number
            || !revision.TryGetInt64(out _)
            || !value.TryGetProperty("catalogPresent", out JsonElement presence)
            || presence.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !value.TryGetProperty("schedules", out JsonElement catalog)
            || catalog.ValueKind != JsonValueKind.Array
            || catalog.GetArrayLength() > 4096
            || !value.TryGetProperty("runs", out JsonElement runs)
            || runs.ValueKind != JsonValueKind.Array
            || runs.GetArrayLength() > AutomationMaximumDecisions)
        {
            return false;
        }
        foreach (JsonElement item in catalog.EnumerateArray())
        {
            // The second name list holds properties that the checks below treat as possibly
            // absent. pattern and the older startRetry may be missing or null, but if present they
            // must be well formed. legCount must fit Int32.
            if (!CompleteKnownObject(
                    item,
                    new[] { "scheduleId", "name", "legCount", "refusalReason" },
                    new[] { "pattern", "startRetry" },
                    nameof(ValidSerializedSchedules))
                || item.TryGetProperty("pattern", out JsonElement pattern)
                    && pattern.ValueKind != JsonValueKind.Null
                    && !ValidSerializedSchedulePattern(pattern)
                || item.TryGetProperty("startRetry", out JsonElement legacyRetry)
                    && legacyRetry.ValueKind != JsonValueKind.Null
                    && !ValidSerializedStartRetry(legacyRetry)
                || !ScheduleInteger(item, "legCount"))
            {
                return false;
            }
        }
        foreach (JsonElement item in runs.EnumerateArray())
        {
            // In a run row, startRetry, cycle and shuttle may be absent or null.
            // destinationBlockId may be absent, but when present it must be a non-empty GUID
            // string, and null is rejected.
            if (!CompleteKnownObject(
                    item,
                    new[]
                    {
                        "runId", "scheduleId", "trainId", "status", "legIndex",
                        "legCount", "remainingDelayMs", "remainingDistanceMm", "reason"
                    },
                    new[] { "startRetry", "cycle", "shuttle", "destinationBlockId" },
                    nameof(ValidSerializedSchedules))
                || item.TryGetProperty("startRetry", out JsonElement retry)
                    && retry.ValueKind != JsonValueKind.Null
                    && !ValidSerializedStartRetry(retry)
                || item.TryGetProperty("destinationBlockId", out JsonElement destination)
                    && (destination.ValueKind != JsonValueKind.String
                        || !destination.TryGetGuid(out Guid destinationId)
                        || destinationId == Guid.Empty)
                || item.TryGetProperty("cycle", out JsonElement cycle)
                    && cycle.ValueKind != JsonValueKind.Null
                    && !ValidSerializedScheduleCycle(cycle)
                || item.TryGetProperty("shuttle", out JsonElement shuttle)
                    && shuttle.ValueKind != JsonValueKind.Null
                    && !ValidSerializedScheduleShuttle(shuttle)
                || !ScheduleInteger(item, "legIndex")
                || !ScheduleInteger(item, "legCount")
                || !ScheduleInteger(item, "remainingDelayMs")
                || !item.TryGetProperty("remainingDistanceMm", out JsonElement distance)
                || distance.ValueKind != JsonValueKind.Null
                    && (distance.ValueKind != JsonValueKind.Number
                        || !distance.TryGetDouble(out _)))
            {
                return false;
            }
        }
        // Every catalog entry and run passed its shape check.
        return true;
    }

    /// <summary>
    /// Any string is accepted as the pattern type here; ValidActiveSchedulePattern later gives
    /// "cycle" and "shuttle" meaning. repeatCount must fit Int32.
    /// </summary>
    private static bool ValidSerializedSchedulePattern(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null
        || CompleteKnownObject(
                value,
                new[] { "type", "repeatCount" },
                nameof(ValidSerializedSchedulePattern))
            && value.TryGetProperty("type", out JsonElement type)
            && type.ValueKind == JsonValueKind.String
            && ScheduleInteger(value, "repeatCount");

    /// <summary>
    /// Lap counters must fit Int64 and remainingRestarts must fit Int32; null is accepted as "no
    /// cycle".
    /// </summary>
    private static bool ValidSerializedScheduleCycle(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null
        || CompleteKnownObject(
                value,
                new[] { "plannedLaps", "completedLaps", "currentLap", "remainingRestarts" },
                nameof(ValidSerializedScheduleCycle))
            && ScheduleLong(value, "plannedLaps")
            && ScheduleLong(value, "completedLaps")
            && ScheduleLong(value, "currentLap")
            && ScheduleInteger(value, "remainingRestarts");
    /// <summary>
    /// Same shape as a cycle, with trip counters plus a required boolean reversed flag.
    /// </summary>
    private static bool ValidSerializedScheduleShuttle(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null
        || CompleteKnownObject(
                value,
                new[] { "plannedTrips", "completedTrips", "currentTrip", "remainingRestarts", "reversed" },
                nameof(ValidSerializedScheduleShuttle))
            && ScheduleLong(value, "plannedTrips")
            && ScheduleLong(value, "completedTrips")
            && ScheduleLong(value, "currentTrip")
            && ScheduleInteger(value, "remainingRestarts")
            && value.TryGetProperty("reversed", out JsonElement reversed)
            && reversed.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// A run without a cycle passes. For example, with PlannedLaps 3 and CurrentLap 2,
    /// RemainingRestarts must be 1 and CompletedLaps must be 1 or 2. It may be 2 only while
    /// LegIndex is the last leg (LegCount - 1).
    /// </summary>
    private static bool ValidScheduleCycle(SimulationScheduleRunObservation row)
    {
        if (row.Cycle is not { } cycle)
        {
            return true;
        }
        // 2147483648 is one more than int.MaxValue, and at least two laps are required.
        // CompletedLaps either trails CurrentLap by one (lap in progress) or equals it (lap just
        // finished).
        if (cycle.PlannedLaps is < 2 or > 2147483648L
            || cycle.CurrentLap < 1
            || cycle.CurrentLap > cycle.PlannedLaps
            || cycle.CompletedLaps != cycle.CurrentLap - 1
                && cycle.CompletedLaps != cycle.CurrentLap
            || cycle.RemainingRestarts < 0
            || cycle.RemainingRestarts != cycle.PlannedLaps - cycle.CurrentLap
            || cycle.CompletedLaps == cycle.CurrentLap && row.LegIndex != row.LegCount - 1)
        {
            return false;
        }
        // A starting or expired run must sit on lap 1 with none completed. A completed run must
        // have finished every lap with no remaining delay and a distance of null or 0. Other
        // statuses add no constraint.
        return row.Status switch
        {
            "starting" or "expired" =>
                cycle.CurrentLap == 1 && cycle.CompletedLaps == 0,
            "completed" =>
                cycle.CompletedLaps == cycle.PlannedLaps
                && cycle.CurrentLap == cycle.PlannedLaps
                && row.RemainingDelayMs == 0
                && row.RemainingDistanceMm is null or 0,
            _ => true
        };
    }
    /// <summary>
    /// A run without a shuttle passes. A shuttle excludes a cycle, and the direction alternates:
    /// odd trips run forward and even trips reversed.
    /// </summary>
    private static bool ValidScheduleShuttle(SimulationScheduleRunObservation row)
    {
        if (row.Shuttle is not { } shuttle)
        {
            return true;
        }
        // For example, with PlannedTrips 4 and CurrentTrip 3, Reversed must be false and
        // RemainingRestarts 1. If CompletedTrips is 3, LegIndex must be LegCount - 1; on a
        // reversed trip it must be 0, since that trip ends at the first leg.
        if (row.Cycle is not null
            || shuttle.PlannedTrips is < 2 or > 2147483648L
            || shuttle.CurrentTrip < 1
            || shuttle.CurrentTrip > shuttle.PlannedTrips
            || shuttle.CompletedTrips != shuttle.CurrentTrip - 1
                && shuttle.CompletedTrips != shuttle.CurrentTrip
            || shuttle.RemainingRestarts < 0
            || shuttle.RemainingRestarts != shuttle.PlannedTrips - shuttle.CurrentTrip
            || shuttle.Reversed != (shuttle.CurrentTrip % 2 == 0)
            || shuttle.CompletedTrips == shuttle.CurrentTrip
                && row.LegIndex != (shuttle.Reversed ? 0 : row.LegCount - 1))
        {
            return false;
        }
        // Status rules match the cycle case, counted in trips instead of laps.
        return row.Status switch
        {
            "starting" or "expired" =>
                shuttle.CurrentTrip == 1 && shuttle.CompletedTrips == 0,
            "completed" =>
                shuttle.CompletedTrips == shuttle.PlannedTrips
                && shuttle.CurrentTrip == shuttle.PlannedTrips
                && row.RemainingDelayMs == 0
                && row.RemainingDistanceMm is null or 0,
            _ => true
        };
    }

    /// <summary>
    /// Leg counts must match, unless the pattern type is "none" or PathGraph is set, in which case
    /// the run may have fewer legs. For example, a 5-leg schedule allows a 3-leg run only then. A
    /// null pattern never counts as "none".
    /// </summary>
    private static bool ValidActiveLegCount(
        SimulationScheduleObservation schedule,
        SimulationScheduleRunObservation run) =>
        schedule.LegCount == run.LegCount
        || (schedule.Pattern?.Type == "none"
            || schedule.PathGraph)
        && run.LegCount < schedule.LegCount;

    private static bool ValidActiveSchedulePattern(
        SimulationScheduleObservation schedule,
        SimulationScheduleRunObservation run)
    {
        // A null pattern accepts any run. For "cycle" with RepeatCount 2, the run needs a cycle
        // with 3 planned laps and no shuttle, and a missing cycle compares null against 3 and
        // fails. Any other type forbids both cycle and shuttle.
        return schedule.Pattern is null || schedule.Pattern.Type switch
        {
            "cycle" =>
                run.Shuttle is null
                && run.Cycle?.PlannedLaps == schedule.Pattern.RepeatCount + 1,
            "shuttle" =>
                run.Cycle is null
                && run.Shuttle?.PlannedTrips == schedule.Pattern.RepeatCount + 1,
            _ => run.Cycle is null && run.Shuttle is null
        };
    }

    /// <summary>
    /// Null is accepted. Otherwise the window, remaining window and attempts must fit Int64, the
    /// tick count must fit Int32, and lastRefusal must be a string.
    /// </summary>
    private static bool ValidSerializedStartRetry(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Null
            || CompleteKnownObject(
                    value,
                    new[]
                    {
                        "windowMs", "remainingWindowMs", "attempts", "remainingRetryTicks",
                        "lastRefusal"
                    },
                    nameof(ValidSerializedStartRetry))
                && ScheduleLong(value, "windowMs")
                && ScheduleLong(value, "remainingWindowMs")
                && ScheduleLong(value, "attempts")
                && ScheduleInteger(value, "remainingRetryTicks")
                && value.TryGetProperty("lastRefusal", out JsonElement lastRefusal)
                && lastRefusal.ValueKind == JsonValueKind.String;
    }

    /// <summary>
    /// TryGetInt64 also rejects fractional or out-of-range numbers; for example, 1.5 fails.
    /// </summary>
    private static bool ScheduleLong(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out _);

    /// <summary>
    /// Checks a run's start-retry state against its status and leg position.
    /// </summary>
    private static bool ValidScheduleStartRetry(
        SimulationScheduleRunObservation row)
    {
        if (row.StartRetry is not { } retry)
        {
            // A starting/expired row can never hide typed state in Reason text.
            return row.Status is not ("starting" or "expired");
        }
        // The window is a whole number of seconds, from 1 s up to int.MaxValue seconds, and the
        // remaining window falls in 100 ms steps. For example, window 5000 and remaining 2300 give
        // 2700 ms elapsed, so at most 1 + 2 = 3 attempts and at most (5000 + 99) / 100 = 50 ticks.
        // The refusal must be 1 to 120 characters of a-z, 0-9 or '_'.
        if (retry.WindowMs is < 1000 or > 2147483647000L
            || retry.WindowMs % 1000 != 0
            || retry.RemainingWindowMs is < 0
            || retry.RemainingWindowMs > retry.WindowMs
            || retry.RemainingWindowMs % 100 != 0
            || retry.Attempts is < 1
            || retry.Attempts > 1
                + (retry.WindowMs - retry.RemainingWindowMs) / 1000
            || retry.RemainingRetryTicks is < 0
            || retry.RemainingRetryTicks > (retry.WindowMs + 99) / 100
            || retry.LastRefusal is not { Length: > 0 and <= 120 } refusal
            || !refusal.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
        {
            return false;
        }
        // A starting or expired run has not moved yet: it must be on leg 0 with no delay and no
        // distance.
        if (row.Status is "starting" or "expired")
        {
            if (row.LegIndex != 0
                || row.RemainingDelayMs != 0
                || row.RemainingDistanceMm is not null)
            {
                return false;
            }
            // A starting run still needs retry ticks left. An expired run must have used up both
            // the window and the ticks and must carry the window-expired reason.
            return row.Status == "starting"
                ? retry.RemainingRetryTicks > 0
                : retry.RemainingWindowMs == 0
                    && retry.RemainingRetryTicks == 0
                    && row.Reason == "simulation_schedule_start_window_expired";
        }
        return true;
    }

    /// <summary>
    /// TryGetInt32 rejects values outside Int32 and fractional values; for example, 3000000000
    /// fails here but would pass ScheduleLong.
    /// </summary>
    private static bool ScheduleInteger(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out _);
}

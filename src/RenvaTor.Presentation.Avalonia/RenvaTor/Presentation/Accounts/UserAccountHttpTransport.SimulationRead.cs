/*
 * Reads a simulation response in two passes and returns it, or a failure result whose reason is
 * "simulation_payload_invalid". The first pass walks the raw JSON through a JsonDocument, checking
 * property names, value kinds and array size caps for the root, the session, its trains and
 * placement edges, and each optional feature section. The second pass deserializes the same bytes
 * into SimulationSessionResult and checks the typed model with ValidSimulationSnapshot and the
 * per-feature validators, each matched against the session. The result then gets the account read
 * in the first pass, and its reason strings are passed through SimulationReason.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// The bytes are parsed twice, once as a JsonDocument for shape checks and once by
    /// JsonSerializer, so the two passes always see the same payload.
    /// </summary>
    private static SimulationSessionResult ReadSimulation(byte[] bytes)
    {
        // Depth is capped before any checks run; a payload that is too deep or malformed makes
        // Parse throw, and nothing here catches that.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = PhysicalOperationsMaximumJsonDepth });
        var root = document.RootElement;
        // The checks short-circuit left to right, so ReadAccount runs only after the root passes
        // UniqueKnownObject. The session may be an object or null, success must be a JSON boolean
        // and errorMessage a string or null; any other kind fails.
        if (!UniqueKnownObject(root, ["success", "account", "session", "errorMessage", "formation", "freight", "industry", "inspection", "diagram", "mechanic", "usage", "trackWork"], "ReadSimulation") || !root.TryGetProperty("account", out var accountElement) || ReadAccount(accountElement) is not { } account ||
            !root.TryGetProperty("session", out var sessionElement) || (sessionElement.ValueKind != JsonValueKind.Object && sessionElement.ValueKind != JsonValueKind.Null) ||
            !root.TryGetProperty("success", out var successElement) || successElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            !root.TryGetProperty("errorMessage", out var errorElement) || errorElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
            return SimulationFailure("simulation_payload_invalid");
        // Each feature section is optional here: an absent property passes, and a present one must
        // satisfy its own shape check.
        if (root.TryGetProperty("formation", out var formationElement) && !ValidSerializedFormation(formationElement))
            return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("freight", out var freightElement) && !ValidSerializedFreight(freightElement)) return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("industry", out var industryElement) && !ValidSerializedIndustry(industryElement)) return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("inspection", out var inspectionElement) && !ValidSerializedInspection(inspectionElement))
            return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("usage", out var usageElement) && !ValidSerializedUsage(usageElement)) return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("mechanic", out var mechanicElement) && !ValidSerializedMechanic(mechanicElement)) return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("diagram", out var diagramElement) && !ValidSerializedDiagram(diagramElement)) return SimulationFailure("simulation_payload_invalid");
        if (root.TryGetProperty("trackWork", out var trackWorkElement) && !ValidSerializedTrackWork(trackWorkElement)) return SimulationFailure("simulation_payload_invalid");
        // A null session skips all session shape checks; any feature section that is present still
        // fails later, because the typed checks require a session.
        if (sessionElement.ValueKind == JsonValueKind.Object)
        {
            // The session is checked against two name lists, and the later checks read the second
            // list's sections, such as stepConfirmations and excludedTrains, only through
            // TryGetProperty.
            if (!CompleteKnownObject(sessionElement, ["sessionId", "organizationId", "mountId", "layoutId", "definitionRevision",
                "layoutName", "status", "revision", "completedTick", "trains", "placementEdges", "savedStateRevision", "reason"],
                ["dispatch", "clock", "schedules", "profile", "operations", "occupancy", "automation", "episode", "ruleNotifications",
                    "startingPositions", "firstTrain", "excludedTrains", "stepConfirmations"], "ReadSimulation"))
                return SimulationFailure("simulation_payload_invalid");
            // stepConfirmations must be an array of at most 256 objects. Any stops at the first
            // row that is not an object or fails its name check.
            if (sessionElement.TryGetProperty("stepConfirmations", out var stepConfirmations) && (stepConfirmations.ValueKind != JsonValueKind.Array || stepConfirmations.GetArrayLength() > 256 ||
                    stepConfirmations.EnumerateArray().Any(row => row.ValueKind != JsonValueKind.Object || !CompleteKnownObject(
                        row, ["id", "kind", "trainId", "trainName", "sinceUtc"],
                        StepConfirmationValidation.OptionalFields, "ReadSimulation"))))
                return SimulationFailure("simulation_payload_invalid");
            // excludedTrains shares the 4096-row cap used for trains, and each row must be an
            // object with exactly trainId, name and reason.
            if (sessionElement.TryGetProperty("excludedTrains", out var excluded) && (excluded.ValueKind != JsonValueKind.Array || excluded.GetArrayLength() > 4096 || excluded.EnumerateArray().Any(row => row.ValueKind != JsonValueKind.Object ||
                    !CompleteKnownObject(row, ["trainId", "name", "reason"], "ReadSimulation"))))
                return SimulationFailure("simulation_payload_invalid");
            if (sessionElement.TryGetProperty("ruleNotifications", out var ruleNotifications) && !RuleNotificationShape(ruleNotifications))
                return SimulationFailure("simulation_payload_invalid");
            // startingPositions may be explicitly null; only non-null values go to
            // StartingPositionShape.
            if (sessionElement.TryGetProperty("startingPositions", out var startingPositions) && startingPositions.ValueKind != JsonValueKind.Null &&
                !StartingPositionShape(startingPositions)) return SimulationFailure("simulation_payload_invalid");
            // The results are discarded because a missing property leaves the out value as a
            // default JsonElement whose ValueKind is Undefined. That is why the check below treats
            // Undefined like null for most sections.
            _ = sessionElement.TryGetProperty("dispatch", out var serializedDispatch);
            _ = sessionElement.TryGetProperty("clock", out var serializedClock);
            _ = sessionElement.TryGetProperty("schedules", out var serializedSchedules);
            _ = sessionElement.TryGetProperty("profile", out var serializedProfile);
            _ = sessionElement.TryGetProperty("operations", out var serializedOperations);
            _ = sessionElement.TryGetProperty("occupancy", out var serializedOccupancy);
            _ = sessionElement.TryGetProperty("automation", out var serializedAutomation);
            // Since && binds tighter than ||, each line pairs a kind test with its validator.
            // profile is stricter than the others: it may be absent, but if present it must be
            // exactly the string "Arcade" or "OperatingSession", and JSON null fails. trains and
            // placementEdges are required arrays, capped at 4096 and 65536 rows, the same caps
            // ValidSimulationSnapshot applies.
            if (serializedOccupancy.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null &&
                    !ValidSerializedOccupancy(serializedOccupancy) ||
                serializedAutomation.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null &&
                    !ValidSerializedAutomation(serializedAutomation) ||
                (serializedProfile.ValueKind != JsonValueKind.Undefined && !(serializedProfile.ValueKind == JsonValueKind.String && serializedProfile.GetString() is "Arcade" or "OperatingSession")) ||
                serializedOperations.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && !ValidSerializedOperations(serializedOperations) ||
                serializedDispatch.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && !ValidSerializedDispatch(serializedDispatch) ||
                serializedClock.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && !ValidSerializedClock(serializedClock) ||
                serializedSchedules.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && !ValidSerializedSchedules(serializedSchedules) ||
                !sessionElement.TryGetProperty("trains", out var serializedTrains) || serializedTrains.ValueKind != JsonValueKind.Array ||
                    serializedTrains.GetArrayLength() > 4096 || !sessionElement.TryGetProperty("placementEdges", out var serializedEdges) ||
                    serializedEdges.ValueKind != JsonValueKind.Array || serializedEdges.GetArrayLength() > 65536) return SimulationFailure("simulation_payload_invalid");
            // Each train row must carry all ten listed fields. civilSpeed, lap and turnoutSpeed go
            // through their shape helpers only when present.
            foreach (var row in serializedTrains.EnumerateArray())
            {
                if (!CompleteKnownObject(row, ["trainId", "name", "requestedStep", "effectiveStep", "forward", "edgeId", "offsetMm",
                        "speedMmPerSecond", "holdReason", "lengthMm"], ["civilSpeed", "turnoutSpeed", "simulatedVisibleDistanceMm",
                        "restrictedMovements", "symbol", "tag", "lap", "coupling", "driveRefusal"], "ReadSimulation") ||
                    (row.TryGetProperty("civilSpeed", out var serializedCivilSpeed) && !CivilSpeedShape(serializedCivilSpeed)) ||
                    (row.TryGetProperty("lap", out var serializedLap) && !LapShape(serializedLap)) ||
                    (row.TryGetProperty("turnoutSpeed", out var serializedTurnoutSpeed) && !TurnoutSpeedShape(serializedTurnoutSpeed)))
                    return SimulationFailure("simulation_payload_invalid");
            }
            // Placement edges need edgeId, name, lengthMm and bidirectional; sourceName and
            // targetName are also listed for the name check.
            foreach (var row in serializedEdges.EnumerateArray())
                if (!CompleteKnownObject(row, ["edgeId", "name", "lengthMm", "bidirectional"], ["sourceName", "targetName"], "ReadSimulation"))
                    return SimulationFailure("simulation_payload_invalid");
        }
        // Uses the shared AccountProtocol.Json options, so the typed model follows the same naming
        // rules as the other account reads.
        var result = JsonSerializer.Deserialize<SimulationSessionResult>(bytes, AccountProtocol.Json);
        // A result that claims success fails unless the account operates locally and errorMessage
        // is null. Each feature section present in the result needs a non-null session and must
        // validate against it. For example, a diagram with a null session fails even if the
        // diagram alone is well formed.
        if (result is null ||
            result.Success && !(RenvaTor.Runtime.Contracts.UserAccountOperating.OperatesLocally(account) &&
                result.ErrorMessage is null) ||
            result.Session is { } model && !ValidSimulationSnapshot(model) ||
            result.Diagram is { } diagram && (result.Session is not { } checkedSession ||
                !SimulationDiagramValidation.IsValid(diagram, checkedSession)) ||
            result.Formation is { } formation && (result.Session is not { } formationSession ||
                !SimulationFormationValidation.IsValid(formation, formationSession)) ||
            result.Usage is { } usage && (result.Session is not { } usageSession ||
                !SimulationUsageValidation.IsValid(usage, usageSession)) ||
            result.Mechanic is { } mechanic && (result.Session is not { } mechanicSession ||
                !SimulationMechanicValidation.IsValid(mechanic, mechanicSession)) ||
            result.Inspection is { } inspection && (result.Session is not { } inspectionSession ||
                !SimulationInspectionValidation.IsValid(inspection, inspectionSession)) ||
            result.Industry is { } industry && (result.Session is not { } industrySession ||
                !SimulationIndustryValidation.IsValid(industry, industrySession)) ||
            result.Freight is { } freight && (result.Session is not { } freightSession ||
                !SimulationFreightValidation.IsValid(freight, freightSession)) ||
            result.TrackWork is { } trackWork && (result.Session is not { } trackWorkSession ||
                !SimulationTrackWorkValidation.IsValid(trackWork, trackWorkSession))) return SimulationFailure("simulation_payload_invalid");
        // The account from ReadAccount replaces whatever was deserialized. The trains array is
        // rebuilt so that HoldReason and DriveRefusal are normalized too, and Dispatch and
        // Schedules are normalized before the result is returned.
        return result with
        {
            Account = account,
            ErrorMessage = SimulationReason(result.ErrorMessage),
            Session = result.Session is null ? null : result.Session with
            {
                Reason = SimulationReason(result.Session.Reason),
                Trains = [.. result.Session.Trains.Select(row => row with
                {
                    HoldReason = SimulationReason(row.HoldReason),
                    DriveRefusal = SimulationReason(row.DriveRefusal),
                })],
                Dispatch = NormalizeDispatch(result.Session.Dispatch),
                Schedules = NormalizeSchedules(result.Session.Schedules),
            },
        };
    }

    /// <summary>
    /// All conditions are chained with &amp;&amp;. The ids must be non-empty, DefinitionRevision
    /// must be positive, the counters must be non-negative and status must be one of the five
    /// listed values. Train and edge ids must be unique: two trains sharing a TrainId give fewer
    /// distinct ids than rows, and the snapshot fails. Train steps must fall within
    /// 0..AutomationMaximumDecisions and lengths within 0..1,000,000 mm, while edge lengths must be
    /// strictly positive. In the final clause, "Arcade" requires Operations to be null,
    /// "OperatingSession" requires a valid Operations snapshot, and any other Profile value fails.
    /// </summary>
    internal static bool ValidSimulationSnapshot(SimulationSessionSnapshot value) =>
        RuleNotificationValidation.MatchesScope(value.RuleNotifications, value.MountId, value.OrganizationId, value.LayoutId,
            value.SessionId) && EpisodeSnapshotValidation.Valid(value.Episode, value.OrganizationId, value.LayoutId) &&
        value.SessionId != Guid.Empty && value.OrganizationId != Guid.Empty && value.MountId != Guid.Empty &&
        value.LayoutId != Guid.Empty && value.DefinitionRevision > 0 && value.Revision >= 0 &&
        value.CompletedTick >= 0 && value.SavedStateRevision >= 0 && ValidSimulationName(value.LayoutName) &&
        value.Status is "running" or "paused" or "ending" or "ended" or "faulted" && !value.Trains.IsDefault && value.Trains.Length <= 4096 &&
        !value.PlacementEdges.IsDefault && value.PlacementEdges.Length <= 65536 &&
        value.Trains.All(row => row is not null) && value.PlacementEdges.All(row => row is not null) &&
        value.Trains.Select(row => row.TrainId).Distinct().Count() == value.Trains.Length &&
        value.PlacementEdges.Select(row => row.EdgeId).Distinct().Count() == value.PlacementEdges.Length &&
        value.Trains.All(row => row.TrainId != Guid.Empty && ValidSimulationName(row.Name) &&
            row.RequestedStep is >= 0 and <= AutomationMaximumDecisions &&
            row.EffectiveStep is >= 0 and <= AutomationMaximumDecisions &&
            row.EdgeId != Guid.Empty &&
            double.IsFinite(row.OffsetMm) && row.OffsetMm >= 0 &&
            double.IsFinite(row.SpeedMmPerSecond) && row.SpeedMmPerSecond >= 0 &&
            double.IsFinite(row.LengthMm) && row.LengthMm is >= 0 and <= 1_000_000 &&
            SimulationRestrictedValidation.Valid(row) && CivilSpeedValidation.ValidSimulation(row.CivilSpeed) &&
            TurnoutSpeedValidation.Valid(row.TurnoutSpeed) && TrainSymbolProtocol.IsValid(row.Symbol) &&
            TrainTagProtocol.IsValid(row.Tag) && TrainLapProtocol.ValidObservation(row.Lap)) &&
        value.PlacementEdges.All(row => row.EdgeId != Guid.Empty && ValidSimulationName(row.Name) && double.IsFinite(row.LengthMm) &&
            row.LengthMm > 0) && (value.Occupancy is null || SimulationDiagramValidation.ValidOccupancy(value.Occupancy, value)) &&
        TrainStartingPositionValidation.Valid(value.StartingPositions, source: "simulation") &&
        SimulationFirstTrainValidation.Valid(value.FirstTrain, value.Trains) &&
        ValidExcludedTrains(value.ExcludedTrains, value.Trains) && StepConfirmationValidation.Valid(value.StepConfirmations) &&
        (value.Automation is null || ValidAutomationSnapshot(value.Automation)) &&
        (value.Dispatch is null || ValidDispatchSnapshot(value.Dispatch, value)) &&
        (value.Clock is null || ValidClockSnapshot(value.Clock, value.Status)) &&
        (value.Schedules is null || ValidScheduleSnapshot(value.Schedules, value.Trains)) &&
        (value.Profile == "Arcade" ? value.Operations is null :
            value.Profile == "OperatingSession" && value.Operations is { } operations &&
            ValidOperationsSnapshot(operations, value));

    /// <summary>
    /// A lap may be null, or an object with blockId, blockName and laps and, per its second list,
    /// lastLapMilliseconds.
    /// </summary>
    private static bool LapShape(JsonElement value) => value.ValueKind == JsonValueKind.Null ||
        CompleteKnownObject(value, ["blockId", "blockName", "laps"], ["lastLapMilliseconds"], "LapShape");

    /// <summary>
    /// An excluded train must not also appear in trains, and its reason must already be in
    /// normalized form, so SimulationReason returns it unchanged. For example, "Blocked" maps to
    /// "simulation_unavailable", which differs, so the row fails. Names may be at most 240
    /// characters with no control characters, and excluded ids must be unique among themselves.
    /// </summary>
    internal static bool ValidExcludedTrains(ImmutableArray<RenvaTor.Runtime.Contracts.SimulationExcludedTrain> rows,
        ImmutableArray<RenvaTor.Runtime.Contracts.SimulationTrainObservation> trains) => !rows.IsDefault && rows.Length <= 4096 &&
        rows.All(row => row is not null && row.TrainId != Guid.Empty && row.Name is not null && row.Name.Length <= 240 &&
            !row.Name.Any(char.IsControl) && row.Reason is not null && SimulationReason(row.Reason) == row.Reason &&
            trains.All(train => train.TrainId != row.TrainId)) &&
        rows.Select(row => row.TrainId).Distinct().Count() == rows.Length;

    /// <summary>
    /// Rejects null, empty or whitespace-only names, names longer than 512 characters, and names
    /// with any control character.
    /// </summary>
    private static bool ValidSimulationName(string value) => !string.IsNullOrWhiteSpace(value) &&
        value.Length <= 512 && !value.Any(char.IsControl);

    /// <summary>
    /// Null stays null. Other values are kept only if they have 1 to AutomationMaximumDecisions
    /// characters, all lowercase ASCII letters, digits or underscores. For example, "track_blocked"
    /// is kept, while "Track Blocked" or "" becomes "simulation_unavailable".
    /// </summary>
    private static string? SimulationReason(string? value) => value is null ? null :
        value.Length is > 0 and <= AutomationMaximumDecisions &&
            value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? value : "simulation_unavailable";

    /// <summary>
    /// Builds the failed result returned by every rejection in ReadSimulation, with Success false,
    /// no session, an authenticated account snapshot whose other values are empty, and the given
    /// reason.
    /// </summary>
    internal static SimulationSessionResult SimulationFailure(string reason) => new(
        false, new UserAccountSnapshot(UserAccountStatus.Authenticated, null, null, null, null, false), null, reason);

    /// <summary>
    /// A clock may be null, or an object with exactly the five listed names. revision must fit in
    /// Int64 and ratio in a float. time must be a parseable string ending in "Z" or "+00:00", so a
    /// string ending in "+01:00" fails even though it parses.
    /// </summary>
    private static bool ValidSerializedClock(JsonElement clock) => clock.ValueKind == JsonValueKind.Null || CompleteKnownObject(clock, [
        "revision", "time", "ratio", "running", "advancing"], "ValidSerializedClock") &&
        clock.TryGetProperty("revision", out var revision) && revision.ValueKind == JsonValueKind.Number &&
            revision.TryGetInt64(out _) && clock.TryGetProperty("time", out var time) &&
            time.ValueKind == JsonValueKind.String && time.GetString() is { } timeText &&
            (timeText.EndsWith('Z') || timeText.EndsWith("+00:00", StringComparison.Ordinal)) &&
            time.TryGetDateTimeOffset(out _) && clock.TryGetProperty("ratio", out var ratio) &&
            ratio.ValueKind == JsonValueKind.Number && ratio.TryGetSingle(out _) &&
            clock.TryGetProperty("running", out var running) && running.ValueKind is JsonValueKind.True or JsonValueKind.False &&
            clock.TryGetProperty("advancing", out var advancing) && advancing.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// The typed check is stricter than the raw one: revision must be positive, the offset zero,
    /// and the time not MinValue and a whole number of milliseconds. ratio must be finite within
    /// 0..60. Advancing requires running, a positive ratio and status "running", while running
    /// alone also allows "paused". For example, running true with advancing false under "paused"
    /// passes, but advancing true under "paused" fails.
    /// </summary>
    private static bool ValidClockSnapshot(SimulationClockSnapshot clock, string status) => clock is {
        Revision: > 0, Time.Offset.Ticks: 0 } && clock.Time != DateTimeOffset.MinValue &&
        clock.Time.UtcTicks % TimeSpan.TicksPerMillisecond == 0 &&
        float.IsFinite(clock.Ratio) && clock.Ratio is >= 0 and <= 60 &&
        (!clock.Advancing || (clock.Running && clock.Ratio > 0 && status == "running")) &&
        (!clock.Running || status is "running" or "paused") && (clock.Running || !clock.Advancing);

    /// <summary>
    /// A null dispatch passes. Otherwise the object is checked against its required and optional
    /// names, manualSwitches is validated only when present and not null, and the routes, turnouts
    /// and signals arrays are checked through ValidationShape with a required and an optional name
    /// list for their rows.
    /// </summary>
    private static bool ValidSerializedDispatch(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return true;
        ValidationShape shape = new(value);
        return CompleteKnownObject(value, ["revision", "routes", "turnouts", "signals", "reason"],
                ["manualSwitches", "blockEndLocks", "clearances", "yardRoutes"],
                "ValidSerializedDispatch") &&
            (!value.TryGetProperty("manualSwitches", out var manualSwitches) || manualSwitches.ValueKind == JsonValueKind.Null ||
                ValidSerializedManualSwitches(manualSwitches)) &&
            shape.All("routes", ["routeId", "name", "phase", "trainId", "reason"], ["entranceSignalId", "exitSignalId",
                "automationRuleId", "automationClaimKey", "automationReleasePending", "automationSuspended"]) &&
            shape.All("turnouts", ["turnoutId", "name", "position", "canSet", "reason"], ["controlType", "ownership", "confirmed"]) &&
            shape.All("signals", ["signalNodeId", "name", "systemCode", "aspect", "isHeld", "operatorHeld", "reason"],
                ["aspectCode", "aspectName", "maximumSpeedMph", "aspectControl", "aspectController", "aspectChoices",
                    "signalLogic", "attachment", "virtual", "mastId", "cellIds"]);
    }

    /// <summary>
    /// Each signal id is checked with OperationsGuid only when its property is present, so a route
    /// with neither entranceSignalId nor exitSignalId passes.
    /// </summary>
    private static bool ValidSerializedRouteSignals(JsonElement row) =>
        (!row.TryGetProperty("entranceSignalId", out _) || OperationsGuid(row, "entranceSignalId", true)) &&
        (!row.TryGetProperty("exitSignalId", out _) || OperationsGuid(row, "exitSignalId", true));
}

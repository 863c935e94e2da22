/*
 * Validates JSON replies on the account HTTP transport, each as a yes-or-no predicate over a
 * JsonElement: train placement boards, starting-position reports, block-end projections, turnout
 * speed results, locomotive usage logs and yardmaster jobs. Every validator first checks an
 * object's key set with CompleteKnownObject or UniqueKnownObject. It then checks value kinds and
 * array length caps, and delegates nested objects to the smaller validators here. Each one stops
 * at the first failing check and returns false. The methods keep no state, so they can be called
 * in any order.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using System.Security.Cryptography;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    // Pins the train placement wire shape. Rejects omitted required fields
    // and unknown fields; an explicit null board is accepted.
    internal static bool TrainPlacementShape(System.Text.Json.JsonElement root)
    {
        // V is the label passed to the top-level and board-level CompleteKnownObject calls; the
        // row-level calls pass the same nameof string directly.
        const string V = nameof(TrainPlacementShape);
        // Beyond this key check, the values of success, errorMessage and refusalSubject are not
        // inspected here.
        if (!CompleteKnownObject(root, ["success", "board", "errorMessage"],
                optional: ["refusalSubject"], V)) return false;

        // board is a required key, so GetProperty cannot throw KeyNotFoundException at this point.
        var board = root.GetProperty("board");
        // A null board makes the whole reply valid without any board checks.
        if (board.ValueKind == System.Text.Json.JsonValueKind.Null) return true;

        // blockDetectorReadsClear may appear, but nothing below examines its value.
        if (!CompleteKnownObject(board,
                ["layoutId", "source", "blockNodeId", "blockName", "trains"],
                optional: ["blockEnds", "startingPositions", "blockDetectorReadsClear"], V)) return false;

        // Per-field null semantics: trains is NON-nullable; the optional
        // reports accept explicit null.
        if (board.TryGetProperty("blockEnds", out var blockEnds) &&
            blockEnds.ValueKind != System.Text.Json.JsonValueKind.Null &&
            !BlockEndShape(blockEnds)) return false;
        // As with blockEnds, an absent or null startingPositions is skipped, and any other value
        // must pass StartingPositionShape.
        if (board.TryGetProperty("startingPositions", out var startings) &&
            startings.ValueKind != System.Text.Json.JsonValueKind.Null &&
            !StartingPositionShape(startings)) return false;

        // FORMATION-11 (`RenvaTor-ystv`) rev30: pin each
        // train row's shape + bounded occupiedBlocks. Rejects unknown
        // fields like `finalHeadBlockInOccupiedBlocks` and truncated rows
        // missing `isStopped`.
        var trains = board.GetProperty("trains");
        // trains must be a real array, never null, with at most 500 rows; a 501-row board is
        // rejected before any row is enumerated.
        if (trains.ValueKind != System.Text.Json.JsonValueKind.Array ||
            trains.GetArrayLength() > 500) return false;
        // All returns true on an empty array, so a board with zero trains passes. Each row takes
        // exactly the seven keys, with no optional list. occupiedBlocks must be an array within
        // AutomationMaximumTreeExcerpt, and each of its entries may hold only blockNodeId and
        // name.
        return trains.EnumerateArray().All(row =>
            CompleteKnownObject(row,
                ["trainId", "name", "currentBlockId", "currentBlockName",
                    "occupiedBlocks", "facingTowardBlockEnd", "isStopped"], nameof(TrainPlacementShape))
            && row.GetProperty("occupiedBlocks") is { ValueKind: System.Text.Json.JsonValueKind.Array } occ
            && occ.GetArrayLength() <= AutomationMaximumTreeExcerpt
            && occ.EnumerateArray().All(block =>
                CompleteKnownObject(block, ["blockNodeId", "name"], nameof(TrainPlacementShape))));
    }

    /// <summary>
    /// Also reachable from TrainPlacementShape for a non-null startingPositions. The report has
    /// five required keys and no optional ones.
    /// </summary>
    internal static bool StartingPositionShape(System.Text.Json.JsonElement report)
    {
        if (!CompleteKnownObject(report,
                ["source", "sourceFileName", "importedAt", "rows", "skipped"],
                nameof(StartingPositionShape))) return false;
        // Both GetProperty calls are safe because the key check above required rows and skipped.
        var rows = report.GetProperty("rows");
        var skipped = report.GetProperty("skipped");
        // rows may hold up to 1000 entries and skipped up to AutomationMaximumTreeExcerpt; skipped
        // entries are only counted, never enumerated.
        if (rows.ValueKind != System.Text.Json.JsonValueKind.Array ||
            rows.GetArrayLength() > 1000 ||
            skipped.ValueKind != System.Text.Json.JsonValueKind.Array ||
            skipped.GetArrayLength() > AutomationMaximumTreeExcerpt) return false;
        // Each row needs the eight keys in the first list and may carry any of the five in the
        // second.
        return rows.EnumerateArray().All(row =>
                CompleteKnownObject(row,
                    ["id", "blockNodeId", "blockName", "trainId", "trainName", "facingEnd", "status", "reason"],
                    ["facingEdgeId", "facingTowardBlockEnd", "headFromFacedEndMm", "headBehindFoulPoint", "overhangMm"],
                    nameof(StartingPositionShape)));
    }

    /// <summary>
    /// Called only for a non-null blockEnds; it requires blockNodeId, reason, ends and drawings,
    /// and accepts railroadDirection as optional.
    /// </summary>
    private static bool BlockEndShape(System.Text.Json.JsonElement projection)
    {
        if (!CompleteKnownObject(projection,
                ["blockNodeId", "reason", "ends", "drawings"], ["railroadDirection"], nameof(BlockEndShape))) return false;
        // railroadDirection may be absent or null; otherwise it must hold exactly pair and
        // referenceScreenDirection, and their values are not inspected.
        if (projection.TryGetProperty("railroadDirection", out var direction) && direction.ValueKind != System.Text.Json.JsonValueKind.Null
            && !CompleteKnownObject(direction, ["pair", "referenceScreenDirection"], nameof(BlockEndShape))) return false;
        var ends = projection.GetProperty("ends");
        var drawings = projection.GetProperty("drawings");
        // The top-level ends and each drawing's ends share the block end row's shape (BlockEndRow) and the
        // AutomationMaximumExcerpt cap. cellIds is capped at 256, and its items are not checked.
        return ends.ValueKind == System.Text.Json.JsonValueKind.Array
            && ends.GetArrayLength() <= AutomationMaximumExcerpt && ends.EnumerateArray().All(end => CompleteKnownObject(end, ["edgeId", "neighbourNodeId", "neighbourName", "facingTowardBlockEnd", "direction", "directionReason", "refusal"], ["orderedEnd"], nameof(BlockEndShape)))
            && drawings.ValueKind == System.Text.Json.JsonValueKind.Array
            && drawings.GetArrayLength() <= AutomationMaximumTreeExcerpt && drawings.EnumerateArray().All(drawing =>
                CompleteKnownObject(drawing, ["panelId", "cellIds", "ends"], nameof(BlockEndShape))
                && drawing.GetProperty("cellIds") is { ValueKind: System.Text.Json.JsonValueKind.Array } cells
                && cells.GetArrayLength() <= 256
                && drawing.GetProperty("ends") is { ValueKind: System.Text.Json.JsonValueKind.Array } detailedEnds
                && detailedEnds.GetArrayLength() <= AutomationMaximumExcerpt && detailedEnds.EnumerateArray()
                    .All(end => CompleteKnownObject(end, ["edgeId", "neighbourNodeId", "neighbourName", "facingTowardBlockEnd", "direction", "directionReason", "refusal"], ["orderedEnd"], nameof(BlockEndShape))));
    }

    /// <summary>
    /// A null value counts as valid; any other value must be an object that passes the key and
    /// citation checks.
    /// </summary>
    private static bool TurnoutSpeedShape(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Null) return true;
        // Only sourceCitations gets a kind check: an array of at most 256 entries, whose items are
        // not inspected. The other fields are checked for presence only.
        return CompleteKnownObject(value, ["matched", "maximumSpeedMph", "reason", "sourceKind", "sourceDigest",
                "limitingPointId", "limitingPointName", "incomingEdgeId", "outgoingEdgeId", "phase", "sourceCitations"],
                ["frogNumber", "frogNumberKnown", "divergingRoute", "facingPoint", "operatingClass", "operatingClassKnown"], nameof(TurnoutSpeedShape))
            && value.GetProperty("sourceCitations").ValueKind == System.Text.Json.JsonValueKind.Array
            && value.GetProperty("sourceCitations").GetArrayLength() <= 256;
    }

    // Schema-bound usage-log shapes. Reject extra/unknown fields, missing
    // known fields, null row containers, non-scalar revision/sequence/tick scalars, and
    // wrong nested value kinds. Explicit-null unknown fields are rejected too.
    private static bool ValidSerializedUsage(System.Text.Json.JsonElement value)
    {
        // The record needs exactly these ten keys. UsageObject also type-checks the scalar fields
        // by name, which leaves equipment, units and events to the lines below.
        if (!UsageObject(value, ["sessionId", "trainId", "revision", "savedRevision", "usageSequence",
                "savedUsageSequence", "completedTick", "equipment", "units", "events"])) return false;
        // equipment is handed to InspectionEquipment by name.
        if (!InspectionEquipment(value, "equipment")) return false;
        // units is capped at 512 and events at 256. && short-circuits, so events is examined only
        // after units passes, and both out values are used only when the whole condition held.
        if (!(IndustryArray(value, "units", 512, out var units) && IndustryArray(value, "events", 256, out var events))) return false;
        foreach (var unit in units.EnumerateArray())
        {
            // Each unit's eleven keys are required, and UsageObject type-checks its mileage,
            // seconds, due flags and ids.
            if (!UsageObject(unit, ["locomotiveId", "scaleMiles", "runSeconds", "plan", "maintenanceScaleMiles",
                    "maintenanceRunSeconds", "milesDue", "hoursDue", "maintenanceDue", "linkedWorkOrderId", "lastMaintenance"]))
            {
                return false;
            }
            // plan and lastMaintenance are in the unit's key list, so GetProperty succeeds;
            // UsageObject matches neither name, so they are checked here.
            var plan = unit.GetProperty("plan");
            var lastMaintenance = unit.GetProperty("lastMaintenance");
            // A null plan is allowed; otherwise it holds exactly milesInterval and hoursInterval,
            // which FormationNumber checks with the flag set to true.
            if (plan.ValueKind != System.Text.Json.JsonValueKind.Null
                && !UsageObject(plan, ["milesInterval", "hoursInterval"])) return false;
            // A null lastMaintenance is allowed. Its mechanicRevision is validated with eventRow
            // false, so it must pass OperationsLong even when null.
            if (lastMaintenance.ValueKind != System.Text.Json.JsonValueKind.Null
                && !UsageObject(lastMaintenance, ["workOrderId", "mechanicEventId", "mechanicRevision", "sessionId",
                        "tick", "operatorId", "usageSequence", "scaleMiles", "runSeconds"])) return false;
        }
        // eventRow is true only here. This lets mechanicRevision be null and gives workOrderId the
        // true flag; an empty events array passes.
        return events.EnumerateArray().All(entry => UsageObject(entry, ["eventId", "revision", "sessionId", "tick",
            "operatorId", "kind", "locomotiveId", "milesInterval", "hoursInterval", "workOrderId", "mechanicRevision"], eventRow: true));
    }

    /// <summary>
    /// The key check runs first. Each listed field is then routed by name to one typed checker, so
    /// a name means the same rule in every record kind. Names in no group, such as equipment or
    /// plan, pass untouched and are the caller's job.
    /// </summary>
    private static bool UsageObject(System.Text.Json.JsonElement value, string[] fields, bool eventRow = false)
    {
        if (!CompleteKnownObject(value, fields, nameof(UsageObject))) return false;
        foreach (var field in fields)
        {
            // These fields must pass OperationsLong, apart from the event-row exception on the
            // next line.
            if (field is "revision" or "savedRevision" or "usageSequence" or "completedTick" or "savedUsageSequence" or "tick" or "mechanicRevision")
            {
                // For example, mechanicRevision null in an event row reaches continue and skips
                // OperationsLong, while the same null inside lastMaintenance goes on to
                // OperationsLong.
                if (eventRow && field == "mechanicRevision" && value.GetProperty(field).ValueKind == System.Text.Json.JsonValueKind.Null) continue;
                if (!OperationsLong(value, field)) return false;
            }
            else if (field is "scaleMiles" or "runSeconds" or "maintenanceScaleMiles" or "maintenanceRunSeconds" or "milesInterval" or "hoursInterval")
            {
                // The third argument is true only for the two interval fields.
                if (!FormationNumber(value, field, field is "milesInterval" or "hoursInterval")) return false;
            }
            else if (field is "milesDue" or "hoursDue" or "maintenanceDue")
            {
                // The flag is false for all three due fields.
                if (!OperationsBoolean(value, field, false)) return false;
            }
            else if (field is "sessionId" or "trainId" or "eventId" or "locomotiveId" or "workOrderId" or "linkedWorkOrderId" or "mechanicEventId" or "operatorId")
            {
                // The flag is true for linkedWorkOrderId in any record and for workOrderId only in
                // event rows; lastMaintenance.workOrderId gets false.
                if (!OperationsGuid(value, field, field == "linkedWorkOrderId" || (eventRow && field == "workOrderId"))) return false;
            }
            else if (field == "kind" && !OperationsString(value, field, false)) return false;
        }
        // Reached only when every listed field passed its typed check or belonged to no group.
        return true;
    }

    /// <summary>
    /// This uses UniqueKnownObject rather than CompleteKnownObject. build may be absent, explicit
    /// null or a valid build. It validates a job's plan and every non-null event plan.
    /// </summary>
    private static bool ValidSerializedYardmasterPlan(System.Text.Json.JsonElement value)
        => UniqueKnownObject(value, ["carIds", "lengthMm", "build"], nameof(ValidSerializedYardmasterPlan))
        && FreightGuidArray(value, "carIds", 512)
        && FormationNumber(value, "lengthMm", false)
        && (!value.TryGetProperty("build", out var build) || build.ValueKind == System.Text.Json.JsonValueKind.Null
            || ValidSerializedYardmasterBuild(build));

    private static bool ValidSerializedYardmasterBuild(System.Text.Json.JsonElement value)
    {
        // blocks must hold 1 to 512 rows; an empty array matches is < 1 and is rejected. The
        // TryGetProperty calls after the key check bind blockRows and limits for later use.
        if (!CompleteKnownObject(value, ["blocks", "limits"], nameof(ValidSerializedYardmasterBuild))
            || !value.TryGetProperty("blocks", out var blockRows) || blockRows.ValueKind != System.Text.Json.JsonValueKind.Array
            || blockRows.GetArrayLength() is < 1 or > 512
            || !value.TryGetProperty("limits", out var limits) || !ValidSerializedYardmasterLimits(limits)) return false;
        // Each block row holds exactly legIndex, blockId and carIds. blockId gets the false flag,
        // and carIds is capped at 512 like the plan's own carIds.
        return
            blockRows.EnumerateArray()
                .All(
                    row =>
                        CompleteKnownObject(
                            row,
                            ["legIndex", "blockId", "carIds"],
                            nameof(ValidSerializedYardmasterBuild)) && ScheduleInteger(row, "legIndex") &&
                        OperationsGuid(row, "blockId", false) && FreightGuidArray(row, "carIds", 512)
                );
    }

    /// <summary>
    /// Both string arrays are capped at 512 entries, and each of the three numeric limits goes
    /// through OptionalLimitNumber.
    /// </summary>
    private static bool ValidSerializedYardmasterLimits(System.Text.Json.JsonElement value)
        => UniqueKnownObject(value, ["maximumCars", "maximumLengthMm", "maximumWeightGrams", "allowedCarTypes", "allowedRoadNames"], nameof(ValidSerializedYardmasterLimits))
        && OperationsStringArray(value, "allowedCarTypes", 512)
        && OperationsStringArray(value, "allowedRoadNames", 512)
        && OptionalLimitNumber(value, "maximumCars", integer: true)
        && OptionalLimitNumber(value, "maximumLengthMm")
        && OptionalLimitNumber(value, "maximumWeightGrams");

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the value is accepted when absent, null, or a number
    /// that fits Int32 (when integer) or double. For maximumCars, 40 passes, while 2.5, 3000000000
    /// and the string "40" all fail.
    /// </summary>
    private static bool OptionalLimitNumber(System.Text.Json.JsonElement row, string name, bool integer = false)
        => !row.TryGetProperty(name, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null || value.ValueKind == System.Text.Json.JsonValueKind.Number && (integer ? value.TryGetInt32(out _) : value.TryGetDouble(out _));

    /// <summary>
    /// jobs must be an array of at most AutomationMaximumDecisions entries; an empty array returns
    /// true.
    /// </summary>
    private static bool ValidSerializedYardmasterJobs(System.Text.Json.JsonElement jobs)
    {
        if (jobs.ValueKind != System.Text.Json.JsonValueKind.Array || jobs.GetArrayLength() > AutomationMaximumDecisions) return false;
        foreach (var job in jobs.EnumerateArray())
        {
            // Every job needs all 23 keys. The checks are joined by ||, so the first failure
            // returns false, and plan and events are bound with TryGetProperty inside the chain.
            // allowedActions may hold at most five strings.
            if (!CompleteKnownObject(job, ["yardmasterJobId", "engineerJobId", "trainId", "stage", "plan", "targetEquipment",
                    "actualEquipment", "actualLengthMm", "formationRevision", "targetMatches", "atOrigin", "latestInspectionId",
                    "readyInspectionId", "readyForHandoff", "handoffAccepted", "assignedOperatorId", "assignmentGeneration",
                    "assignmentRequired", "engineerAssignedOperatorId", "engineerAssignmentGeneration", "events", "allowedActions", "reason"], nameof(ValidSerializedYardmasterJobs))
                || !OperationsGuid(job, "yardmasterJobId", false) || !OperationsGuid(job, "engineerJobId", false) || !OperationsGuid(job, "trainId", false) || !OperationsString(job, "stage", false)
                || !job.TryGetProperty("plan", out var plan) || !ValidSerializedYardmasterPlan(plan)
                || !YardmasterEquipment(job, "targetEquipment") || !YardmasterEquipment(job, "actualEquipment") || !FormationNumber(job, "actualLengthMm", false) || !OperationsLong(job, "formationRevision")
                || !OperationsBoolean(job, "targetMatches", false) || !OperationsBoolean(job, "atOrigin", false) || !OperationsGuid(job, "latestInspectionId", true)
                || !OperationsGuid(job, "readyInspectionId", true) || !OperationsBoolean(job, "readyForHandoff", false) || !OperationsBoolean(job, "handoffAccepted", false)
                || !OperationsGuid(job, "assignedOperatorId", true) || !OperationsLong(job, "assignmentGeneration") || !OperationsBoolean(job, "assignmentRequired", false)
                || !OperationsGuid(job, "engineerAssignedOperatorId", true) || !OperationsLong(job, "engineerAssignmentGeneration") || !OperationsStringArray(job, "allowedActions", 5) || !OperationsString(job, "reason", true)
                || !job.TryGetProperty("events", out var events) || events.ValueKind != System.Text.Json.JsonValueKind.Array || events.GetArrayLength() > AutomationMaximumTreeExcerpt)
                return false;
            // Each event row needs all ten keys. plan and engineerAssignmentGeneration may be
            // null, and otherwise must pass ValidSerializedYardmasterPlan and OperationsLong;
            // inspectionId and text use the true flag.
            foreach (var row in events.EnumerateArray())
            {
                if (!CompleteKnownObject(row, ["sequence", "sessionId", "tick", "kind", "operatorId", "assignmentGeneration", "plan", "inspectionId", "engineerAssignmentGeneration", "text"], nameof(ValidSerializedYardmasterJobs))
                    || !OperationsLong(row, "sequence") || !OperationsGuid(row, "sessionId", false) || !OperationsLong(row, "tick") || !OperationsString(row, "kind", false)
                    || !OperationsGuid(row, "operatorId", false) || !OperationsLong(row, "assignmentGeneration")
                    || !row.TryGetProperty("plan", out var logged) || (logged.ValueKind != System.Text.Json.JsonValueKind.Null && !ValidSerializedYardmasterPlan(logged))
                    || !OperationsGuid(row, "inspectionId", true) || !row.TryGetProperty("engineerAssignmentGeneration", out var engineerGeneration) || (engineerGeneration.ValueKind != System.Text.Json.JsonValueKind.Null && !OperationsLong(row, "engineerAssignmentGeneration"))
                    || !OperationsString(row, "text", true)) return false;
            }
        }
        // Reached only when every job and every event row passed.
        return true;
    }

    /// <summary>
    /// The property must exist and be an array of at most 512 entries, each passing
    /// ValidSerializedFormationEquipment; an absent or null property fails.
    /// </summary>
    private static bool YardmasterEquipment(System.Text.Json.JsonElement job, string name)
        => job.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Array && value.GetArrayLength() <= 512 && value.EnumerateArray().All(ValidSerializedFormationEquipment);
}

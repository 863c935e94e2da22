/*
 * Turns a JSON schedule bundle into an immutable catalog. Broken structure throws
 * InvalidDataException with a reason code, while fields or words outside the known vocabulary
 * become an UnsupportedReason string instead. Read checks the buffer size, parses it and reads the
 * manifest. For an unsupported schema or engine version it returns early with no schedules.
 * Otherwise it reads operation lists and train descriptions first, because each schedule resolves
 * ids against them. Each schedule row then goes through the member, leg, successor and link
 * readers, which share one running row total passed by ref; ValidateStructure throws on broken
 * shape and ForwardRunRefusal records the first reason the schedule cannot be driven.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>Reads timetabled schedules, ordered operation lists and train
/// descriptions from layout/automation-schedules.json.
///
///   • a schedule is a named train run with fixed start and destination
///     members, linear, cyclic or shuttle, driving an ordered MEMBER chain,
///   • each member is a block with run directions and section operation lists
///     (entry / brake / stop / continue / release),
///   • Template schedules ("autoTrain" and "spontaneousRun") start trains by
///     themselves; they are never driven as operator runs,
///   • repetition, critical sections and release policies are described and
///     refused until each maps — NEVER reinterpreted.
///
/// Absence of the artefact is absence of schedules ("this layout has none"),
/// NOT a finding about the layout.</summary>
internal static partial class AuthoredScheduleReader
{
    /// <summary>
    /// Approved field names for a schedule row. Shape matches them ignoring case but throws when
    /// only the casing differs, and any name outside this list sets "schedule_fields_unsupported"
    /// instead of failing the read.
    /// </summary>
    private static readonly string[] ScheduleFields =
    [
        "id",
        "name",
        "type",
        "repeatCount",
        "tryAgainSeconds",
        "conditionJson",
        "startOperationsId",
        "finishOperationsId",
        "members",
        "legs",
        "lookAheadLegs",
        "reserveDestinationAtStart",
        "reserveCompletePath",
        "releaseVariant",
        "keepPreviouslyActiveRoutes",
        "noEnforcedReleaseOnTermination",
        "releaseDestinationBlock",
        "releaseLastBlock",
        "noTrainAvailable",
        "successors",
        "links",
        "trainDescriptionId",
        "memberDirections",
        "template",
    ];

    /// <summary>
    /// Values of "template" that Canonical restores to this exact casing; ForwardRunRefusal answers
    /// "schedule_is_template" for these and "schedule_template_unsupported" for any other template
    /// value.
    /// </summary>
    private static readonly string[] Templates = ["autoTrain", "spontaneousRun"];

    /// <summary>
    /// "run" is the default when the field is absent; "blockEnds" is accepted while reading, but
    /// ReadSchedule then marks the schedule "schedule_member_directions_unresolved" unless it
    /// already carries a reason.
    /// </summary>
    private static readonly string[] MemberDirectionOptions = ["run", "blockEnds"];

    /// <summary>
    /// Approved names for a link row; ReadLeg checks the same three names written inline.
    /// </summary>
    private static readonly string[] LinkFields = ["fromMemberId", "toMemberId", "routeId"];

    private static readonly string[] TrainDescriptionFields =
    ["id", "name", "match", "includeAll", "include", "exclude", "minSpeedKmh", "maxSpeedKmh"];
    /// <summary>
    /// A match value outside this list is kept verbatim and marks the train description
    /// "schedule_train_description_match_unsupported".
    /// </summary>
    private static readonly string[] TrainDescriptionMatches = ["any", "all"];

    /// <summary>
    /// A manifest engineMinVersion greater than this, for example "1.3" or "2.0", makes Read return
    /// a catalog with no schedules and the reason "schedule_engine_version_unsupported".
    /// </summary>
    internal static readonly Version SupportedEngineVersion = new(1, 2);

    private static readonly string[] SuccessorFields =
        ["id", "scheduleId", "order", "selection", "keepTrain", "delaySeconds", "oneShot", "conditionJson", "trainDescriptionId"];
    /// <summary>
    /// When a schedule's successors use more than one of these modes, ReadSuccessors marks every
    /// one of them as mixed.
    /// </summary>
    private static readonly string[] SuccessorSelections = ["ordered", "random"];

    private static readonly string[] MemberFields =
    [
        "memberId",
        "blockId",
        "startForward",
        "startReverse",
        "destinationForward",
        "destinationReverse",
        "usageForward",
        "usageReverse",
        "criticalSection",
        "waitingTimeMs",
        "additionalStartDelayMs",
        "conditionJson",
        "events",
    ];

    /// <summary>
    /// Recognised release variants; "atStopMarker" is also the default when the field is absent,
    /// and it is the only one ForwardRunRefusal lets through.
    /// </summary>
    private static readonly string[] ReleaseVariants =
    [
        "atStopMarker", "uponCompleteEntry", "smart", "smartOrEntry", "byOccupancy", "entryOffset",
    ];

    /// <summary>
    /// Keys allowed in a member's events object. A key that matches ignoring case is stored in this
    /// casing; any other key is stored as written and marks the member's fields as unsupported.
    /// </summary>
    private static readonly string[] SectionEvents = ["entry", "brake", "stop", "continue", "release"];
    /// <summary>
    /// "refuse" is the default when noTrainAvailable is absent; other values are kept as written
    /// and refused by ForwardRunRefusal.
    /// </summary>
    private static readonly string[] NoTrainOptions = ["refuse", "queue"];

    internal const string ArtifactPath = "layout/automation-schedules.json";
    /// <summary>
    /// Per-array caps are checked by Rows before any row is read; the totals below accumulate
    /// across the whole bundle rather than per schedule.
    /// </summary>
    internal const int MaximumSchedules = 4096;
    internal const int MaximumMembersOrLegsPerSchedule = 4096;
    /// <summary>
    /// Counts members, legs, successors and links together, through the total that ReadSchedule
    /// passes by ref.
    /// </summary>
    internal const int MaximumTotalMembersAndLegs = 65536;
    internal const int MaximumOperationLists = 4096;
    internal const int MaximumActionsPerList = 256;
    /// <summary>
    /// Sum of the actions in all operation lists together; one list alone is capped at
    /// MaximumActionsPerList.
    /// </summary>
    private const int MaximumTotalActions = 65536;
    /// <summary>
    /// Measured in UTF-8 bytes by String, so 65536 ASCII characters fit but fewer multi-byte
    /// characters do.
    /// </summary>
    private const int MaximumTextBytes = 65536;
    internal const double MaximumTrainDescriptionSpeedKmh = 100000;
    internal const int MaximumTrainDescriptions = 4096;
    /// <summary>
    /// Include and exclude entries of every train description added together, counted by Units.
    /// </summary>
    internal const int MaximumTrainDescriptionEntries = 65536;
    internal const int MaximumSuccessorsPerSchedule = 256;

    // ----------------------------------------------------------------------
    // Top level
    // ----------------------------------------------------------------------

    internal static AuthoredScheduleCatalog Read(ReadOnlyMemory<byte>? bytes)
    {
        // A null buffer returns before any size check, so an absent artefact never throws; an
        // empty buffer (length 0) is rejected as an invalid size instead.
        if (bytes is null) return AuthoredScheduleCatalog.Absent;
        // Accepts 1 to 16 MiB (16777216 bytes) inclusive.
        if (bytes.Value.Length is <= 0 or > 16 * 1024 * 1024)
            throw Invalid("schedule_source_size_invalid");

        // ToArray copies the bytes. AsImmutableArray then wraps that same array without copying,
        // so source must not be written to afterwards; it is both parsed and hashed from here on.
        var source = bytes.Value.ToArray();
        var immutableSource = ImmutableCollectionsMarshal.AsImmutableArray(source);
        var root = RuntimeDefinitionJson.Parse(source, 16 * 1024 * 1024);
        // Shape returns true when the root carries a field other than these four; an approved name
        // in different casing throws instead.
        bool bundleShapeValid = Shape(root, "manifest", "schedules", "operationLists", "trainDescriptions");

        var manifest = Required(root, "manifest");
        bool manifestShapeValid = Shape(manifest, "schemaVersion", "engineMinVersion", "scheduleCount", "skippedCount");
        // schemaVersion must be an integer of at least 1. A larger value such as 2 is still read
        // here, so that the early return below can report it.
        int schemaVersion = Integer(manifest, "schemaVersion", minimum: 1, required: true);
        // Required and non-blank; the raw text, not the parsed Version, is what the catalog keeps.
        string minimum = Text(manifest, "engineMinVersion", required: true)!;
        if (!Version.TryParse(minimum, out var engineMinimum))
            throw Invalid("schedule_engine_version_invalid");
        // scheduleCount is checked against the real row count below; skippedCount is only carried
        // into the catalog.
        int declaredScheduleCount = Integer(manifest, "scheduleCount", minimum: 0, required: true);
        int skippedCount = Integer(manifest, "skippedCount", minimum: 0, required: true);
        // The schedules array is required even on the early-return path, capped at 4096 rows, and
        // each row must be an object.
        var scheduleRows = Rows(
            Required(root, "schedules"),
            MaximumSchedules);
        // For example, a scheduleCount of 3 with two schedule rows throws.
        if (declaredScheduleCount != scheduleRows.Length)
            throw Invalid("schedule_manifest_count_mismatch");

        // Lowercase hex SHA-256 of the exact input bytes, computed whether or not the bundle is
        // supported.
        string actualHash = Convert.ToHexStringLower(
            SHA256.HashData(immutableSource.AsSpan()));
        // The first matching reason wins: schema, then engine version, then extra root or manifest
        // fields. For example, schemaVersion 2 with engineMinVersion "9.0" reports only
        // "schedule_schema_unsupported".
        string? unsupported =
            schemaVersion != 1
                ? "schedule_schema_unsupported"
                : engineMinimum > SupportedEngineVersion
                    ? "schedule_engine_version_unsupported"
                    : bundleShapeValid || manifestShapeValid
                        ? "schedule_bundle_fields_unsupported"
                        : null;
        // On this path the operation lists, train descriptions and schedule rows are never read,
        // so faults inside them cannot throw; only the manifest, the schedule row count and the
        // row shapes were checked.
        if (schemaVersion != 1 || engineMinimum > SupportedEngineVersion)
        {
            return new AuthoredScheduleCatalog(
                true,
                schemaVersion,
                minimum,
                skippedCount,
                ImmutableArray<AuthoredScheduleDefinition>.Empty,
                ImmutableArray<AuthoredScheduleOperationList>.Empty,
                immutableSource,
                actualHash,
                unsupported)
            {
                DeclaredScheduleCount = declaredScheduleCount,
            };
        }

        // Read before the schedules because ReadSchedule looks ids up in both dictionaries; each
        // reader already throws on duplicate ids, so ToDictionary meets unique keys.
        var operationRows = ReadOperationLists(Optional(root, "operationLists"));
        var operationLists = operationRows.ToDictionary(
            row => row.Id,
            StringComparer.Ordinal);
        var trainRows = ReadTrainDescriptions(Optional(root, "trainDescriptions"));
        var trainDescriptions = trainRows.ToDictionary(row => row.Id);
        var schedules = ImmutableArray.CreateBuilder<AuthoredScheduleDefinition>(scheduleRows.Length);
        var ids = new HashSet<Guid>();
        // Shared by ref across all schedule rows, so the 65536 row cap covers the whole bundle.
        int totalRows = 0;
        var successorIds = new HashSet<Guid>();
        foreach (var row in scheduleRows)
        {
            var schedule = ReadSchedule(row, trainDescriptions, operationLists, ref totalRows);
            // A duplicate schedule id is found only after that row has been fully read and
            // validated.
            if (!ids.Add(schedule.Id))
                throw Invalid("schedule_identity_duplicated");
            foreach (var successor in schedule.Successors)
            {
                // Ids are globally unique across the bundle, never per schedule.
                if (!successorIds.Add(successor.Id))
                    throw Invalid("schedule_successor_identity_duplicated");
            }
            schedules.Add(schedule);
        }

        // The unsupported argument here is only the bundle-level reason; each schedule definition
        // carries its own reason.
        return new AuthoredScheduleCatalog(
            true,
            schemaVersion,
            minimum,
            skippedCount,
            schedules.MoveToImmutable(),
            operationRows,
            immutableSource,
            actualHash,
            unsupported)
        {
            DeclaredScheduleCount = declaredScheduleCount,
            TrainDescriptions = trainRows,
        };
    }

    /// <summary>
    /// Reads one schedule row, resolves its train description, validates its structure and attaches
    /// the first reason it cannot be run.
    /// </summary>
    private static AuthoredScheduleDefinition ReadSchedule(
        JsonElement row,
        IReadOnlyDictionary<Guid, AuthoredTrainDescription> described,
        IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists,
        ref int total)
    {
        // Unknown fields are recorded here and only become the reason at construction, so the rest
        // of the row is still read and checked.
        bool fieldsUnsupported = Shape(row, ScheduleFields);
        var memberRows = Rows(Required(row, "members"), MaximumMembersOrLegsPerSchedule);
        var legRows = Rows(Required(row, "legs"), MaximumMembersOrLegsPerSchedule);
        // For example, a schedule with 3 members and 2 legs adds 5 to whatever the earlier
        // schedules already used.
        total += memberRows.Length + legRows.Length;
        if (total > MaximumTotalMembersAndLegs)
            throw Invalid("schedule_total_rows_limit");

        var members = memberRows.Select(ReadMember).ToImmutableArray();
        var legs = legRows.Select(ReadLeg).ToImmutableArray();
        // Successors and links are added to the same running total.
        var successors = ReadSuccessors(Optional(row, "successors"), described, ref total);
        var links = ReadLinks(Optional(row, "links"), ref total);
        string? trainDescriptionId = Text(row, "trainDescriptionId", false);
        AuthoredTrainDescription? trainDescription = null;
        // A missing or empty id means no description. A present id that is not in the dictionary
        // throws, whereas a known description's own unsupported reason is only consulted later by
        // ForwardRunRefusal.
        if (!string.IsNullOrEmpty(trainDescriptionId) &&
            !described.TryGetValue(ParseId(trainDescriptionId), out trainDescription))
            throw Invalid("schedule_train_description_unknown");

        // The text may be null despite the ! operator; ReadCondition returns null for null or
        // blank text. The raw text is kept so that refusals can tell "no condition" from
        // "condition that could not be evaluated".
        string condition = Text(row, "conditionJson", false)!;
        var conditionTree = ReadCondition(condition);
        // Defaults to "none". "shunt" is given its canonical casing but is refused later, since
        // ForwardRunRefusal accepts only none, cycle and shuttle.
        string type = Canonical(Text(row, "type", false) ?? "none", "none", "shuttle", "cycle", "shunt");
        string release = Canonical(Text(row, "releaseVariant", false) ?? "atStopMarker", ReleaseVariants);
        // repeatCount defaults to 1 and must be at least 1. lookAheadLegs and the reservation and
        // release flags accept JSON null as if the field were absent.
        var schedule = new AuthoredScheduleDefinition(
            Id(row, "id"),
            Text(row, "name", required: true)!,
            type,
            Integer(row, "repeatCount", fallback: 1, minimum: 1),
            Integer(row, "tryAgainSeconds", minimum: 0),
            condition,
            Text(row, "startOperationsId", false),
            Text(row, "finishOperationsId", false),
            members,
            legs,
            Integer(row, "lookAheadLegs", minimum: 0, nullIsAbsent: true),
            Flag(row, "reserveDestinationAtStart", nullIsAbsent: true),
            Flag(row, "reserveCompletePath", nullIsAbsent: true),
            release,
            Flag(row, "keepPreviouslyActiveRoutes", nullIsAbsent: true),
            Flag(row, "noEnforcedReleaseOnTermination", nullIsAbsent: true),
            Flag(row, "releaseDestinationBlock", nullIsAbsent: true),
            Flag(row, "releaseLastBlock", nullIsAbsent: true),
            row,
            fieldsUnsupported ? "schedule_fields_unsupported" : null);
        // StartConditions always holds exactly one entry, the parsed condition, which may be null.
        // An absent template stays null, while an unknown template value is kept as written.
        schedule = schedule with
        {
            NoTrainAvailable = Canonical(Text(row, "noTrainAvailable", false) ?? "refuse", NoTrainOptions),
            Successors = successors,
            Links = links,
            PathGraph = AuthoredSchedulePathGraph.DescribesMoreThan(legs, links),
            TrainDescription = trainDescription,
            Condition = conditionTree,
            StartConditions = ImmutableCollectionsMarshal.AsImmutableArray(new[] { conditionTree }),
            MemberDirections = Canonical(Text(row, "memberDirections", false) ?? "run", MemberDirectionOptions),
            Template = Text(row, "template", false) switch { null => null, var value => Canonical(value, Templates) },
        };
        // Runs after the with-expression so that it sees Template and Links; it throws rather than
        // returning a reason.
        ValidateStructure(schedule);
        // "blockEnds" gives "unresolved" only when no field reason exists yet; otherwise
        // ForwardRunRefusal decides, and it returns any existing UnsupportedReason first.
        return schedule with
        {
            UnsupportedReason =
                schedule.MemberDirections == "blockEnds" && schedule.UnsupportedReason is null
                    ? "schedule_member_directions_unresolved"
                    : ForwardRunRefusal(schedule, lists),
        };
    }

    /// <summary>
    /// Grades a template schedule, which ForwardRunRefusal always refuses. It checks only the
    /// template name, the conditions, the operation lists and the member reasons, not the type, the
    /// release settings or the paths.
    /// </summary>
    internal static string? TemplateRefusal(
        AuthoredScheduleDefinition template,
        IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists)
    {
        if (template.Template is not ("autoTrain" or "spontaneousRun"))
            return "schedule_template_unsupported";
        // A condition that is present but did not parse into an evaluable tree.
        if (!string.IsNullOrEmpty(template.ConditionJson) && template.Condition is null)
            return "schedule_condition_unsupported";
        // The start list is checked before the finish list, and the first reason found is
        // returned.
        string? listReason =
            OperationListRefusal(template.StartOperationsId, lists) ??
            OperationListRefusal(template.FinishOperationsId, lists);
        if (listReason is not null) return listReason;
        foreach (var member in template.Members)
        {
            if (member.UnsupportedReason is not null) return member.UnsupportedReason;
            if (!string.IsNullOrEmpty(member.ConditionJson) && member.EntryCondition is null)
                return "schedule_condition_unsupported";
            // Every section slot of every member must name a known, supported list or none at all.
            foreach (var key in AuthoredScheduleOperationSlot.SectionSlots)
            {
                string? reason = OperationListRefusal(member.OperationsAt(key), lists);
                if (reason is not null) return reason;
            }
        }
        return null;
    }

    /// <summary>
    /// Re-grades a schedule against a given set of operation lists with the same ordered checks as
    /// reading.
    /// </summary>
    internal static string? RunRefusal(
        AuthoredScheduleDefinition schedule,
        IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists)
        => ForwardRunRefusal(schedule, lists);

    private static ImmutableArray<AuthoredScheduleSuccessor> ReadSuccessors(
        JsonElement value,
        IReadOnlyDictionary<Guid, AuthoredTrainDescription> described,
        ref int total)
    {
        // An absent or null successors field adds nothing to the running total.
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return ImmutableArray<AuthoredScheduleSuccessor>.Empty;
        var rows = Rows(value, MaximumSuccessorsPerSchedule);
        total += rows.Length;
        if (total > MaximumTotalMembersAndLegs)
            throw Invalid("schedule_total_rows_limit");
        // Ordered by "order", with ties broken by id, so successors sharing an order value still
        // come out in a fixed sequence.
        var result = rows
            .Select(row => ReadSuccessor(row, described))
            .OrderBy(row => row.Order)
            .ThenBy(row => row.Id)
            .ToImmutableArray();
        // Each target schedule may appear at most once; whether the target exists is not checked
        // here.
        if (result.Select(row => row.ScheduleId).Distinct().Count() != result.Length)
            throw Invalid("schedule_successor_target_duplicated");
        // One selection mode per predecessor, so a mixed set is described
        // rather than chosen from.
        if (result.Select(row => row.Selection).Distinct(StringComparer.Ordinal).Count() > 1)
            result = result.Select(row => row with
            {
                UnsupportedReason = row.UnsupportedReason ?? "schedule_successor_selection_mixed",
            }).ToImmutableArray();
        return result;
    }

    private static AuthoredScheduleSuccessor ReadSuccessor(
        JsonElement row, IReadOnlyDictionary<Guid, AuthoredTrainDescription> described)
    {
        bool fieldsUnsupported = Shape(row, SuccessorFields);
        // selection is required; a word outside the vocabulary is kept and produces
        // "schedule_successor_selection_unsupported" below.
        string selection = Canonical(Text(row, "selection", true)!, SuccessorSelections);
        int delay = Integer(row, "delaySeconds", required: true, minimum: 0);
        string? condition = Text(row, "conditionJson", false);
        string? trainText = Text(row, "trainDescriptionId", false);
        // A present, non-empty id must be a valid non-empty GUID or ParseId throws.
        Guid? trainId = string.IsNullOrEmpty(trainText) ? null : ParseId(trainText);
        RuleConditionTree? conditionTree = null;
        string? unsupported = null;
        // A blank or whitespace-only condition counts as no condition.
        if (!string.IsNullOrWhiteSpace(condition))
        {
            try { conditionTree = RuleConditionTree.Read(condition); }
            catch (Exception exception) when (
                exception is InvalidDataException or JsonException or FormatException)
            {
                // Only these three exception types are absorbed; any other exception from the
                // condition reader propagates out of Read.
                conditionTree = null;
            }
            // Present but unevaluable: nameable as unsupported, never evaluable.
            if (conditionTree is null || !conditionTree.Evaluable)
            {
                conditionTree = null;
                unsupported = "schedule_successor_condition_unsupported";
            }
        }

        // The train description is looked up only when no earlier reason applies. An unknown id
        // becomes a reason here, whereas the same fault at schedule level throws.
        AuthoredTrainDescription? description = null;
        // For example, a delay of 2147484 skips the lookup and is reported as
        // "schedule_successor_delay_unsupported".
        if (!fieldsUnsupported && SuccessorSelections.Contains(selection, StringComparer.Ordinal) &&
            delay <= 2147483 && unsupported is null &&
            trainId is Guid describedId)
            unsupported = described.TryGetValue(describedId, out description)
                ? description.UnsupportedReason
                : "schedule_successor_train_description_unavailable";

        // Reason precedence is fields, then selection, then delay, then the condition or train
        // description reason found above.
        return new AuthoredScheduleSuccessor(
            Id(row, "id"),
            Id(row, "scheduleId"),
            Integer(row, "order", required: true, minimum: 0),
            selection,
            Flag(row, "keepTrain"),
            delay,
            Flag(row, "oneShot"),
            condition,
            trainId,
            row,
            fieldsUnsupported
                ? "schedule_successor_fields_unsupported"
                : !SuccessorSelections.Contains(selection, StringComparer.Ordinal)
                    ? "schedule_successor_selection_unsupported"
                    : delay > 2147483
                        ? "schedule_successor_delay_unsupported"
                        : unsupported)
        {
            Condition = conditionTree,
            TrainDescription = description,
        };
    }

    /// <summary>
    /// Reads one member row, with its events map and entry condition.
    /// </summary>
    private static AuthoredScheduleMember ReadMember(JsonElement row)
    {
        bool fieldsUnsupported = Shape(row, MemberFields);
        var events = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        var eventRow = Optional(row, "events");
        // An absent or null events field gives an empty map.
        if (eventRow.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            Object(eventRow);
            // More than 64 keys throws before any key is read.
            if (eventRow.EnumerateObject().Count() > 64)
                throw Invalid("schedule_events_limit");
            foreach (var item in eventRow.EnumerateObject())
            {
                string canonical = Canonical(item.Name, SectionEvents);
                if (!SectionEvents.Contains(canonical, StringComparer.Ordinal))
                    fieldsUnsupported = true;
                // The value must be a string or JSON null; a null is stored as null.
                events.Add(canonical, String(item.Value, nullAllowed: true)!);
            }
        }
        // usageForward and usageReverse default to true; the start, destination and
        // critical-section flags default to false.
        var member = new AuthoredScheduleMember(
            Id(row, "memberId"),
            Id(row, "blockId"),
            Flag(row, "startForward"),
            Flag(row, "startReverse"),
            Flag(row, "destinationForward"),
            Flag(row, "destinationReverse"),
            Flag(row, "usageForward", fallback: true),
            Flag(row, "usageReverse", fallback: true),
            Flag(row, "criticalSection"),
            Integer(row, "waitingTimeMs", minimum: 0),
            Integer(row, "additionalStartDelayMs", minimum: 0),
            Text(row, "conditionJson", false),
            events.ToImmutable(),
            row,
            fieldsUnsupported ? "schedule_member_fields_unsupported" : null);
        member = member with { EntryCondition = ReadCondition(member.ConditionJson) };
        // A member must be usable in at least one direction. Explicitly setting both usage flags
        // to false throws.
        if (!member.UsageForward && !member.UsageReverse)
            throw Invalid("schedule_member_direction_invalid");
        return member;
    }

    private static ImmutableArray<AuthoredScheduleLink> ReadLinks(JsonElement value, ref int total)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return ImmutableArray<AuthoredScheduleLink>.Empty;
        // At most 4096 links per schedule, and they also count toward the bundle-wide total.
        var rows = Rows(value, MaximumMembersOrLegsPerSchedule);
        total += rows.Length;
        if (total > MaximumTotalMembersAndLegs)
            throw Invalid("schedule_total_rows_limit");

        return rows.Select(row =>
        {
            bool fieldsUnsupported = Shape(row, LinkFields);
            // An absent or empty routeId means the link names no route.
            string? route = Text(row, "routeId", false);
            return new AuthoredScheduleLink(
                Id(row, "fromMemberId"),
                Id(row, "toMemberId"),
                string.IsNullOrEmpty(route) ? null : ParseId(route),
                row,
                fieldsUnsupported ? "schedule_link_fields_unsupported" : null);
        }).ToImmutableArray();
    }

    /// <summary>
    /// Reads every train description, rejecting duplicate ids and inverted speed bounds.
    /// </summary>
    private static ImmutableArray<AuthoredTrainDescription> ReadTrainDescriptions(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return ImmutableArray<AuthoredTrainDescription>.Empty;
        var rows = Rows(value, MaximumTrainDescriptions);
        var descriptions = ImmutableArray.CreateBuilder<AuthoredTrainDescription>(rows.Length);
        var ids = new HashSet<Guid>();
        int entries = 0;
        foreach (var row in rows)
        {
            bool fieldsUnsupported = Shape(row, TrainDescriptionFields);
            var id = Id(row, "id");
            if (!ids.Add(id)) throw Invalid("schedule_train_description_identity_duplicated");
            string match = Canonical(Text(row, "match", required: true)!, TrainDescriptionMatches);
            // Unlike Flag, includeAll has no default: it must be present and a literal true or
            // false.
            bool includeAll = Required(row, "includeAll").ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw Invalid("schedule_boolean_invalid"),
            };
            // The entries counter covers both lists of every description. For example,
            // descriptions with 40000 and 30000 entries together exceed 65536 and throw.
            var include = Units(Required(row, "include"), ref entries, out bool unsupportedIncludeForm);
            var exclude = Units(Required(row, "exclude"), ref entries, out bool unsupportedExcludeForm);
            // minSpeedKmh/maxSpeedKmh are optional non-negative numbers in km/h;
            // absent means unbounded.
            double? minSpeed = SpeedKmh(row, "minSpeedKmh");
            double? maxSpeed = SpeedKmh(row, "maxSpeedKmh");
            // Equal bounds are allowed; only min greater than max throws.
            if (minSpeed is { } lower && maxSpeed is { } upper && lower > upper)
                throw Invalid("schedule_train_description_speed_invalid");
            // Precedence is unknown fields, then an unknown match word, then object entries in
            // include or exclude.
            string? unsupported = fieldsUnsupported
                ? "schedule_train_description_fields_unsupported"
                : !TrainDescriptionMatches.Contains(match, StringComparer.Ordinal)
                    ? "schedule_train_description_match_unsupported"
                    : unsupportedIncludeForm || unsupportedExcludeForm
                        ? "schedule_train_description_entry_unsupported"
                        : null;
            descriptions.Add(new AuthoredTrainDescription(
                id, Text(row, "name", required: true)!, match, includeAll,
                include, exclude, row, unsupported)
            {
                MinSpeedKmh = minSpeed,
                MaxSpeedKmh = maxSpeed,
            });
        }
        return descriptions.MoveToImmutable();
    }

    // Optional non-negative speed in km/h; absent/null is unbounded, and a present
    // value must parse as a finite number within [0, 100 000] km/h — a
    // publisher defect, rejected structurally rather than admitted unmatched.
    private static double? SpeedKmh(JsonElement row, string name)
    {
        // Shared by minSpeedKmh and maxSpeedKmh.
        var value = Optional(row, name);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        // Integer JSON values pass through TryGetDouble as well. For example, 150000 or -1 throws,
        // while 0 and 100000 are accepted.
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out var speed) || !double.IsFinite(speed) ||
            speed < 0 || speed > MaximumTrainDescriptionSpeedKmh)
            throw Invalid("schedule_train_description_speed_invalid");
        return speed;
    }

    /// <summary>
    /// Reads one include or exclude list as unit GUIDs and reports whether it saw entries it does
    /// not read.
    /// </summary>
    private static ImmutableArray<Guid> Units(
        JsonElement value, ref int entries, out bool unsupportedForm)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw Invalid("schedule_rows_invalid");
        // Entries are counted before they are inspected, so skipped object entries still use up
        // the limit.
        entries += value.GetArrayLength();
        if (entries > MaximumTrainDescriptionEntries)
            throw Invalid("schedule_rows_limit");
        unsupportedForm = false;
        var result = ImmutableArray.CreateBuilder<Guid>(value.GetArrayLength());
        var seen = new HashSet<Guid>();
        foreach (var row in value.EnumerateArray())
        {
            // An object entry is not read, so a description carrying one is
            // described and unmatched.
            if (row.ValueKind == JsonValueKind.Object)
            {
                unsupportedForm = true;
                continue;
            }
            // Strings must be non-empty GUIDs with no repeats inside this one list; the same unit
            // may still appear in both include and exclude, because seen is local to each call.
            if (row.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(row.GetString(), out var unit) ||
                unit == Guid.Empty || !seen.Add(unit))
                throw Invalid("schedule_train_description_entry_invalid");
            result.Add(unit);
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Returns null for blank text, for text that fails to parse, and for a tree that parses but is
    /// not evaluable; callers compare against the raw text to tell these cases apart.
    /// </summary>
    private static RuleConditionTree? ReadCondition(string condition)
    {
        if (string.IsNullOrWhiteSpace(condition)) return null;
        try
        {
            var tree = RuleConditionTree.Read(condition);
            return tree.Evaluable ? tree : null;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one leg row; its shape, optional route and reason follow the same rules as a link.
    /// </summary>
    private static AuthoredScheduleLeg ReadLeg(JsonElement row)
    {
        bool fieldsUnsupported = Shape(row, "fromMemberId", "toMemberId", "routeId");
        string? route = Text(row, "routeId", false);
        Guid? routeId = string.IsNullOrEmpty(route) ? null : ParseId(route);
        return new(
            Id(row, "fromMemberId"),
            Id(row, "toMemberId"),
            routeId,
            row,
            fieldsUnsupported ? "schedule_leg_fields_unsupported" : null);
    }

    /// <summary>
    /// Throws on broken schedule structure; what the runtime can drive is graded separately by
    /// ForwardRunRefusal.
    /// </summary>
    private static void ValidateStructure(AuthoredScheduleDefinition schedule)
    {
        // A template names its own start members per run, so the operator
        // endpoint fields are not part of its structure.
        if (schedule.Members.IsEmpty ||
            (schedule.Template is null &&
             (!schedule.Members.Any(m => m.StartForward || m.StartReverse) ||
              !schedule.Members.Any(m => m.DestinationForward || m.DestinationReverse))))
        {
            throw Invalid("schedule_start_destination_missing");
        }

        // Member ids must be unique within the schedule; other schedules may reuse them.
        var ids = new HashSet<Guid>();
        foreach (var member in schedule.Members)
            if (!ids.Add(member.MemberId)) throw Invalid("schedule_member_identity_duplicated");
        foreach (var leg in schedule.Legs)
        {
            // Each leg must join two different members of this schedule.
            if (leg.FromMemberId == leg.ToMemberId || !ids.Contains(leg.FromMemberId) || !ids.Contains(leg.ToMemberId))
                throw Invalid("schedule_leg_identity_invalid");
        }
        // Legs must form one chain. For example, A→B then B→C passes, while A→B then C→D throws.
        for (int index = 1; index < schedule.Legs.Length; index++)
        {
            if (schedule.Legs[index - 1].ToMemberId != schedule.Legs[index].FromMemberId)
                throw Invalid("schedule_leg_chain_invalid");
        }
        foreach (var link in schedule.Links)
        {
            // Links are checked only for valid, distinct endpoints and, unlike legs, need not form
            // a chain.
            if (link.FromMemberId == link.ToMemberId || !ids.Contains(link.FromMemberId) || !ids.Contains(link.ToMemberId))
                throw Invalid("schedule_link_identity_invalid");
        }
        if (schedule.ReserveDestinationAtStart && schedule.ReserveCompletePath)
            throw Invalid("schedule_reservation_conflict");
        // In a cycle every destination member must also be a start member, and the last leg must
        // end where the first leg begins. For example, A→B, B→A passes and A→B, B→C throws.
        if (schedule.Type == "cycle" &&
            (schedule.Members.Any(m => (m.DestinationForward || m.DestinationReverse) &&
                                        !m.StartForward && !m.StartReverse) ||
             (!schedule.Legs.IsEmpty &&
              schedule.Legs[^1].ToMemberId != schedule.Legs[0].FromMemberId)))
        {
            throw Invalid("schedule_cycle_invalid");
        }
    }

    /// <summary>
    /// Ordered checks for an operator-driven run; the first reason found is returned and null means
    /// the schedule can be driven.
    /// </summary>
    private static string? ForwardRunRefusal(
        AuthoredScheduleDefinition schedule,
        IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists)
    {
        // Carries forward the field-level reason and the blockEnds reason set while reading.
        if (schedule.UnsupportedReason is not null) return schedule.UnsupportedReason;
        if (schedule.Template is { } templateId)
        {
            // A known template is refused here not as unsupported but as not
            // driven as an operator run.
            return Templates.Contains(templateId, StringComparer.Ordinal)
                ? "schedule_is_template"
                : "schedule_template_unsupported";
        }
        if (schedule.Type is not ("none" or "cycle" or "shuttle"))
            return "schedule_type_unsupported";
        if (!NoTrainOptions.Contains(schedule.NoTrainAvailable, StringComparer.Ordinal))
            return "schedule_no_train_option_unsupported";
        if (!MemberDirectionOptions.Contains(schedule.MemberDirections, StringComparer.Ordinal))
            return "schedule_member_directions_unsupported";
        // A plain schedule is single-shot only: repeatCount 0 (forever) or
        // above 1 is refused. Successor chaining never enters this refusal.
        if (schedule.Type == "none" && schedule.RepeatCount != 1)
            return "schedule_repetition_unsupported";
        // A condition that is present but could not be parsed or evaluated.
        if (!string.IsNullOrEmpty(schedule.ConditionJson) && schedule.Condition is null)
            return "schedule_condition_unsupported";
        string? reason =
            OperationListRefusal(schedule.StartOperationsId, lists) ??
            OperationListRefusal(schedule.FinishOperationsId, lists) ??
            schedule.TrainDescription?.UnsupportedReason;
        if (reason is not null) return reason;
        // Any variant other than atStopMarker, or any set release flag, is refused.
        if (schedule.ReleaseVariant != "atStopMarker" ||
            schedule.KeepPreviouslyActiveRoutes ||
            schedule.NoEnforcedReleaseOnTermination ||
            schedule.ReleaseDestinationBlock || schedule.ReleaseLastBlock)
        {
            return "schedule_release_unsupported";
        }
        // A plain schedule path names member legs; a path graph names links,
        // so no leg row is required.
        if (schedule.Legs.IsEmpty && !schedule.PathGraph)
            return "schedule_path_missing";
        foreach (var member in schedule.Members)
        {
            if (member.UnsupportedReason is not null) return member.UnsupportedReason;
            if (!string.IsNullOrEmpty(member.ConditionJson) && member.EntryCondition is null)
                return "schedule_condition_unsupported";
            foreach (var key in AuthoredScheduleOperationSlot.SectionSlots)
            {
                string? memberReason = OperationListRefusal(member.OperationsAt(key), lists);
                if (memberReason is not null) return memberReason;
            }
            // Checked after the member's lists, so a list reason outranks the critical-section
            // reason.
            if (member.CriticalSection)
                return "schedule_critical_section_unsupported";
        }
        foreach (var link in schedule.Links)
        {
            if (link.UnsupportedReason is not null) return link.UnsupportedReason;
        }
        // Path-graph schedules stop here: leg reasons and usage-direction checks below are not
        // applied to them, and an empty result from Paths is refused.
        if (schedule.PathGraph)
            return AuthoredSchedulePathGraph
                .Paths(schedule, null, null, 1).IsEmpty
                ? "schedule_forward_path_unsupported"
                : null;
        foreach (var leg in schedule.Legs)
        {
            if (leg.UnsupportedReason is not null) return leg.UnsupportedReason;
        }
        // The lookups cannot miss, because ValidateStructure already required every leg endpoint
        // to be a member.
        var memberIndex = schedule.Members.ToDictionary(m => m.MemberId);
        var sectionPath = AuthoredSchedulePathWindow.Forward(schedule);
        if (sectionPath.IsEmpty ||
            schedule.Legs.Any(leg =>
                !memberIndex[leg.FromMemberId].UsageForward ||
                !memberIndex[leg.ToMemberId].UsageForward))
            return "schedule_forward_path_unsupported";
        // Legs are non-empty here, since the empty case returned "schedule_path_missing" earlier.
        // The return run needs a reverse start at the last leg's end, a reverse destination at the
        // first leg's origin, and reverse usage on every leg member.
        if (schedule.Type == "shuttle" &&
            (!memberIndex[schedule.Legs[^1].ToMemberId].StartReverse ||
             !memberIndex[schedule.Legs[0].FromMemberId].DestinationReverse ||
             schedule.Legs.Any(leg =>
                 !memberIndex[leg.FromMemberId].UsageReverse ||
                 !memberIndex[leg.ToMemberId].UsageReverse)))
        {
            return "schedule_reverse_path_unsupported";
        }
        return null;
    }

    /// <summary>
    /// Reads every operation list, with its actions and optional behaviour tree, into rows keyed by
    /// string id.
    /// </summary>
    private static ImmutableArray<AuthoredScheduleOperationList> ReadOperationLists(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return ImmutableArray<AuthoredScheduleOperationList>.Empty;
        var rows = Rows(value, MaximumOperationLists);
        var lists = ImmutableArray.CreateBuilder<AuthoredScheduleOperationList>(rows.Length);
        // List ids compare case-sensitively, unlike field names.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // totalNodes is passed by ref to every tree read, so the node budget covers all lists
        // together.
        int totalActions = 0, totalNodes = 0;
        foreach (var row in rows)
        {
            bool fieldsUnsupported = Shape(row, "id", "name", "actions", "behaviorTree");
            string id = Text(row, "id", required: true)!;
            if (!ids.Add(id)) throw Invalid("schedule_operation_list_identity_duplicated");
            var actionRows = Rows(Required(row, "actions"), MaximumActionsPerList);
            totalActions += actionRows.Length;
            if (totalActions > MaximumTotalActions) throw Invalid("schedule_operation_actions_limit");
            bool actionsUnsupported = false;
            // ToImmutableArray runs the lambda at once, so actionsUnsupported is final before it
            // is read below.
            var actions = actionRows.Select(action =>
            {
                actionsUnsupported |= Shape(action, "domain", "targetId", "action");
                // A missing targetId becomes "", and the action body is kept as raw JSON text, or
                // "" when it is absent.
                return new AuthoredScheduleOperation(
                    Text(action, "domain", required: true)!,
                    Text(action, "targetId") ?? "",
                    Optional(action, "action") is { ValueKind: not JsonValueKind.Undefined } body
                        ? body.GetRawText() : "",
                    action);
            }).ToImmutableArray();
            // A behaviour tree is optional; one that does not read is kept as a reason, so the
            // schedules naming this list are refused rather than the whole bundle.
            NativeAutomationTreeNode? tree = null;
            string? treeSha256 = null, treeReason = null;
            // The tree may be given as a JSON string holding the tree or inline as JSON; both
            // reach the reader as text.
            if (Optional(row, "behaviorTree") is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } treeValue)
            {
                string json = treeValue.ValueKind == JsonValueKind.String
                    ? treeValue.GetString()! : treeValue.GetRawText();
                try
                {
                    tree = NativeAutomationTreeNode.Read(json, ref totalNodes);
                    // The hash is taken only after a successful read, over the UTF-8 bytes of the
                    // same text that was parsed.
                    treeSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
                }
                catch (InvalidDataException exception)
                {
                    // Only InvalidDataException is absorbed, and its message becomes the tree
                    // reason.
                    treeReason = exception.Message;
                }
            }
            // A field reason outranks a tree reason.
            string? unsupported = fieldsUnsupported || actionsUnsupported
                ? "schedule_operation_list_fields_unsupported"
                : treeReason;
            // When the list has no name, its id is used instead.
            lists.Add(new AuthoredScheduleOperationList(
                id, Text(row, "name") ?? id, actions, row, unsupported!)
            {
                Tree = tree!,
                TreeSha256 = treeSha256!,
                TreeReason = treeReason!,
            });
        }
        return lists.MoveToImmutable();
    }

    /// <summary>
    /// No id means nothing is referenced; an unknown id is refused, and a known list passes on its
    /// own reason.
    /// </summary>
    private static string? OperationListRefusal(
        string? id, IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return lists.TryGetValue(id, out var list)
            ? list.UnsupportedReason
            : "schedule_operation_list_unknown";
    }

    // ----------------------------------------------------------------------
    // Shape and canonical JSON readers
    // ----------------------------------------------------------------------

    private static bool Shape(JsonElement row, params string[] names)
    {
        // Returns true when the object has a field outside names. For example, with "name"
        // approved, "colour" returns true, while "Name" throws.
        Object(row);
        bool unsupported = false;
        foreach (var field in row.EnumerateObject())
        {
            var approved = names.FirstOrDefault(name => name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (approved is null) { unsupported = true; continue; }
            if (approved != field.Name) throw Invalid("schedule_field_name_invalid");
        }
        return unsupported;
    }

    /// <summary>
    /// Checks the array and its cap before copying, then requires every element to be an object.
    /// </summary>
    private static JsonElement[] Rows(JsonElement value, int maximum)
    {
        if (value.ValueKind != JsonValueKind.Array) throw Invalid("schedule_rows_invalid");
        if (value.GetArrayLength() > maximum) throw Invalid("schedule_rows_limit");
        var result = value.EnumerateArray().ToArray();
        foreach (var row in result) Object(row);
        return result;
    }

    /// <summary>
    /// A JSON null counts as present here; the typed readers decide whether null is accepted.
    /// </summary>
    private static JsonElement Required(JsonElement row, string name)
        => Optional(row, name) is { ValueKind: not JsonValueKind.Undefined } value
            ? value
            : throw Invalid("schedule_field_required:" + name);

    private static JsonElement Optional(JsonElement row, string name)
    {
        Object(row);
        // A default JsonElement has ValueKind Undefined, which the callers treat as absent.
        return row.TryGetProperty(name, out var value) ? value : default;
    }

    /// <summary>
    /// Required text must be present and non-blank; optional text returns null when absent or null,
    /// and may be empty.
    /// </summary>
    private static string? Text(JsonElement row, string name, bool required = false)
    {
        var value = required ? Required(row, name) : Optional(row, name);
        if (!required && value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        string? result = String(value, nullAllowed: false);
        if (required && string.IsNullOrWhiteSpace(result)) throw Invalid("schedule_text_invalid");
        return result;
    }

    private static string? String(JsonElement value, bool nullAllowed)
    {
        if (nullAllowed && value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw Invalid("schedule_text_invalid");
        string result = value.GetString()!;
        // Checks the byte count after decoding, so escaped characters count at their decoded size.
        if (Encoding.UTF8.GetByteCount(result) > MaximumTextBytes)
            throw Invalid("schedule_text_limit");
        return result;
    }

    /// <summary>
    /// JSON null is treated as absent only when nullIsAbsent is set; otherwise it throws.
    /// </summary>
    private static int Integer(
        JsonElement row, string name, int fallback = 0, bool required = false,
        int minimum = 0, bool nullIsAbsent = false)
    {
        var value = required ? Required(row, name) : Optional(row, name);
        if (!required && (value.ValueKind == JsonValueKind.Undefined ||
                          (nullIsAbsent && value.ValueKind == JsonValueKind.Null))) return fallback;
        // Fractions and numbers outside the int range fail TryGetInt32 and throw, just as values
        // below minimum do.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < minimum)
            throw Invalid("schedule_integer_invalid");
        return result;
    }

    /// <summary>
    /// Only literal true or false is accepted; strings such as "true" and numbers throw.
    /// </summary>
    private static bool Flag(JsonElement row, string name, bool fallback = false, bool nullIsAbsent = false)
    {
        var value = Optional(row, name);
        return value.ValueKind switch
        {
            JsonValueKind.Undefined => fallback,
            JsonValueKind.Null when nullIsAbsent => fallback,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid("schedule_boolean_invalid"),
        };
    }

    private static Guid Id(JsonElement row, string name)
        => ParseId(Text(row, name, required: true)!);

    private static Guid ParseId(string text)
    {
        // The all-zero GUID is rejected, just like text that is not a GUID.
        if (!Guid.TryParse(text, out var id) || id == Guid.Empty)
            throw Invalid("schedule_identity_invalid");
        return id;
    }

    /// <summary>
    /// Known words get their canonical casing and unknown words are kept as written. For example,
    /// "CYCLE" becomes "cycle", while "loop" stays "loop".
    /// </summary>
    private static string Canonical(string value, params string[] vocabulary)
        => vocabulary.FirstOrDefault(word => word.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value;

    private static void Object(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("schedule_object_invalid");
    }

    /// <summary>
    /// Every structural fault comes out as an InvalidDataException whose message is the reason
    /// code.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
}

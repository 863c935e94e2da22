/*
 * Converts persisted operational state between its JSON text and SavedOperationalState, in both
 * directions. DecodeRecord checks layout identity and size, then has Parse build a JsonDocument
 * that rejects repeated keys. Schema 0 goes to ReadLegacy, which reads objects keyed by id under
 * camelCase or PascalCase names; any other version goes to ReadCurrent, which reads arrays of
 * rows. Both decoded states, and every state given to Serialize, pass through Validate. Validate
 * enforces row limits, uniqueness, the links between trains, blocks and shared blocks, and one
 * UTF-8 text budget for the whole state. Problems found here are raised as InvalidDataException
 * carrying a short reason token.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Linq;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;
/// <summary>Decodes, validates and serializes persisted operational state.</summary>
internal static class SavedOperationalStateCodec
{
    /// <summary>
    /// This is 16 MiB (16,777,216). It caps the raw state JSON and also the running total of text
    /// bytes that Validate counts across the whole state.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Caps the length of every row array and legacy keyed object. It is also reused as the upper
    /// bound for positionIndex and fireCount values.
    /// </summary>
    private const int MaximumRows = 4096;
    /// <summary>
    /// Has no BOM and throws on invalid data. GetByteCount therefore fails on a lone surrogate, and
    /// Validate turns that failure into state_text_invalid.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Facing tokens for the block-end-order convention. Decoding maps toward_end_1 to
    /// TowardBlockStart and toward_end_2 to TowardBlockEnd. Serialize writes the same tokens back
    /// when a train's FacingConvention is BlockEndOrder, so the convention survives a round trip.
    /// </summary>
    internal const string TowardEnd1Token = "toward_end_1", TowardEnd2Token = "toward_end_2";
    /// <summary>
    /// Layout identity is checked twice: against the record column before parsing and against the
    /// id inside the JSON after reading. An empty exactLayout is refused outright. The legacy
    /// reader gets its fast clock time from the record column because schema 0 JSON does not carry
    /// it.
    /// </summary>
    internal static SavedOperationalState DecodeRecord(SavedLayoutStateRecord record, Guid exactLayout)
    {
        if (exactLayout == Guid.Empty || record.LayoutId != exactLayout) throw Invalid("layout_identity_mismatch");
        SavedLayoutStateRecord.RequireReadable(record.SchemaVersion);
        // The char-count test is a cheap early exit. Each UTF-16 char encodes to at least one
        // UTF-8 byte, so more than MaximumBytes chars always means more than MaximumBytes bytes;
        // the exact byte count is then taken.
        if (record.StateJson is null || record.StateJson.Length > MaximumBytes ||
            Encoding.UTF8.GetByteCount(record.StateJson) > MaximumBytes) throw Invalid("state_size_invalid");
        // The document is disposed when this method returns. The readers copy values out as
        // strings, Guids and numbers, so the returned state holds no JsonElement.
        using var document = Parse(record.StateJson);
        var state = record.SchemaVersion == 0 ?
            ReadLegacy(document.RootElement, record.FastClockTime) :
            ReadCurrent(document.RootElement, record.SchemaVersion);
        if (state.LayoutId != exactLayout) throw Invalid("layout_identity_mismatch");
        // Only non-legacy records must match the record's capture time. Schema 0 takes its capture
        // time from createdAtUtc inside the JSON instead.
        if (record.SchemaVersion != 0 &&
            state.CapturedAtUtc != record.CapturedAtUtc) throw Invalid("state_capture_timestamp_mismatch");
        Validate(state);
        return state;
    }
    /// <summary>
    /// Parses with nesting capped at 64 and requires an object root. The Invalid thrown for a
    /// non-object root is an InvalidDataException, so the catch also handles it: it disposes the
    /// document and rethrows with the same reason.
    /// </summary>
    private static JsonDocument Parse(string json)
    {
        JsonDocument? document = null;
        try
        {
            // A parse failure throws JsonException before document is assigned, which is why the
            // catch uses a null-conditional Dispose.
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid("state_json_invalid");
            UniqueFields(document.RootElement);
            return document;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            document?.Dispose();
            throw Invalid("state_json_invalid");
        }
    }
    /// <summary>
    /// Walks the whole tree and rejects any object whose property names repeat when case is
    /// ignored. For example, "trainId" and "TrainId" in the same object fail. This matters because
    /// LegacyField falls back from camelCase to PascalCase, so only one spelling can ever be
    /// present.
    /// </summary>
    private static void UniqueFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in element.EnumerateObject())
            {
                if (!names.Add(prop.Name)) throw Invalid("state_json_invalid");
                UniqueFields(prop.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) UniqueFields(item);
        else if (element.ValueKind == JsonValueKind.String) element.GetString();
    }
    /// <summary>
    /// deviceReset may be absent. The trains, blocks, turnouts, movableDevices, consists and
    /// fastClock sections are required. The sections from ruleEvaluator onward are optional and
    /// become empty arrays when absent.
    /// </summary>
    private static SavedOperationalState ReadCurrent(JsonElement root, int version)
    {
        // Passing version as both minimum and maximum forces the embedded schemaVersion to equal
        // the record's schema version.
        Integer(root, "schemaVersion", "state_header_invalid", version, version);
        Guid layout = Id(root, "layoutId", "state_header_invalid");
        DateTimeOffset captured = Date(Text(root, "capturedAtUtc", "state_header_invalid"), "state_header_invalid");
        // These defaults apply when deviceReset is absent. They meet Validate's rule that an empty
        // reset id goes with an empty outcome and no failures.
        Guid lastReset = Guid.Empty; string outcome = "";
        ImmutableArray<SavedDeviceResetFailure> failures = ImmutableArray<SavedDeviceResetFailure>.Empty;
        JsonElement deviceReset = Field(root, "deviceReset");
        if (deviceReset.ValueKind != JsonValueKind.Undefined)
        {
            lastReset = Id(deviceReset, "lastResetId", "state_device_reset_invalid", allowEmpty: true);
            outcome = Text(deviceReset, "lastOutcome", "state_device_reset_invalid");
            // Once deviceReset is present, its failures array is required, even if it is empty.
            failures = Array(deviceReset, "failures", "state_device_reset_failures_invalid", item => new SavedDeviceResetFailure(
                Text(item, "deviceId", "state_device_reset_failure_invalid"),
                Text(item, "deviceKind", "state_device_reset_failure_invalid"),
                Id(item, "connectionId", "state_device_reset_failure_invalid", allowEmpty: true),
                Integer(item, "address", "state_device_reset_failure_invalid", 0),
                Text(item, "reason", "state_device_reset_failure_invalid")));
        }
        // dccAddress is read in the range -1..10239, but Validate later also rejects 0. An absent
        // or empty connectionId becomes Guid.Empty.
        ImmutableArray<SavedTrainState> trains = Array(root, "trains", "state_trains_invalid", row =>
        {
            // The facing string sets both the orientation and which convention the train was saved
            // with; see FacingWithConvention.
            var (orientation, convention) = FacingWithConvention(Text(row, "facing", "state_train_invalid"), "state_train_invalid");
            return new SavedTrainState(Text(row, "trainId", "state_train_invalid"), Text(row, "displayName", "state_train_invalid"),
                Integer(row, "dccAddress", "state_train_invalid", -1, 10239), Text(row, "currentBlockId", "state_train_invalid"),
                Array(row, "occupiedBlockIds", "state_train_invalid", item => String(item, "state_train_invalid")), orientation,
                Flag(row, "forwardCommanded", "state_train_invalid"), Id(row, "connectionId", "state_train_invalid", true, allowEmpty: true))
            { FacingConvention = convention };
        });
        // How occupants are read depends on the schema version; see Occupants.
        ImmutableArray<SavedBlockState> blocks = Array(root, "blocks", "state_blocks_invalid", row => new SavedBlockState(
            Text(row, "blockId", "state_block_invalid"), Flag(row, "occupied", "state_block_invalid"),
            Flag(row, "occupancyKnown", "state_block_invalid"), Occupants(row, version, "state_block_invalid")));
        // A moving turnout is never stored as confirmed. {"position":"moving","confirmed":true}
        // loads as Moving and unconfirmed rather than failing Validate's Moving-and-confirmed
        // check.
        ImmutableArray<SavedTurnoutState> turnouts = Array(root, "turnouts", "state_turnouts_invalid", row =>
        { var position = Position(Text(row, "position", "state_turnout_invalid"), "state_turnout_invalid");
          var confirmed = Flag(row, "confirmed", "state_turnout_invalid"); return new SavedTurnoutState(
            Text(row, "turnoutId", "state_turnout_invalid"), position, confirmed && position != TurnoutPosition.Moving); });
        // As with turnouts, confirmed is cleared while moving, so a loaded row can never be both.
        // positionIndex must be a whole number from 0 to 4096.
        ImmutableArray<SavedMovableDeviceState> movable = Array(root, "movableDevices", "state_movableDevices_invalid", row =>
        {
            string node = Text(row, "nodeId", "state_movable_device_invalid");
            int slot = Integer(row, "positionIndex", "state_movable_device_invalid", 0, MaximumRows);
            bool moving = Flag(row, "moving", "state_movable_device_invalid");
            bool confirmed = Flag(row, "confirmed", "state_movable_device_invalid");
            return new SavedMovableDeviceState(node, slot, moving, confirmed && !moving);
        });
        // If fastClock is missing, Field returns an Undefined element and the required time lookup
        // fails with state_fast_clock_invalid. ratio must lie between 0 and 60.
        JsonElement clock = Field(root, "fastClock");
        DateTimeOffset fast = Date(Text(clock, "time", "state_fast_clock_invalid"), "state_fast_clock_invalid");
        float ratio = BoundedFloat(clock, "ratio", "state_fast_clock_invalid", 60f); bool running = Flag(clock, "running", "state_fast_clock_invalid");
        // virtualAddress accepts 0..10239. Validate only requires it to be unique when it is
        // non-zero. Totals are non-negative floats capped at one million tons and ten million
        // feet.
        ImmutableArray<SavedConsistState> consists = Array(root, "consists", "state_consists_invalid", row => new SavedConsistState(
            Text(row, "consistId", "state_consist_invalid"), Id(row, "trainId", "state_consist_invalid", true, allowEmpty: true),
            Integer(row, "virtualAddress", "state_consist_invalid", 0, 10239), Text(row, "trainName", "state_consist_invalid"),
            Id(row, "throttleBusConnectionId", "state_consist_invalid", true, allowEmpty: true),
            Id(row, "outputConnectionId", "state_consist_invalid", true, allowEmpty: true),
            BoundedFloat(row, "totalWeightTons", "state_consist_invalid", 1_000_000f), BoundedFloat(row, "totalLengthFeet", "state_consist_invalid", 10_000_000f),
            Array(row, "powerUnits", "state_consist_units_invalid", unit =>
            { bool absent = Flag(unit, "withoutConnection", "state_consist_unit_invalid", true);
              return new SavedConsistUnit(Id(unit, "locoId", "state_consist_unit_invalid", allowEmpty: false), Integer(unit, "realDccAddress", "state_consist_unit_invalid", absent ? 0 : 1, 10239), Id(unit, "connectionId", "state_consist_unit_invalid", true, allowEmpty: true), Flag(unit, "facingForward", "state_consist_unit_invalid"), Integer(unit, "position", "state_consist_unit_invalid", 0, 4095), Flag(unit, "isDpu", "state_consist_unit_invalid"), absent); })));
        // fireCount is limited to 0..4096, matching Validate's bound.
        ImmutableArray<SavedRuleLatchState> latches = Array(root, "ruleEvaluator", "state_ruleEvaluator_invalid", row => new SavedRuleLatchState(
            Text(row, "ruleId", "state_rule_evaluator_invalid"), Flag(row, "triggerTrue", "state_rule_evaluator_invalid"),
            Flag(row, "evaluated", "state_rule_evaluator_invalid"),
            Integer(row, "fireCount", "state_rule_evaluator_invalid", 0, MaximumRows), Date(Text(row, "lastFiredAtUtc", "state_rule_evaluator_invalid"), "state_rule_evaluator_invalid")), optional: true);
        // value takes the full int range because int.MinValue is passed as the minimum and the
        // maximum defaults to int.MaxValue.
        ImmutableArray<SavedCounterState> counters = Array(root, "counters", "state_counters_invalid", row => new SavedCounterState(
            Text(row, "counterId", "state_counter_invalid"), Integer(row, "value", "state_counter_invalid", int.MinValue)), optional: true);
        ImmutableArray<SavedFlagmanState> flagmen = Array(root, "flagmen", "state_flagmen_invalid", row => new SavedFlagmanState(
            Text(row, "flagmanId", "state_flagman_invalid"), Flag(row, "isOn", "state_flagman_invalid"),
            Integer(row, "onElapsedMs", "state_flagman_invalid", 0), Flag(row, "triggerHeld", "state_flagman_invalid"), Flag(row, "manualResetRequested", "state_flagman_invalid")), optional: true);
        // nextLegIndex is read with a floor of -1, but Validate allows -1 only when reversed is
        // true. classification, reversed and repeatRemaining are optional and default to "", false
        // and 0.
        ImmutableArray<SavedScheduleRunState> schedules = Array(root, "scheduleRuns", "state_scheduleRuns_invalid", row => new SavedScheduleRunState(
            Text(row, "trainId", "state_schedule_run_invalid"), Id(row, "scheduleId", "state_schedule_run_invalid"),
            Integer(row, "nextLegIndex", "state_schedule_run_invalid", -1), Integer(row, "dwellRemainingMs", "state_schedule_run_invalid", 0),
            Integer(row, "startDelayRemainingMs", "state_schedule_run_invalid", 0), Text(row, "trainName", "state_schedule_run_invalid"), Text(row, "classification", "state_schedule_run_invalid", true),
            Mode(Text(row, "operatingMode", "state_schedule_run_invalid"), "state_schedule_run_invalid"),
            Flag(row, "reversed", "state_schedule_run_invalid", true), Integer(row, "repeatRemaining", "state_schedule_run_invalid", 0, optional: true)), optional: true);
        // lamp is optional and defaults to "". Validate then requires a non-empty lamp to be in
        // the canonical form that LampState parses.
        ImmutableArray<SavedControlState> controls = Array(root, "controls", "state_controls_invalid", row =>
        { var state = new SavedControlState(Text(row, "controlId", "state_control_invalid"), Flag(row, "isOn", "state_control_invalid"))
          { Lamp = Text(row, "lamp", "state_control_invalid", true) }; return state; }, optional: true);
        // The rule and operator fields are optional and default to "". Validate decides which of
        // them must be filled, based on source.
        ImmutableArray<SavedSignalAspectState> signalAspects = Array(root, "signalAspects",
            "state_signal_aspects_invalid", row => new SavedSignalAspectState(Text(row, "signalId", "state_signal_aspect_invalid"),
                Text(row, "source", "state_signal_aspect_invalid"), Text(row, "aspectCode", "state_signal_aspect_invalid"))
            { RuleId = Text(row, "ruleId", "state_signal_aspect_invalid", true), RuleName = Text(row, "ruleName", "state_signal_aspect_invalid", true),
              OperatorId = Text(row, "operatorId", "state_signal_aspect_invalid", true) }, optional: true);
        // lockedAtUtc is kept as raw text here, not parsed with Date. Validate checks each lock
        // row by converting it with ToLock.
        ImmutableArray<SavedBlockEndLockState> blockEndLocks = Array(root, "blockEndLocks", "state_block_end_locks_invalid",
            row => new SavedBlockEndLockState(Text(row, "blockId", "state_block_end_lock_invalid"),
                Text(row, "end", "state_block_end_lock_invalid"), Text(row, "kind", "state_block_end_lock_invalid"),
                Text(row, "source", "state_block_end_lock_invalid"), Text(row, "lockedAtUtc", "state_block_end_lock_invalid"))
            { WhoId = Text(row, "whoId", "state_block_end_lock_invalid", true), WhoName = Text(row, "whoName", "state_block_end_lock_invalid", true),
              Reason = Text(row, "reason", "state_block_end_lock_invalid", true) }, optional: true);
        ImmutableArray<SavedSharedBlockState> sharedBlocks = Array(root, "sharedBlocks",
            "state_shared_blocks_invalid", row => new SavedSharedBlockState(Text(row, "blockId", "state_shared_block_invalid"),
                Text(row, "holderTrainId", "state_shared_block_invalid"), Text(row, "partnerTrainId", "state_shared_block_invalid")),
            optional: true);
        // Absent optional sections are passed as empty, non-default arrays, which Validate
        // requires.
        return new SavedOperationalState(layout, captured, trains, blocks, turnouts, movable, fast, ratio, running, consists, lastReset,
            outcome, failures, latches, counters, flagmen, schedules) { Controls = controls, SignalAspects = signalAspects,
            BlockEndLocks = blockEndLocks, SharedBlocks = sharedBlocks };
    }
    /// <summary>
    /// Schema 0 stores trains, blocks and turnouts as objects keyed by id, and each field may be
    /// spelled in camelCase or PascalCase. Everything schema 0 lacks gets fixed values: fast clock
    /// ratio 4, clock not running, and empty collections for the other sections.
    /// </summary>
    private static SavedOperationalState ReadLegacy(JsonElement root, string fastClockTime)
    {
        if (!Guid.TryParse(String(LegacyField(root, "layoutId", "LayoutId"), "state_header_invalid"), out Guid layout))
            throw Invalid("state_header_invalid");
        DateTimeOffset captured = Date(String(LegacyField(root, "createdAtUtc", "CreatedAtUtc"), "state_capture_timestamp_invalid"),
            "state_capture_timestamp_invalid"), fast = Date(fastClockTime, "state_fast_clock_invalid");
        // The train id comes from trainId or TrainId when present, otherwise from the object key.
        // Each legacy train gets DCC address -1, an occupied-block list holding only its current
        // block, and an empty connection id.
        ImmutableArray<SavedTrainState> trains = LegacyRows(root, "trains", "state_trains_invalid", (key, row) =>
        { JsonElement idElement = LegacyField(row, "trainId", "TrainId"); string train = idElement.ValueKind == JsonValueKind.Undefined ? key : String(idElement, "state_train_invalid");
          string name = String(LegacyField(row, "name", "Name"), "state_train_invalid"), block = String(LegacyField(row, "blockId", "BlockId"), "state_train_invalid");
          // Legacy facing uses Facing, not FacingWithConvention, so the toward_end_1 and
          // toward_end_2 tokens are rejected here. A missing facing means TowardBlockEnd.
          JsonElement facing = LegacyField(row, "facing", "Facing"); TrainFacingOrientation orientation = facing.ValueKind == JsonValueKind.Undefined ?
            TrainFacingOrientation.TowardBlockEnd : Facing(String(facing, "state_train_facing_invalid"), "state_train_facing_invalid");
          // forwardCommanded is true unless direction is present and equals "reverse" ignoring
          // case. A missing direction therefore counts as forward.
          JsonElement direction = LegacyField(row, "direction", "Direction"); bool forward = direction.ValueKind == JsonValueKind.Undefined ||
              !String(direction, "state_train_invalid").Equals("reverse", StringComparison.OrdinalIgnoreCase);
          return new SavedTrainState(train, name, -1, block, ImmutableCollectionsMarshal.AsImmutableArray(new[] { block }), orientation, forward, Guid.Empty); });
        // The key is the block id and occupancy is always marked as known. A missing
        // occupyingTrainId, or an empty one, gives no occupants.
        ImmutableArray<SavedBlockState> blocks = LegacyRows(root, "blocks", "state_blocks_invalid", (key, row) => { JsonElement train = LegacyField(row, "occupyingTrainId", "OccupyingTrainId");
            return new SavedBlockState(key, Boolean(LegacyField(row, "isOccupied", "IsOccupied"), "state_block_invalid"), true, OneOrNone(train.ValueKind == JsonValueKind.Undefined ? "" : String(train, "state_block_invalid"))); });
        // Legacy turnouts always load as unconfirmed, whatever their stored position.
        ImmutableArray<SavedTurnoutState> turnouts = LegacyRows(root, "turnouts", "state_turnouts_invalid", (key, row) => new SavedTurnoutState(key,
            Position(String(LegacyField(row, "position", "Position"), "state_turnout_invalid"), "state_turnout_invalid"), false));
        return new SavedOperationalState(layout, captured, trains, blocks, turnouts, ImmutableArray<SavedMovableDeviceState>.Empty, fast, 4f, false, ImmutableArray<SavedConsistState>.Empty,
            Guid.Empty, "", ImmutableArray<SavedDeviceResetFailure>.Empty, ImmutableArray<SavedRuleLatchState>.Empty, ImmutableArray<SavedCounterState>.Empty,
            ImmutableArray<SavedFlagmanState>.Empty, ImmutableArray<SavedScheduleRunState>.Empty);
    }
    /// <summary>
    /// Version 1 blocks carry a single optional occupyingTrainId. Later versions carry the required
    /// occupyingTrainIds array, and a row that still has the single field is rejected so it cannot
    /// hold both.
    /// </summary>
    private static ImmutableArray<string> Occupants(JsonElement row, int version, string reason)
    {
        if (version == 1) return OneOrNone(Text(row, "occupyingTrainId", reason, true));
        if (Field(row, "occupyingTrainId").ValueKind != JsonValueKind.Undefined) throw Invalid(reason);
        return Array(row, "occupyingTrainIds", reason, item => String(item, reason));
    }
    /// <summary>
    /// The empty string means no occupant. Otherwise the one-element array is wrapped without
    /// copying.
    /// </summary>
    private static ImmutableArray<string> OneOrNone(string train) => train.Length == 0 ? ImmutableArray<string>.Empty : ImmutableCollectionsMarshal.AsImmutableArray(new[] { train });
    /// <summary>
    /// An absent section gives no rows. A present section must be an object with at most 4096
    /// properties, and each property name is passed to convert as the row key.
    /// </summary>
    private static ImmutableArray<T> LegacyRows<T>(JsonElement root, string name, string reason, Func<string, JsonElement, T> convert)
    {
        JsonElement row = Field(root, name); if (row.ValueKind == JsonValueKind.Undefined) return ImmutableArray<T>.Empty;
        if (row.ValueKind != JsonValueKind.Object || row.EnumerateObject().Count() > MaximumRows) throw Invalid(reason);
        return row.EnumerateObject().Select(item => convert(item.Name, item.Value)).ToImmutableArray();
    }
    /// <summary>
    /// optional only tolerates absence. An explicit null, a non-array value, or more than 4096
    /// items fails with reason, whether the section is optional or not.
    /// </summary>
    private static ImmutableArray<T> Array<T>(JsonElement root, string name, string reason, Func<JsonElement, T> convert, bool optional = false)
    {
        JsonElement row = Field(root, name); if (optional && row.ValueKind == JsonValueKind.Undefined) return ImmutableArray<T>.Empty;
        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() > MaximumRows) throw Invalid(reason);
        return row.EnumerateArray().Select(convert).ToImmutableArray();
    }
    /// <summary>
    /// Returns a default element (ValueKind Undefined) when the property is missing or the parent
    /// is not an object. A missing parent section therefore fails at the leaf lookup, with that
    /// leaf's reason. The name match is case-sensitive.
    /// </summary>
    private static JsonElement Field(JsonElement root, string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement value) ? value : default;
    private static JsonElement LegacyField(JsonElement root, string first, string second)
    {
        // Tries the camelCase name first and uses the PascalCase name only when the first is
        // missing.
        JsonElement value = Field(root, first); return value.ValueKind == JsonValueKind.Undefined ? Field(root, second) : value;
    }
    /// <summary>
    /// Accepts only a JSON string. null, numbers and an Undefined element all throw the given
    /// reason.
    /// </summary>
    private static string String(JsonElement field, string reason) => field.ValueKind != JsonValueKind.String ? throw Invalid(reason) : field.GetString()!;
    /// <summary>
    /// A required field that is missing reaches String as Undefined and throws. An optional field
    /// that is missing gives "". An optional field that is present but not a string still throws.
    /// </summary>
    private static string Text(JsonElement root, string name, string reason, bool optional = false) => Field(root, name) is var value && (!optional || value.ValueKind != JsonValueKind.Undefined) ? String(value, reason) : "";
    private static Guid Id(JsonElement root, string name, string reason, bool optional = false, bool allowEmpty = false)
    {
        // allowEmpty accepts only the empty string as Guid.Empty. Any other text must parse as a
        // Guid, in any format Guid.TryParse accepts.
        string text = Text(root, name, reason, optional); if (allowEmpty && text.Length == 0) return Guid.Empty;
        return Guid.TryParse(text, out Guid value) ? value : throw Invalid(reason);
    }
    private static DateTimeOffset Date(string text, string reason) => UeIsoTimestamp.TryParse(text, out var value) ? value : throw Invalid(reason);
    /// <summary>
    /// Numbers are read as double and must be finite, within [minimum, maximum] and whole. So 3.0
    /// gives 3, 1e3 gives 1000, and 3.5 or 1e10 is rejected. Because of the bounds check, the int
    /// cast cannot overflow. An optional field that is missing gives 0.
    /// </summary>
    private static int Integer(JsonElement root, string name, string reason, int minimum, int maximum = int.MaxValue, bool optional = false)
    {
        JsonElement v = Field(root, name);
        if (optional && v.ValueKind == JsonValueKind.Undefined) return 0;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double text) || !double.IsFinite(text) ||
            text < minimum || text > maximum || text != Math.Truncate(text)) throw Invalid(reason);
        return (int)text;
    }
    private static float BoundedFloat(JsonElement root, string name, string reason, float maximum)
    {
        JsonElement v = Field(root, name);
        // The value must be non-negative, no greater than maximum, and still finite after
        // narrowing to float. For example, ratio 60 passes and 60.5 fails.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double text) || !double.IsFinite(text) ||
            text < 0 || text > maximum || !float.IsFinite((float)text)) throw Invalid(reason);
        return (float)text;
    }
    /// <summary>
    /// Only the literals true and false are accepted. Strings such as "true", and null, are
    /// rejected.
    /// </summary>
    private static bool Boolean(JsonElement value, string reason) => value.ValueKind switch
    { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw Invalid(reason) };
    /// <summary>
    /// An optional flag that is missing reads as false. A required flag that is missing reaches
    /// Boolean as Undefined and throws.
    /// </summary>
    private static bool Flag(JsonElement root, string name, string reason, bool optional = false) => Field(root, name) is var value && (!optional || value.ValueKind != JsonValueKind.Undefined) && Boolean(value, reason);
    /// <summary>
    /// Matching ignores case. toward_start or reverse gives TowardBlockStart, and toward_end or
    /// forward gives TowardBlockEnd.
    /// </summary>
    private static TrainFacingOrientation Facing(string value, string reason) => (value.ToLowerInvariant() switch
    { "toward_start" or "reverse" => TrainFacingOrientation.TowardBlockStart, "toward_end" or "forward" => TrainFacingOrientation.TowardBlockEnd, _ => throw Invalid(reason) });
    /// <summary>
    /// The input is lower-cased before matching the lower-case tokens, so "TOWARD_END_2" gives
    /// (TowardBlockEnd, BlockEndOrder). Any other accepted word gives GraphOrientation.
    /// </summary>
    private static (TrainFacingOrientation Orientation, SavedFacingConvention Convention) FacingWithConvention(string value, string reason) =>
        value.ToLowerInvariant() switch
        {
            TowardEnd1Token => (TrainFacingOrientation.TowardBlockStart, SavedFacingConvention.BlockEndOrder),
            TowardEnd2Token => (TrainFacingOrientation.TowardBlockEnd, SavedFacingConvention.BlockEndOrder),
            _ => (Facing(value, reason), SavedFacingConvention.GraphOrientation)
        };
    /// <summary>
    /// These four lower-case words are what Serialize writes by lower-casing the enum names, so
    /// positions round-trip.
    /// </summary>
    private static TurnoutPosition Position(string value, string reason) => value.ToLowerInvariant() switch
    { "unknown" => TurnoutPosition.Unknown, "normal" => TurnoutPosition.Normal, "reverse" => TurnoutPosition.Reverse, "moving" => TurnoutPosition.Moving, _ => throw Invalid(reason) };
    /// <summary>
    /// restricted-speed is hyphenated, which is why Serialize special-cases that mode instead of
    /// lower-casing its name.
    /// </summary>
    private static RuntimeOperatingMode Mode(string value, string reason) => value.ToLowerInvariant() switch
    {
        "normal" => RuntimeOperatingMode.Normal, "restricted-speed" => RuntimeOperatingMode.RestrictedSpeed,
        "switching" => RuntimeOperatingMode.Switching, "hostler" => RuntimeOperatingMode.Hostler, "coupling" => RuntimeOperatingMode.Coupling,
        "demo" => RuntimeOperatingMode.Demo, "maintenance" => RuntimeOperatingMode.Maintenance, _ => throw Invalid(reason) };
    /// <summary>
    /// The reason token becomes the exception message.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
    /// <summary>Emits the schema-2 UTF-8 JSON payload.</summary>
    internal static string Serialize(SavedOperationalState state)
    {
        Validate(state);
        // The writer sits in an inner using and is flushed before the buffer's JSON is read. The
        // buffer outlives the writer and is disposed last.
        using var buffer = new SavedStateJsonBuffer();
        using (var writer = new Utf8JsonWriter(buffer))
        {
        writer.WriteStartObject();
        void Text(string name, string? value) => writer.WriteString(name, value);
        // Guid.Empty is written as "", which the decoder's allowEmpty reads back as Guid.Empty.
        // Other ids use the hyphenated "D" format.
        void Guid(string name, System.Guid value) => Text(name, value == System.Guid.Empty ? "" : value.ToString("D"));
        // Converts to UTC and keeps milliseconds only, so any sub-millisecond ticks are dropped
        // from the written time.
        void Instant(string name, DateTimeOffset value) => Text(name, value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        void Integer(string name, int value) => writer.WriteNumber(name, value);
        void Flag(string name, bool value) => writer.WriteBoolean(name, value);
        void Array<T>(string name, ImmutableArray<T> values, Action<T> write)
        {
            writer.WriteStartArray(name);
            foreach (T value in values) { writer.WriteStartObject(); write(value); writer.WriteEndObject(); }
            writer.WriteEndArray();
        }
        // Always writes schema 2, whatever schema the state was decoded from. Blocks are therefore
        // always written in the occupyingTrainIds array form.
        writer.WriteNumber("schemaVersion", 2);
        Guid("layoutId", state.LayoutId);
        Instant("capturedAtUtc", state.CapturedAtUtc);
        // deviceReset is always written, even when it is empty, together with a possibly empty
        // failures array.
        writer.WriteStartObject("deviceReset");
        Guid("lastResetId", state.LastDeviceResetId);
        Text("lastOutcome", state.LastDeviceResetOutcome);
        Array("failures", state.DeviceResetFailures, row =>
        {
            Text("deviceId", row.DeviceId);
            Text("deviceKind", row.DeviceKind);
            Guid("connectionId", row.ConnectionId);
            Integer("address", row.Address);
            Text("reason", row.Reason);
        });
        writer.WriteEndObject();
        Array("trains", state.Trains, row =>
        {
            Text("trainId", row.TrainId);
            Text("displayName", row.DisplayName);
            Integer("dccAddress", row.DccAddress);
            Text("currentBlockId", row.CurrentBlockId);
            writer.WriteStartArray("occupiedBlockIds");
            foreach (string block in row.OccupiedBlockIds) writer.WriteStringValue(block);
            writer.WriteEndArray();
            // For example, a BlockEndOrder train facing TowardBlockStart is written as
            // toward_end_1. A GraphOrientation train facing TowardBlockEnd is written as
            // toward_end.
            Text("facing", row.FacingConvention == SavedFacingConvention.BlockEndOrder ?
                (row.Facing == TrainFacingOrientation.TowardBlockStart ? TowardEnd1Token : TowardEnd2Token) :
                row.Facing == TrainFacingOrientation.TowardBlockStart ? "toward_start" : "toward_end");
            Flag("forwardCommanded", row.ForwardCommanded);
            Guid("connectionId", row.ConnectionId);
        });
        Array("blocks", state.Blocks, row =>
        {
            Text("blockId", row.BlockId);
            Flag("occupied", row.Occupied);
            Flag("occupancyKnown", row.OccupancyKnown);
            writer.WriteStartArray("occupyingTrainIds");
            foreach (string train in row.OccupyingTrainIds) writer.WriteStringValue(train);
            writer.WriteEndArray();
        });
        Array("turnouts", state.Turnouts, row =>
        {
            Text("turnoutId", row.TurnoutId);
            Text("position", row.Position.ToString().ToLowerInvariant());
            Flag("confirmed", row.Confirmed);
        });
        Array("movableDevices", state.MovableDevices, row =>
        {
            Text("nodeId", row.NodeId);
            Integer("positionIndex", row.PositionIndex);
            Flag("moving", row.Moving);
            Flag("confirmed", row.Confirmed);
        });
        writer.WriteStartObject("fastClock");
        Instant("time", state.FastClockTime);
        // The ratio is written as a plain number. The decoder accepts 0..60.
        writer.WriteNumber("ratio", state.FastClockRatio);
        Flag("running", state.FastClockRunning);
        writer.WriteEndObject();
        Array("consists", state.Consists, row =>
        {
            Text("consistId", row.ConsistId);
            Guid("trainId", row.TrainId);
            Integer("virtualAddress", row.VirtualAddress);
            Text("trainName", row.TrainName);
            Guid("throttleBusConnectionId", row.ThrottleBusConnectionId);
            Guid("outputConnectionId", row.OutputConnectionId);
            writer.WriteNumber("totalWeightTons", row.TotalWeightTons);
            writer.WriteNumber("totalLengthFeet", row.TotalLengthFeet);
            Array("powerUnits", row.PowerUnits, unit =>
            {
                Guid("locoId", unit.LocoId);
                Integer("realDccAddress", unit.RealDccAddress);
                Guid("connectionId", unit.ConnectionId);
                Flag("facingForward", unit.FacingForward);
                Integer("position", unit.Position);
                Flag("isDpu", unit.IsDpu);
                // withoutConnection is always written. This lets a unit with realDccAddress 0 load
                // again under the decoder's lowered minimum.
                Flag("withoutConnection", unit.WithoutConnection);
            });
        });
        Array("ruleEvaluator", state.RuleLatches, row =>
        {
            Text("ruleId", row.RuleId);
            Flag("triggerTrue", row.TriggerTrue);
            Flag("evaluated", row.Evaluated);
            Integer("fireCount", row.FireCount);
            Instant("lastFiredAtUtc", row.LastFiredAtUtc);
        });
        Array("counters", state.Counters, row =>
        {
            Text("counterId", row.CounterId);
            Integer("value", row.Value);
        });
        Array("flagmen", state.Flagmen, row =>
        {
            Text("flagmanId", row.FlagmanId);
            Flag("isOn", row.IsOn);
            Integer("onElapsedMs", row.OnElapsedMs);
            Flag("triggerHeld", row.TriggerHeld);
            Flag("manualResetRequested", row.ManualResetRequested);
        });
        Array("scheduleRuns", state.ScheduleRuns, row =>
        {
            Text("trainId", row.TrainId);
            Guid("scheduleId", row.ScheduleId);
            Integer("nextLegIndex", row.NextLegIndex);
            Integer("dwellRemainingMs", row.DwellRemainingMs);
            Integer("startDelayRemainingMs", row.StartDelayRemainingMs);
            Text("trainName", row.TrainName);
            Text("classification", row.Classification);
            // Lower-casing RestrictedSpeed would give restrictedspeed, which Mode does not accept,
            // so the hyphenated word is written explicitly.
            Text("operatingMode", row.OperatingMode == RuntimeOperatingMode.RestrictedSpeed ? "restricted-speed" : row.OperatingMode.ToString().ToLowerInvariant());
            Flag("reversed", row.Reversed);
            Integer("repeatRemaining", row.RepeatRemaining);
        });
        // Empty optional sections are left out entirely, and the decoder treats a missing optional
        // section as empty. Validate has already refused default arrays.
        if (!state.Controls.IsDefaultOrEmpty) Array("controls", state.Controls, row =>
        {
            Text("controlId", row.ControlId);
            Flag("isOn", row.IsOn);
            if (row.Lamp.Length != 0) Text("lamp", row.Lamp);
        });
        if (!state.SignalAspects.IsDefaultOrEmpty) Array("signalAspects", state.SignalAspects, row =>
        {
            Text("signalId", row.SignalId); Text("source", row.Source); Text("aspectCode", row.AspectCode);
            // ruleName is written only when a ruleId exists. Validate requires an operator-sourced
            // row to have both empty.
            if (row.RuleId.Length != 0) { Text("ruleId", row.RuleId); Text("ruleName", row.RuleName); }
            if (row.OperatorId.Length != 0) Text("operatorId", row.OperatorId);
        });
        if (!state.BlockEndLocks.IsDefaultOrEmpty) Array("blockEndLocks", state.BlockEndLocks, row =>
        {
            Text("blockId", row.BlockId); Text("end", row.End); Text("kind", row.Kind);
            Text("source", row.Source); Text("lockedAtUtc", row.LockedAtUtc);
            if (row.WhoId.Length != 0) Text("whoId", row.WhoId);
            if (row.WhoName.Length != 0) Text("whoName", row.WhoName);
            if (row.Reason.Length != 0) Text("reason", row.Reason);
        });
        if (!state.SharedBlocks.IsDefaultOrEmpty) Array("sharedBlocks", state.SharedBlocks, row =>
        { Text("blockId", row.BlockId); Text("holderTrainId", row.HolderTrainId); Text("partnerTrainId", row.PartnerTrainId); });
        writer.WriteEndObject();
        // Flushes the writer's pending bytes into the buffer before Json() reads them.
        writer.Flush();
        return buffer.Json();
        }
    }
    /// <summary>Validates persisted state against native UTF-8 value and row limits.</summary>
    internal static void Validate(SavedOperationalState state)
    {
        if (state is null || state.LayoutId == Guid.Empty || state.CapturedAtUtc == DateTimeOffset.MinValue) throw Invalid("state_identity_invalid");
        // Rows rejects default arrays and arrays longer than 4096 with state_row_limit_exceeded.
        Rows(state.Trains); Rows(state.Blocks); Rows(state.Turnouts); Rows(state.MovableDevices); Rows(state.Consists);
        Rows(state.DeviceResetFailures); Rows(state.Counters); Rows(state.Flagmen); Rows(state.ScheduleRuns);
        if (state.Controls.IsDefault) throw Invalid("state_controls_invalid");
        Rows(state.Controls, "state_row_limit_exceeded");
        if (state.SignalAspects.IsDefault) throw Invalid("state_signal_aspects_invalid");
        Rows(state.SignalAspects, "state_row_limit_exceeded");
        if (state.BlockEndLocks.IsDefault) throw Invalid("state_block_end_locks_invalid");
        // sharedBlocks is the one section whose row-limit failure uses its own reason instead of
        // state_row_limit_exceeded.
        if (state.SharedBlocks.IsDefault || state.SharedBlocks.Length > MaximumRows) throw Invalid("state_shared_blocks_invalid");
        Rows(state.BlockEndLocks, "state_row_limit_exceeded"); Rows(state.RuleLatches, "state_rule_evaluator_invalid");
        // The total is a long so that adding many large strings cannot overflow before the limit
        // check.
        long textBytes = 0;
        // Adds the strict UTF-8 size of each value. A null string or a lone surrogate fails as
        // state_text_invalid, and crossing MaximumBytes fails as state_size_invalid.
        void Text(params string[] values)
        {
            foreach (string value in values)
            {
                if (value is null) throw Invalid("state_text_invalid");
                try { textBytes += StrictUtf8.GetByteCount(value); }
                catch (EncoderFallbackException) { throw Invalid("state_text_invalid"); }
                if (textBytes > MaximumBytes) throw Invalid("state_size_invalid");
            }
        }
        Dictionary<string, SavedSharedBlockState> sharedBlocks = new(StringComparer.Ordinal);
        foreach (SavedSharedBlockState shared in state.SharedBlocks)
        {
            // A block id may appear in only one shared entry. Holder and partner must be different
            // train ids, each at most 128 chars.
            if (shared is null || !Required(shared.BlockId) || !Required(shared.HolderTrainId, 128) || !Required(shared.PartnerTrainId, 128) ||
                shared.HolderTrainId == shared.PartnerTrainId ||
                !sharedBlocks.TryAdd(shared.BlockId, shared)) throw Invalid("state_shared_block_invalid");
            Text(shared.BlockId, shared.HolderTrainId, shared.PartnerTrainId);
        }
        if (state.LastDeviceResetOutcome is null ||
            state.LastDeviceResetId == Guid.Empty != (state.LastDeviceResetOutcome.Length == 0) ||
            state.LastDeviceResetOutcome is not ("" or "completed" or "completed_with_failures" or "aborted") ||
            (state.LastDeviceResetOutcome is "" or "completed") != (state.DeviceResetFailures.Length == 0))
            throw Invalid("state_device_reset_invalid");
        Text(state.LastDeviceResetOutcome);
        // Duplicate failures are detected by the failure type's own equality.
        HashSet<SavedDeviceResetFailure> resetFailures = [];
        foreach (SavedDeviceResetFailure failure in state.DeviceResetFailures)
        {
            // deviceKind must be turnout or turntable. DeviceId and Reason must be at most 256
            // chars.
            if (failure is null || !Required(failure.DeviceId, 256) ||
                failure.DeviceKind is not ("turnout" or "turntable") || failure.Address < 0 ||
                !Required(failure.Reason, 256) || !resetFailures.Add(failure))
                throw Invalid("state_device_reset_failure_invalid");
            Text(failure.DeviceId, failure.DeviceKind, failure.Reason);
        }
        if (state.FastClockTime == DateTimeOffset.MinValue || !Bounded(state.FastClockRatio, 60f)) throw Invalid("state_fast_clock_invalid");
        Dictionary<string, SavedTrainState> trains = new(StringComparer.Ordinal);
        foreach (SavedTrainState row in state.Trains)
        {
            // The DCC address may be -1 or 1..10239. The occupied list must be non-empty and
            // contain the current block. Train ids are unique under ordinal comparison.
            if (row is null || !Required(row.TrainId, 128) || !Required(row.DisplayName) || !Required(row.CurrentBlockId) ||
                row.DccAddress < -1 || row.DccAddress > 10239 || row.DccAddress == 0 ||
                row.OccupiedBlockIds.IsDefaultOrEmpty || row.OccupiedBlockIds.Length > MaximumRows ||
                !row.OccupiedBlockIds.Contains(row.CurrentBlockId, StringComparer.Ordinal) ||
                !Enum.IsDefined(row.Facing) ||
                !trains.TryAdd(row.TrainId, row)) throw Invalid("state_train_invalid");
            Text(row.TrainId, row.DisplayName, row.CurrentBlockId);
            HashSet<string> trainBlocks = new(StringComparer.Ordinal);
            foreach (string block in row.OccupiedBlockIds)
            {
                // An empty or repeated block id within a single train's list counts as a
                // collision.
                if (!Required(block) || !trainBlocks.Add(block)) throw Invalid("state_train_block_collision");
                Text(block);
            }
        }
        Dictionary<string, SavedBlockState> blockRows = new(StringComparer.Ordinal);
        foreach (SavedBlockState block in state.Blocks)
        {
            // An unoccupied block may not list occupants, but an occupied block may list none.
            // Each listed occupant must be a known train whose own occupied list contains this
            // block.
            if (block is null || !Required(block.BlockId) || block.OccupyingTrainIds.IsDefault ||
                block.OccupyingTrainIds.Length > MaximumRows || (!block.Occupied && !block.OccupyingTrainIds.IsEmpty) ||
                !blockRows.TryAdd(block.BlockId, block)) throw Invalid("state_block_invalid");
            Text(block.BlockId);
            HashSet<string> blockTrains = new(StringComparer.Ordinal);
            foreach (string train in block.OccupyingTrainIds)
            {
                if (!Required(train) || !blockTrains.Add(train)) throw Invalid("state_block_invalid");
                if (!trains.TryGetValue(train, out SavedTrainState? occupant) || !occupant.OccupiedBlockIds.Contains(block.BlockId, StringComparer.Ordinal)) throw Invalid("state_block_train_mismatch");
                Text(train);
            }
        }
        // Counts how many trains claim each block. This count only chooses the error reason when a
        // claim below is not backed.
        Dictionary<string, int> trainOccupancyCounts = new(StringComparer.Ordinal);
        foreach (SavedTrainState train in state.Trains)
        foreach (string block in train.OccupiedBlockIds)
            trainOccupancyCounts[block] = trainOccupancyCounts.GetValueOrDefault(block) + 1;
        // A train's claim on a block must be backed by an occupied block row that lists the train,
        // or by a shared entry naming this train as partner whose holder the block lists. For
        // example: trains A and B both claim B7, B7 lists only A, and there is no shared entry. B
        // then fails with state_train_block_collision. The entry {B7, holder A, partner B} makes
        // it pass.
        foreach (SavedTrainState train in state.Trains)
        foreach (string block in train.OccupiedBlockIds)
        {
            if (blockRows.TryGetValue(block, out SavedBlockState? blockState) && blockState.Occupied && blockState.OccupyingTrainIds.Contains(train.TrainId, StringComparer.Ordinal)) continue;
            if (blockState is { Occupied: true } && sharedBlocks.TryGetValue(block, out SavedSharedBlockState? shared) && shared.PartnerTrainId == train.TrainId && blockState.OccupyingTrainIds.Contains(shared.HolderTrainId, StringComparer.Ordinal)) continue;
            throw Invalid(trainOccupancyCounts[block] > 1 ? "state_train_block_collision" : "state_train_block_mismatch");
        }
        // Each shared entry must name two known trains, and both of them must claim the block.
        foreach (SavedSharedBlockState shared in state.SharedBlocks)
        {
            if (!trains.TryGetValue(shared.HolderTrainId, out SavedTrainState? holder) ||
                !trains.TryGetValue(shared.PartnerTrainId, out SavedTrainState? partner) ||
                !holder.OccupiedBlockIds.Contains(shared.BlockId, StringComparer.Ordinal) ||
                !partner.OccupiedBlockIds.Contains(shared.BlockId, StringComparer.Ordinal)) throw Invalid("state_shared_block_invalid");
        }
        HashSet<string> turnoutIds = new(StringComparer.Ordinal);
        foreach (SavedTurnoutState row in state.Turnouts)
        {
            // A turnout may not be Moving and confirmed at once. Its position must be a defined
            // enum value.
            if (row is null || !Required(row.TurnoutId) || !Enum.IsDefined(row.Position) ||
                (row.Position == TurnoutPosition.Moving && row.Confirmed) ||
                !turnoutIds.Add(row.TurnoutId)) throw Invalid("state_turnout_invalid");
            Text(row.TurnoutId);
        }
        HashSet<string> movableIds = new(StringComparer.Ordinal);
        foreach (SavedMovableDeviceState row in state.MovableDevices)
        {
            // positionIndex must lie in 0..4096, and a device cannot be both moving and confirmed.
            if (row is null || !Required(row.NodeId) || row.PositionIndex is < 0 or > MaximumRows ||
                (row.Moving && row.Confirmed) || !movableIds.Add(row.NodeId)) throw Invalid("state_movable_device_invalid");
            Text(row.NodeId);
        }
        HashSet<string> consistIds = new(StringComparer.Ordinal);
        HashSet<int> addressedConsists = [];
        foreach (SavedConsistState row in state.Consists)
        {
            // Consist ids are unique. A virtual address of 0 may repeat across consists, but any
            // non-zero address may belong to only one consist.
            if (row is null || !Required(row.ConsistId) || !Required(row.TrainName) || row.VirtualAddress is < 0 or > 10239 ||
                row.PowerUnits.IsDefault || row.PowerUnits.Length > MaximumRows || !Bounded(row.TotalWeightTons, 1_000_000) ||
                !Bounded(row.TotalLengthFeet, 10_000_000) || !consistIds.Add(row.ConsistId) ||
                (row.VirtualAddress != 0 && !addressedConsists.Add(row.VirtualAddress))) throw Invalid("state_consist_invalid");
            Text(row.ConsistId, row.TrainName);
            HashSet<Guid> locos = []; HashSet<int> positions = [];
            foreach (SavedConsistUnit unit in row.PowerUnits)
            {
                // Within one consist, each locomotive id and each position may appear once. The
                // address floor drops to 0 only for units marked withoutConnection.
                if (unit is null || unit.LocoId == Guid.Empty || unit.RealDccAddress < (unit.WithoutConnection ? 0 : 1) || unit.RealDccAddress > 10239 ||
                    unit.Position is < 0 or > 4095 || !locos.Add(unit.LocoId) || !positions.Add(unit.Position)) throw Invalid("state_consist_unit_invalid");
            }
        }
        HashSet<string> rules = new(StringComparer.Ordinal);
        foreach (SavedRuleLatchState row in state.RuleLatches)
        {
            // Rule ids are unique and fireCount lies in 0..4096.
            if (row is null || !Required(row.RuleId) || row.FireCount is < 0 or > MaximumRows || !rules.Add(row.RuleId)) throw Invalid("state_rule_evaluator_invalid");
            Text(row.RuleId);
        }
        HashSet<string> counters = new(StringComparer.Ordinal);
        foreach (SavedCounterState row in state.Counters)
        {
            if (row is null || !Required(row.CounterId) || !counters.Add(row.CounterId)) throw Invalid("state_counter_invalid");
            Text(row.CounterId);
        }
        HashSet<string> flagmen = new(StringComparer.Ordinal);
        foreach (SavedFlagmanState row in state.Flagmen)
        {
            // Flagman ids are unique and elapsed time may not be negative.
            if (row is null || !Required(row.FlagmanId) || row.OnElapsedMs < 0 || !flagmen.Add(row.FlagmanId)) throw Invalid("state_flagman_invalid");
            Text(row.FlagmanId);
        }
        HashSet<string> controls = new(StringComparer.Ordinal);
        foreach (SavedControlState row in state.Controls)
        {
            if (row is null || !Required(row.ControlId) || !controls.Add(row.ControlId) ||
                row.Lamp is null || (row.Lamp.Length != 0 && AutomationDefinitions.LampState.Parse(row.Lamp)?.Word != row.Lamp))
                throw Invalid("state_control_invalid");
            Text(row.ControlId);
        }
        HashSet<string> signalAspects = new(StringComparer.Ordinal);
        foreach (SavedSignalAspectState row in state.SignalAspects)
        {
            // The key is source plus signal id, so a signal may hold at most one rule entry and
            // one operator entry. A rule row needs a non-empty rule Guid and no operator. An
            // operator row has no rule fields, and any operator id it has must be a non-empty
            // Guid.
            if (row is null || !Guid.TryParse(row.SignalId, out Guid signalId) || signalId == Guid.Empty ||
                row.Source is not ("rule" or "operator") || !NativeAutomationRuleAction.IsAspectWord(row.AspectCode) ||
                row.RuleName.Length > 200 || !signalAspects.Add(row.Source + ":" + row.SignalId) ||
                (row.Source == "rule" && (!Guid.TryParse(row.RuleId, out Guid rule) || rule == Guid.Empty || row.OperatorId.Length != 0)) ||
                (row.Source == "operator" && (row.RuleId.Length != 0 || row.RuleName.Length != 0 ||
                    (row.OperatorId.Length != 0 && (!Guid.TryParse(row.OperatorId, out Guid operatorId) || operatorId == Guid.Empty)))))
                throw Invalid("state_signal_aspect_invalid");
            Text(row.SignalId, row.Source, row.AspectCode, row.RuleId, row.RuleName, row.OperatorId);
        }
        HashSet<string> blockEndLocks = new(StringComparer.Ordinal);
        foreach (SavedBlockEndLockState row in state.BlockEndLocks)
        {
            // The row must convert through ToLock, and its Slot text must be unique. BlockId must
            // match the slot's lower-case "D" Guid text exactly, so an upper-case or braced Guid
            // fails. whoName is limited to 200 chars with no control characters, and an empty
            // reason is checked as null.
            if (row?.ToLock() is not { } lockState || !blockEndLocks.Add(lockState.Slot.ToString()) ||
                row.BlockId != lockState.Slot.BlockId.ToString("D") ||
                (row.WhoId.Length != 0 && lockState.WhoId is null) || row.WhoName.Length > 200 ||
                row.WhoName.Any(char.IsControl) ||
                !RenvaTor.Runtime.Contracts.BlockEndLockProtocol.ValidReason(row.Reason.Length == 0 ? null : row.Reason))
                throw Invalid("state_block_end_lock_invalid");
            Text(row.BlockId, row.End, row.Kind, row.Source, row.LockedAtUtc, row.WhoId, row.WhoName, row.Reason);
        }
        HashSet<string> schedules = new(StringComparer.Ordinal);
        foreach (SavedScheduleRunState row in state.ScheduleRuns)
        {
            // Each train may have at most one schedule run. A nextLegIndex of -1 is allowed only
            // when reversed is true, and every remaining count must be non-negative.
            if (row is null || !Required(row.TrainId) || row.ScheduleId == Guid.Empty || row.NextLegIndex < (row.Reversed ? -1 : 0) ||
                row.DwellRemainingMs < 0 || row.StartDelayRemainingMs < 0 || row.RepeatRemaining < 0 ||
                !Required(row.TrainName) ||
                row.Classification is null || !Enum.IsDefined(row.OperatingMode) ||
                !schedules.Add(row.TrainId)) throw Invalid("state_schedule_run_invalid");
            Text(row.TrainId, row.TrainName, row.Classification);
        }
    }
    /// <summary>
    /// Rejects null or empty values. maximum counts UTF-16 chars, not bytes.
    /// </summary>
    private static bool Required(string? value, int maximum = int.MaxValue) => !string.IsNullOrEmpty(value) && value.Length <= maximum;
    /// <summary>
    /// NaN and infinities fail the IsFinite test, so only finite values in [0, maximum] pass.
    /// </summary>
    private static bool Bounded(float value, float maximum) => float.IsFinite(value) && value >= 0f && value <= maximum;
    private static void Rows<T>(ImmutableArray<T> rows, string reason = "state_row_limit_exceeded") { if (rows.IsDefault || rows.Length > MaximumRows) throw Invalid(reason); }
}

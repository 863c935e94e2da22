/*
 * Turns an authored movable-device JSON definition into a MovableDeviceDescriptor and a map from
 * authored position indexes to wire position numbers. Read bounds the input and rewraps JSON and
 * overflow errors. ReadCore validates enums and duplicate numbers, then builds the index map once.
 * That map then places positions, track-exit heads and opposites, the current and startup
 * positions, and per-position operation keys. The same values feed both a camelCase JSON
 * projection and the descriptor's constructor, and the projection is also handed to the
 * descriptor. Validation failures raise InvalidDataException with reason codes that start with
 * authored_movable_.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Parses an authored movable device definition into a runtime descriptor.
/// </summary>
internal sealed class AuthoredMovableDescriptor
{
    /// <summary>
    /// Order matters: a numeric kind in the input is used as an index into this array.
    /// </summary>
    private static readonly string[] Kinds = { "Turntable", "TransferTable", "SegmentTurntable" };
    /// <summary>
    /// Also indexed by ordinal. When the mode is absent, ReadCore picks 0 or 1 depending on whether
    /// positionFeedback is an object.
    /// </summary>
    private static readonly string[] ConfirmationModes = { "Feedback", "Attestation", "CalibratedTiming" };
    /// <summary>
    /// Order matters: ProjectOperations writes only the first seven entries to the output.
    /// </summary>
    private static readonly string[] GlobalVerbs =
    {
        "stop",
        "stepNext",
        "stepPrev",
        "moveCw",
        "moveCcw",
        "turnCw",
        "turnCcw",
        "goCw",
        "goCcw"
    };
    /// <summary>
    /// WhenWritingNull drops startupPositionIndex, ledContacts and operations from the projection
    /// when they are null.
    /// </summary>
    private static readonly JsonSerializerOptions OutputOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    internal MovableDeviceDescriptor Descriptor { get; }
    /// <summary>
    /// Maps each authored index to its wire number. When no positions are authored, the keys are
    /// the distinct exit position values instead.
    /// </summary>
    internal System.Collections.Immutable.ImmutableDictionary<int, int> ModelToWire { get; }

    internal string AlignmentGeneration { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the exact input bytes, taken before parsing.
    /// </summary>
    internal string SourceSha256 { get; }
    internal JsonElement Data { get; }

    private AuthoredMovableDescriptor(
        MovableDeviceDescriptor descriptor,
        System.Collections.Immutable.ImmutableDictionary<int, int> map,
        string generation,
        string sourceSha256,
        JsonElement data)
    {
        Descriptor = descriptor;
        ModelToWire = map;
        AlignmentGeneration = generation;
        SourceSha256 = sourceSha256;
        Data = data;
    }

    internal static AuthoredMovableDescriptor Read(ReadOnlyMemory<byte> behaviorJson)
    {
        // The 16 MiB cap is the same one passed to RuntimeDefinitionJson.Parse. Empty input is
        // rejected here, before parsing.
        if (behaviorJson.IsEmpty || behaviorJson.Length > 16777216)
        {
            throw Invalid("input_bound_invalid");
        }

        // Only JsonException and OverflowException are rewrapped. Reason-coded
        // InvalidDataExceptions from Invalid pass through unchanged.
        try { return ReadCore(behaviorJson.ToArray()); }
        catch (JsonException exception)
        {
            throw new InvalidDataException("authored_movable_json_invalid", exception);
        }
        catch (OverflowException exception)
        {
            // Raised by the checked additions in the index mapping, for example a relocated index
            // past int.MaxValue.
            throw new InvalidDataException("authored_movable_index_overflow", exception);
        }
    }

    private static AuthoredMovableDescriptor ReadCore(ReadOnlyMemory<byte> bytes)
    {
        var data = RuntimeDefinitionJson.Parse(bytes, 16777216);
        int kind = EnumOrdinal(data, "kind", Kinds, 0);
        var feedback = OptionalObject(data, "positionFeedback");
        var confirmationField = RuntimeDefinitionJson.Field(data, "alignmentConfirmationMode");
        // If the mode is absent or null, it defaults to Feedback (0) when positionFeedback is an
        // object and to Attestation (1) otherwise. A present value must name or number a valid
        // mode.
        int confirmation = confirmationField.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? (feedback.ValueKind != JsonValueKind.Object ? 1 : 0)
            : EnumOrdinal(data, "alignmentConfirmationMode", ConfirmationModes, 1);
        string controllerText = RuntimeDefinitionJson.Text(data, "controllerType", "Generic", true);
        // TryParse also accepts numeric text such as "2". The name comparison against the trimmed
        // text rejects that, so only a defined name in any case is kept. Anything else falls back
        // to Generic rather than throwing.
        var controller = Enum.TryParse<MovableControllerType>(controllerText, ignoreCase: true, out var parsedController)
            && Enum.IsDefined(parsedController)
            && parsedController.ToString().Equals(controllerText.Trim(), StringComparison.OrdinalIgnoreCase)
                ? parsedController
                : MovableControllerType.Generic;
        // Only "Programmed", trimmed and in any case, selects programmed mode. Absent or other
        // text projects as "Simplified".
        bool maerklin7686Programmed = RuntimeDefinitionJson.Text(data, "maerklin7686Mode", "", true)
            .Trim()
            .Equals("Programmed", StringComparison.OrdinalIgnoreCase);
        var positions = Collection(data, "positions");
        var exits = Collection(data, "trackExits");
        var contacts = feedback.ValueKind == JsonValueKind.Object
            ? Collection(feedback, "ledContacts")
            : Array.Empty<JsonElement>();

        var indexes = new HashSet<int>();
        var assigned = new Dictionary<int, int>();
        var physicalOwner = new Dictionary<int, int>();
        foreach (var position in positions)
        {
            int index = RuntimeDefinitionJson.Number(position, "index");
            // Duplicate indexes throw, so every key in assigned and relocated is unique.
            if (!indexes.Add(index)) { throw Invalid("model_index_ambiguous"); }
            if (NullableNumber(position, "physicalPositionNumber") is { } physical && physical > 0)
            {
                // Only numbers above zero claim a physical slot, and two positions claiming the
                // same slot throw.
                if (!physicalOwner.TryAdd(physical, index)) { throw Invalid("physical_number_ambiguous"); }
                assigned.Add(index, physical);
            }
        }

        var relocated = new Dictionary<int, int>();
        // The highest authored physical number; positions without one are numbered above it.
        int ceiling = assigned.Count == 0 ? 0 : assigned.Values.Max();
        if (assigned.Count > 0)
        {
            // Ascending order makes relocation deterministic. Example: indexes 0, 1, 2 with
            // physical 5 on 0 and 3 on 2 give ceiling 5, so index 1 becomes 6.
            foreach (int virtualIndex in indexes.Where(index => !assigned.ContainsKey(index)).Order())
            {
                ceiling = checked(ceiling + 1);
                relocated.Add(virtualIndex, ceiling);
            }
        }
        // This closure reads ceiling after relocation. With no physical numbers, model 0 maps to
        // 1. With them, an index that is not authored, such as 4 after ceiling 6, maps to 11.
        // Negative indexes map to model + 1, so -1 becomes 0.
        int map(int model) => assigned.Count == 0 ? checked(model + 1)
            : assigned.TryGetValue(model, out var wire) ? wire
            : relocated.TryGetValue(model, out var virtualWire) ? virtualWire
            : model >= 0 ? checked(ceiling + 1 + model)
            : checked(model + 1);

        var modelToWire = (indexes.Count == 0 ? exits.Select(exit => RuntimeDefinitionJson.Number(exit, "position")).Distinct() : indexes)
            .ToImmutableDictionary(index => index, map);
        // The last argument is true when no position has a physical number, or when this one has
        // its own. Relocated positions get false. Without authored positions, one entry is made
        // per exit, and each counts as physical.
        var descriptorPositions = positions.Length > 0
            ? positions.Select(position => new MovablePositionDefinition(
                map(RuntimeDefinitionJson.Number(position, "index")),
                NullableNumber(position, "dccAddress"),
                RuntimeDefinitionJson.Flag(position, "isVirtual"),
                assigned.Count == 0 || assigned.ContainsKey(RuntimeDefinitionJson.Number(position, "index"))))
                .ToImmutableArray()
            : exits.Select(exit => new MovablePositionDefinition(map(RuntimeDefinitionJson.Number(exit, "position")), null, false, true)).ToImmutableArray();
        // The first track value is the raw exit position plus one, without the map. Head and
        // opposite prefer the explicit index fields and are mapped.
        var tracks = exits.Select(exit => new MovableTrackDefinition(
            checked(RuntimeDefinitionJson.Number(exit, "position") + 1),
            map(NullableNumber(exit, "headPositionIndex") ?? RuntimeDefinitionJson.Number(exit, "position")),
            map(NullableNumber(exit, "oppositePositionIndex") ?? RuntimeDefinitionJson.Number(exit, "oppositePosition")),
            RuntimeDefinitionJson.Flag(exit, "enabled"))).ToImmutableArray();
        var feedbackContacts = contacts.Select(contact => new MovableFeedbackContact(
                RuntimeDefinitionJson.Text(contact, "role", "Reached", false),
                RuntimeDefinitionJson.Number(contact, "digitalSystemId"),
                RuntimeDefinitionJson.Number(contact, "address"))).ToImmutableArray();
        // With no feedback object this is null, so ledContacts is left out of the JSON. The
        // descriptor still receives the possibly empty feedbackContacts.
        var projected = feedback.ValueKind == JsonValueKind.Object
            ? feedbackContacts
            : (System.Collections.Immutable.ImmutableArray<MovableFeedbackContact>?)null;
        var operations = ProjectOperations(data, exits, map);
        int currentPosition = map(RuntimeDefinitionJson.Number(data, "currentPosition"));

        int? startup = NullableNumber(data, "startupPositionIndex") is { } startupIndex ? map(startupIndex) : null;
        // Only a mapped value below zero fails. For example, startup -2 with no physical numbers
        // maps to -1. A missing startup compares false and later becomes 0.
        if (startup < 0) { throw Invalid("startup_position_invalid"); }
        int dccAddress = RuntimeDefinitionJson.Number(data, "dccAddress");
        // dccAddressCount is the only field here given an explicit default, which is 1.
        int count = RuntimeDefinitionJson.Number(data, "dccAddressCount", 1);
        int stepMs = RuntimeDefinitionJson.Number(data, "stepTimeMs");
        int turnMs = RuntimeDefinitionJson.Number(data, "turnTimeMs");
        int feedbackAddress = feedback.ValueKind == JsonValueKind.Object ? RuntimeDefinitionJson.Number(feedback, "feedbackAddress") : 0;
        int feedbackCount = feedback.ValueKind == JsonValueKind.Object ? RuntimeDefinitionJson.Number(feedback, "feedbackAddressCount") : 0;

        var outputObject = new
        {
            kind = Kinds[kind],
            controllerType = controller.ToString(),
            dccAddress,
            dccAddressCount = count,
            maerklin7686Mode = maerklin7686Programmed ? "Programmed" : "Simplified",
            currentPosition,
            startupPositionIndex = startup,
            alignmentConfirmationMode = ConfirmationModes[confirmation],
            stepTimeMs = stepMs,
            turnTimeMs = turnMs,
            feedbackAddress,
            feedbackAddressCount = feedbackCount,
            positions = descriptorPositions,
            trackExits = tracks,
            ledContacts = projected,
            operations
        };
        var outputElement = JsonSerializer.SerializeToElement(outputObject, OutputOptions);
        JsonElement? controllerOperation = outputElement.TryGetProperty("genericOps", out var genericProjection)
            ? genericProjection
            : null;
        var descriptor = new MovableDeviceDescriptor(
            Kinds[kind],
            controller,
            dccAddress,
            count,
            maerklin7686Programmed,
            currentPosition,
            startup ?? 0,
            ConfirmationModes[confirmation],
            stepMs,
            turnMs,
            feedbackAddress,
            feedbackCount,
            descriptorPositions,
            tracks,
            feedbackContacts,
            controllerOperation,
            outputElement)
        {
            SwitchTimeMs = RuntimeDefinitionJson.Number(data, "switchTimeMs"),
            TcPositionCount = TcPositionCount(data, out var refusal),
            TcTimingRefusal = refusal
        };
        string generation = AuthoredMovableAlignmentGeneration.Build(
            data, positions, exits, feedback, contacts, kind, confirmation);
        // The hash covers the raw bytes, so a formatting-only change to the input yields a
        // different SourceSha256.
        return new AuthoredMovableDescriptor(descriptor, modelToWire, generation, Convert.ToHexString(SHA256.HashData(bytes.Span)).ToLowerInvariant(), data);
    }

    private static int? TcPositionCount(JsonElement data, out string? refusal)
    {
        refusal = null;
        if (!data.TryGetProperty("trainControllerTiming", out var timing)
            || timing.ValueKind == JsonValueKind.Null)
        {
            // Absent timing is just no extension.
            return null;
        }
        if (timing.ValueKind != JsonValueKind.Object)
        {
            // Present but malformed timing is a durable defect, not silent absence.
            refusal = "turntable_tc_timing_unreadable";
            return null;
        }

        if (!timing.TryGetProperty("positionCount", out var count) || count.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // Rejects non-numbers, values that are not integers such as 2.5, and values below one.
        if (count.ValueKind != JsonValueKind.Number || !count.TryGetInt32(out int value) || value < 1)
        {
            refusal = "turntable_tc_timing_unreadable";
            return null;
        }
        return value;
    }

    private static JsonObject? ProjectOperations(JsonElement data, JsonElement[] exits, Func<int, int> wire)
    {
        var global = OptionalObject(data, "genericOperations");
        var keyed = new Dictionary<string, JsonArray>();
        if (global.ValueKind == JsonValueKind.Object)
        {
            // All nine verbs are read and validated, but only the first seven are written to the
            // output.
            foreach (var verb in GlobalVerbs) { keyed.Add(verb, Operations(Collection(global, verb, allowNull: true))); }
        }
        // Keyed by wire head number. Explicit records whether headPositionIndex set the head or
        // whether it came from the exit position.
        var per = new Dictionary<int, (bool Explicit, JsonArray Plan)>();
        foreach (var exit in exits)
        {
            var rows = Collection(exit, "operations");
            // Exits without operations add no entry, so an empty list never displaces another
            // exit's plan.
            if (rows.Length == 0) { continue; }
            var plan = Operations(rows);
            int? source = NullableNumber(exit, "headPositionIndex");
            int head = wire(source ?? RuntimeDefinitionJson.Number(exit, "position"));
            // An explicit head wins. A second explicit plan for the same head throws, while an
            // implicit one is skipped. An implicit plan replaces an earlier implicit one, and an
            // explicit plan replaces an earlier implicit one.
            if (per.TryGetValue(head, out var previous) && previous.Explicit)
            {
                if (source is not null) { throw Invalid("operation_head_ambiguous"); }
                continue;
            }
            per[head] = (source is not null, plan);
        }
        // Null here removes operations from the projection. When only per-exit plans exist, the
        // seven global verbs are still written as empty arrays.
        if (global.ValueKind != JsonValueKind.Object && per.Count == 0) { return null; }
        var operations = new JsonObject();
        // Take(7) keeps stop through turnCcw; goCw and goCcw are left out.
        foreach (string verb in GlobalVerbs.Take(7))
        {
            operations.Add(verb, keyed.GetValueOrDefault(verb) ?? new JsonArray());
        }
        var perPosition = new JsonObject();
        foreach (var key in per.Keys)
        {
            // Invariant culture keeps wire numbers such as 12 as plain digits whatever the machine
            // culture is.
            perPosition.Add(key.ToString(CultureInfo.InvariantCulture), per[key].Plan);
        }
        operations.Add("perPositionOps", perPosition);
        return operations;
    }

    private static JsonArray Operations(JsonElement[] rows)
    {
        var plan = new JsonArray();
        foreach (var row in rows)
        {
            var targetElement = RuntimeDefinitionJson.Field(row, "targetElementId");
            var targetGuid = Guid.Empty;
            // An absent target yields Guid.Empty. A present target must be a string holding a
            // GUID, so a JSON null or a number throws.
            if (targetElement.ValueKind != JsonValueKind.Undefined
                && (targetElement.ValueKind != JsonValueKind.String || !targetElement.TryGetGuid(out targetGuid)))
            {
                throw Invalid("operation_target_invalid");
            }

            RuntimeDefinitionJson.Flag(row, "lock");
            plan.Add(new JsonObject
            {
                ["targetElementId"] = targetGuid,
                ["desiredState"] = RuntimeDefinitionJson.Number(row, "desiredState"),
                ["delayMs"] = RuntimeDefinitionJson.Number(row, "delayMs")
            });
        }
        return plan;
    }

    private static JsonElement[] Collection(JsonElement data, string key, bool allowNull = false)
    {
        var element = RuntimeDefinitionJson.Field(data, key);
        // A null list is accepted only when allowNull is set, which is the case for the global
        // verbs. Elsewhere a null, like any other non-array, throws rows_invalid.
        if (element.ValueKind == JsonValueKind.Undefined || (allowNull && element.ValueKind == JsonValueKind.Null)) { return Array.Empty<JsonElement>(); }
        if (element.ValueKind != JsonValueKind.Array) { throw Invalid("rows_invalid"); }
        return RuntimeDefinitionJson.Rows(element);
    }

    private static JsonElement OptionalObject(JsonElement data, string key)
    {
        var element = RuntimeDefinitionJson.Field(data, key);
        // Returns Undefined, Null or an object. Callers test for Object, so a null is treated like
        // an absent value.
        if (element.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Object and not JsonValueKind.Null) { throw Invalid("object_invalid"); }
        return element;
    }

    private static int? NullableNumber(JsonElement data, string key)
    {
        var element = RuntimeDefinitionJson.Field(data, key);
        // Both an absent field and an explicit null yield null, so neither counts as zero.
        return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : RuntimeDefinitionJson.Number(data, key);
    }

    /// <summary>
    /// Maps a present enum value: numbers are ordinals, strings are case-insensitive names or ordinals.
    /// An absent value yields the given default.
    /// </summary>
    private static int EnumOrdinal(JsonElement data, string key, string[] names, int absent)
    {
        var element = RuntimeDefinitionJson.Field(data, key);
        if (element.ValueKind == JsonValueKind.Undefined) { return absent; }
        // Booleans, nulls and other kinds keep -1 and throw below. For example, "transfertable"
        // gives 1 and "2" gives 2, while "3" or the number 5 throw enum_invalid.
        int value = -1;
        if (element.ValueKind == JsonValueKind.Number) { value = RuntimeDefinitionJson.Number(data, key); }
        else if (element.ValueKind == JsonValueKind.String)
        {
            string text = element.GetString()!.Trim();
            value = Array.FindIndex(names, name => name.Equals(text, StringComparison.OrdinalIgnoreCase));
            // Name matches are tried first; integer text is parsed only if no name matched.
            if (value < 0 && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ordinal)) { value = ordinal; }
        }
        if (value < 0 || value >= names.Length) { throw Invalid("enum_invalid"); }
        return value;
    }

    /// <summary>
    /// For example, "rows_invalid" becomes "authored_movable_rows_invalid".
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new("authored_movable_" + reason);
}

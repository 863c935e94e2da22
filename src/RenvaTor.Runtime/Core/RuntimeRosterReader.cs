/*
 * Turns two optional JSON byte payloads, a rolling-stock inventory and a consist list, into one
 * immutable RuntimeRosterDefinition, and hands an optional third payload to
 * RuntimeDecoderCatalogReader. Rows parses each payload into an array of object rows. ReadItem and
 * ReadConsist then map each row field by field through small typed readers such as Text, Id,
 * Integer and Flag. These readers turn null or missing fields into defaults and throw
 * InvalidDataException with a reason code for a wrong JSON kind or an out-of-range value. The only
 * state shared across rows is a counter that ReadItem updates by reference and Read reports as a
 * warning.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reads the desktop rows supplied by the native runtime service.
/// </summary>
internal static class RuntimeRosterReader
{
    /// <summary>
    /// Upper bound on the number of rows Rows accepts from one payload; a larger array fails with
    /// the payload's reason code.
    /// </summary>
    internal const int MaximumRows = 65536;
    /// <summary>
    /// Matched case-insensitively against rollingStockType, only to supply the default for
    /// isLocomotive when a row omits that flag.
    /// </summary>
    private static readonly HashSet<string> PoweredTypes = new(StringComparer.OrdinalIgnoreCase) { "Locomotive", "DieselLocomotive", "ElectricLocomotive", "SteamLocomotive", "Trolley", "ElectricUnit", "MultipleUnit" };

    /// <summary>
    /// A null payload yields an empty list, but the definition still records whether each payload
    /// was supplied, so "not sent" stays distinct from "sent but empty".
    /// </summary>
    internal static RuntimeRosterDefinition Read(ReadOnlyMemory<byte>? inventory, ReadOnlyMemory<byte>? consists, ReadOnlyMemory<byte>? decoders = null)
    {
        int discarded = 0;
        var stock = Rows(inventory, "roster_artifact_invalid").Select(row => ReadItem(row, ref discarded)).ToImmutableArray();
        var packages = Rows(consists, "consist_artifact_invalid").Select(ReadConsist).ToImmutableArray();
        // Duplicate ids fail the whole read instead of keeping one row; an empty list passes.
        if (stock.Select(r => r.Id).Distinct().Count() != stock.Length) throw Invalid("roster_identity_ambiguous");
        if (packages.Select(r => r.Id).Distinct().Count() != packages.Length) throw Invalid("consist_identity_ambiguous");
        // With discarded = 2 the warning list holds the single entry
        // "roster_zero_guid_consist_references_discarded:2"; with zero it is empty.
        return new RuntimeRosterDefinition(inventory is not null, consists is not null, stock, packages, discarded,
            discarded == 0 ? ImmutableArray<string>.Empty : [$"roster_zero_guid_consist_references_discarded:{discarded}"])
        { DecoderCatalog = RuntimeDecoderCatalogReader.Read(decoders) };
    }

    /// <summary>
    /// Reads one inventory row and can increment the caller's discarded counter as a side effect.
    /// </summary>
    private static RuntimeRollingStock ReadItem(JsonElement row, ref int discarded)
    {
        var id = Id(row, "id", "roster_id_invalid");
        // Trimming first makes a whitespace-only name fail the same way as a missing one.
        var name = Text(row, "name", "roster_name_missing").Trim();
        if (name.Length == 0) throw Invalid("roster_name_missing");
        var rollingStockType = Text(row, "rollingStockType", "roster_text_invalid");
        var active = Field(row, "activeConsistId");
        var activeId = Id(row, "activeConsistId", "roster_active_consist_id_invalid", optional: true);
        // Id accepts an optional field that parses to Guid.Empty, so this counts rows whose
        // activeConsistId is a non-empty string that still produced Guid.Empty; such a reference
        // is kept as Guid.Empty and counted here.
        if (activeId == Guid.Empty && active.ValueKind == JsonValueKind.String && active.GetString()!.Length > 0) discarded++;
        var scale = Text(row, "scale", "roster_text_invalid").Trim();
        var scaleRatio = Field(row, "scaleRatio");
        // A missing ratio becomes 0, while a supplied one must lie in 1 to 1,000,000, so 0 in the
        // result means "absent", never a supplied value.
        var ratio = scaleRatio.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? 0 : Double(scaleRatio, "roster_scale_ratio_invalid", 1, 1_000_000);
        // photoUrl is read only when photoPath is missing or empty.
        var photo = Text(row, "photoPath", "roster_text_invalid"); if (photo.Length == 0) photo = Text(row, "photoUrl", "roster_text_invalid");
        // Absent dccAddress and measurements read as 0; a present dccAddress must be a whole
        // number from 0 to 9999.
        return new(id, name, Text(row, "roadName", "roster_text_invalid"), Text(row, "roadNumber", "roster_text_invalid"),
            Text(row, "manufacturer", "roster_text_invalid"), Text(row, "modelNumber", "roster_text_invalid"), scale, ratio, Flag(row, "isLocomotive", "roster_is_locomotive_invalid", PoweredTypes.Contains(rollingStockType)),
            Integer(row, "dccAddress", "roster_dcc_address_invalid", 0, 9999), Measurement(row, "lengthMm", 1_000_000),
            Measurement(row, "weightGrams", 1_000_000_000), Measurement(row, "odometerMiles", 1_000_000_000), photo, rollingStockType,
            Text(row, "decoderFamily", "roster_text_invalid"), Text(row, "decoderModel", "roster_text_invalid"), Flag(row, "hasSpeedProfile", "roster_flag_invalid"), Flag(row, "hasPhoto", "roster_flag_invalid"),
            activeId, row) { Coupling = ReadCoupling(row), MaxSpeedMph = TopSpeed(row), Contacts = ReadContacts(row) };
    }

    /// <summary>
    /// Builds contact data for both vehicle ends from a distance and a type per end.
    /// </summary>
    private static RuntimeVehicleContacts ReadContacts(JsonElement row)
    {
        double? Distance(string name)
        {
            var value = Field(row, name);
            // Distances are range-checked before the type is examined, so an invalid distance
            // throws even when its end's type is None.
            return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : Double(value, "roster_contact_distance_invalid", 0, 1_000_000);
        }
        bool None(string name) => string.Equals(Text(row, name, "roster_contact_type_invalid").Trim(), "None", StringComparison.OrdinalIgnoreCase);
        var a = Distance("distFromEndAMm"); var b = Distance("distFromEndBMm"); var aNone = None("contactTypeEndA"); var bNone = None("contactTypeEndB");
        // A type of None drops that end's distance. The last two flags are set only when the type
        // is None and no distance was given; for example, type "none" with distance 12 yields a
        // null distance and a false flag.
        return new RuntimeVehicleContacts(aNone ? null : a, bNone ? null : b, aNone && a is null, bNone && b is null);
    }

    /// <summary>
    /// Absent gives null; a present value must be a JSON number from 1 to 400 inclusive, read as
    /// decimal.
    /// </summary>
    private static decimal? TopSpeed(JsonElement row)
    {
        var value = Field(row, "maxSpeedMph");
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var number) || number < 1 || number > 400) throw Invalid("roster_max_speed_invalid");
        return number;
    }

    /// <summary>
    /// Empty or whitespace coupler and brake texts become null through TrimmedOrNull.
    /// </summary>
    private static RuntimeRollingStockCoupling ReadCoupling(JsonElement row)
        => new(TrimmedOrNull(Text(row, "couplerType", "roster_coupling_invalid")), TrimmedOrNull(Text(row, "brakeSystemType", "roster_coupling_invalid")), Marker<NorraTia.Domain.Enums.RenvaTor.EndOfTrainMarkerType>(row, "endOfTrainMarkerType"), Marker<NorraTia.Domain.Enums.RenvaTor.EndOfTrainMarkerAttachment>(row, "endOfTrainMarkerAttachment"));

    /// <summary>
    /// Strings are matched by enum name, ignoring case. Numeric strings such as "3" are turned away
    /// by the int.TryParse check, and names that parse but are not defined members give null.
    /// Numbers give null unless they are defined values. Only other JSON kinds throw.
    /// </summary>
    private static T? Marker<T>(JsonElement row, string name) where T : struct, Enum
    {
        var value = Field(row, name);
        return value.ValueKind switch
        {
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.String => Enum.TryParse<T>(value.GetString(), ignoreCase: true, out var parsed) && !int.TryParse(value.GetString(), out _) && Enum.IsDefined(parsed) ? parsed : (T?)null,
            JsonValueKind.Number => value.TryGetInt32(out var number) && Enum.IsDefined(typeof(T), number) ? (T)Enum.ToObject(typeof(T), number) : (T?)null,
            _ => throw Invalid("roster_coupling_invalid")
        };
    }

    /// <summary>
    /// Reads one consist row; missing optional references become Guid.Empty, and DesktopRevision
    /// becomes 0 when absent.
    /// </summary>
    private static RuntimePackageConsist ReadConsist(JsonElement row)
    {
        var id = Id(row, "id", "consist_id_invalid");
        var units = Field(row, "members");
        // Members may be absent or null, which gives an empty list, or an array of at most 4096
        // entries; any other kind throws.
        if (units.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Array or JsonValueKind.Null) || units.ValueKind == JsonValueKind.Array && units.GetArrayLength() > 4096) throw Invalid("consist_members_invalid");
        // A non-object member has no fields, so its required rollingStockId reads as empty and
        // fails. Member addresses allow 0 to 10239, a wider range than roster rows, and
        // facingForward defaults to true.
        var members = units.ValueKind == JsonValueKind.Array ? units.EnumerateArray().Select(unit => new RuntimeConsistMember(Id(unit, "rollingStockId", "consist_member_identity_invalid"), Integer(unit, "dccAddress", "consist_member_address_invalid", 0, 10239), Integer(unit, "position", "consist_member_position_invalid", 0, 4095), Flag(unit, "facingForward", "consist_member_facing_invalid", true), Id(unit, "outputConnectionId", "consist_member_connection_invalid", optional: true), Flag(unit, "withoutConnection", "consist_member_without_connection_invalid"), unit)).ToImmutableArray() : ImmutableArray<RuntimeConsistMember>.Empty;
        return new RuntimePackageConsist(id, Text(row, "name", "consist_name_invalid"), Integer(row, "consistAddress", "consist_address_invalid", 0, 10239), Text(row, "consistType", "consist_type_invalid"),
            Flag(row, "isActive", "consist_active_invalid"), Id(row, "leadLocomotiveId", "consist_lead_identity_invalid", optional: true), Id(row, "trainId", "consist_train_identity_invalid", optional: true), members, row) { Composition = ReadComposition(row), MayReverse = OptionalFlag(row, "mayReverse", "consist_may_reverse_invalid"), ForwardFunctions = Flag(row, "forwardFunctions", "consist_forward_functions_invalid"), NameOrigin = ReadNameOrigin(row), LeftBy = OptionalId(row, "leftBy", "consist_left_by_invalid"), IsSet = Flag(row, "isSet", "consist_is_set_invalid"), Placement = ReadPlacement(row), DesktopRevision = OptionalLong(row, "desktopRevision", "consist_desktop_revision_invalid") };
    }

    /// <summary>
    /// Absent placement gives null. Otherwise blockIds must hold 1 to 256 distinct ids starting
    /// with headBlockId, and footprint must hold at most 256 object spans.
    /// </summary>
    private static RuntimeTrainPlacement? ReadPlacement(JsonElement row)
    {
        var placement = Field(row, "placement");
        if (placement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        if (placement.ValueKind != JsonValueKind.Object) throw Invalid("consist_placement_invalid");
        var head = Id(placement, "headBlockId", "consist_placement_invalid");
        var ordered = Field(placement, "blockIds"); var spans = Field(placement, "footprint");
        if (ordered.ValueKind != JsonValueKind.Array || ordered.GetArrayLength() is < 1 or > 256 || spans.ValueKind != JsonValueKind.Array || spans.GetArrayLength() > 256) throw Invalid("consist_placement_invalid");
        var blocks = ordered.EnumerateArray().Select(item => ElementId(item, "consist_placement_invalid")).ToImmutableArray();
        if (blocks[0] != head || blocks.Distinct().Count() != blocks.Length) throw Invalid("consist_placement_invalid");
        var footprint = spans.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.Object ? new RuntimeTrainPlacementSpan(Id(item, "edgeId", "consist_placement_invalid"), Number(item, "fromMm", "consist_placement_invalid", 0, 1_000_000), Number(item, "toMm", "consist_placement_invalid", 0, 1_000_000)) : throw Invalid("consist_placement_invalid")).ToImmutableArray();
        // Only spans with equal fromMm and toMm are rejected, and each edge may appear in at most
        // one span.
        if (footprint.Any(span => span.FromMm == span.ToMm) || footprint.Select(span => span.EdgeId).Distinct().Count() != footprint.Length) throw Invalid("consist_placement_invalid");
        return new RuntimeTrainPlacement(head, blocks, footprint);
    }

    /// <summary>
    /// Absent means Operator, and so does any string other than "System" in any case; only
    /// non-string values throw.
    /// </summary>
    private static TrainNameOrigin ReadNameOrigin(JsonElement row)
    {
        var origin = Field(row, "nameOrigin");
        if (origin.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return TrainNameOrigin.Operator;
        if (origin.ValueKind != JsonValueKind.String) throw Invalid("consist_name_origin_invalid");
        return string.Equals(origin.GetString(), "System", StringComparison.OrdinalIgnoreCase)
            ? TrainNameOrigin.System : TrainNameOrigin.Operator;
    }

    /// <summary>
    /// Entries must be objects with distinct rollingStockId values; a missing lengthMm reads as 0
    /// through CompositionLength.
    /// </summary>
    private static ImmutableArray<RuntimeCompositionMember> ReadComposition(JsonElement row)
    {
        var value = Field(row, "composition");
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return ImmutableArray<RuntimeCompositionMember>.Empty;
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 4096) throw Invalid("consist_composition_invalid");
        var result = value.EnumerateArray().Select(unit => unit.ValueKind == JsonValueKind.Object
            ? new RuntimeCompositionMember(Id(unit, "rollingStockId", "consist_composition_invalid"), Integer(unit, "position", "consist_composition_invalid", 0, 4095), Flag(unit, "facingForward", "consist_composition_invalid", true), CompositionLength(unit), unit)
            : throw Invalid("consist_composition_invalid")).ToImmutableArray();
        if (result.Select(unit => unit.RollingStockId).Distinct().Count() != result.Length) throw Invalid("consist_composition_invalid");
        return result;
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object whose "items" field holds the array. Every
    /// element must be an object.
    /// </summary>
    private static JsonElement[] Rows(ReadOnlyMemory<byte>? bytes, string reason)
    {
        if (bytes is null) return [];
        try
        {
            var root = RuntimeDefinitionJson.Parse(bytes.Value, 16_777_216);
            if (root.ValueKind == JsonValueKind.Object) root = Field(root, "items");
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > MaximumRows) throw Invalid(reason);
            // All rows are checked for being objects before any is returned, so one bad row
            // rejects the payload.
            var rows = root.EnumerateArray().ToArray(); if (rows.Any(r => r.ValueKind != JsonValueKind.Object)) throw Invalid(reason); return rows;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException or ArgumentException) { throw Invalid(reason); }
    }
    /// <summary>
    /// Returning default, whose kind is Undefined, for non-object input lets every reader treat it
    /// like a missing field.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) => row.ValueKind == JsonValueKind.Object ? RuntimeDefinitionJson.Field(row, name) : default;
    /// <summary>
    /// Null or missing gives ""; callers rely on this to treat absent text as empty.
    /// </summary>
    private static string Text(JsonElement row, string name, string reason = "roster_text_invalid") { var v = Field(row, name); if (v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return ""; if (v.ValueKind != JsonValueKind.String) throw Invalid(reason); try { return v.GetString()!; } catch (InvalidOperationException) { throw Invalid(reason); } }
    /// <summary>
    /// A required id must parse and be non-zero. An optional one returns Guid.Empty when empty and,
    /// unlike a required one, accepts a string that parses to Guid.Empty.
    /// </summary>
    private static Guid Id(JsonElement row, string name, string reason, bool optional = false) { var raw = Text(row, name, reason); if (optional && raw.Length == 0) return Guid.Empty; if (!Guid.TryParse(raw, out var id) || (!optional && id == Guid.Empty)) throw Invalid(reason); return id; }
    /// <summary>
    /// Unlike Id, a present value must be a non-zero Guid string; only null or missing gives null.
    /// </summary>
    private static Guid? OptionalId(JsonElement row, string name, string reason) { var value = Field(row, name); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : ElementId(value, reason); }
    private static Guid ElementId(JsonElement value, string reason) => value.ValueKind != JsonValueKind.String || !Guid.TryParse(value.GetString(), out var id) || id == Guid.Empty ? throw Invalid(reason) : id;
    /// <summary>
    /// Absent gives 0, so a supplied revision is always in 1 to long.MaxValue − 1.
    /// </summary>
    private static long OptionalLong(JsonElement row, string name, string reason) { var value = Field(row, name); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? 0 : value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= 1 && number < long.MaxValue ? number : throw Invalid(reason); }
    private static double Number(JsonElement row, string name, string reason, double minimum, double maximum) => Double(Field(row, name), reason, minimum, maximum);
    /// <summary>
    /// NaN, infinities, non-number kinds and values outside the inclusive bounds all throw.
    /// </summary>
    private static double Double(JsonElement value, string reason, double minimum, double maximum) => value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || number < minimum || number > maximum ? throw Invalid(reason) : number;
    /// <summary>
    /// The range is checked first, then wholeness: 12.0 gives 12, while 12.5 throws with the same
    /// reason code. Absent gives 0 even when 0 is below the minimum.
    /// </summary>
    private static int Integer(JsonElement row, string name, string reason, int minimum, int maximum) { var value = Field(row, name); if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return 0; var number = Double(value, reason, minimum, maximum); return number != Math.Truncate(number) ? throw Invalid(reason) : (int)number; }
    private static double Measurement(JsonElement row, string name, double maximum) { var value = Field(row, name); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? 0 : Double(value, "roster_physical_measurement_invalid", 0.0d, maximum); }
    private static bool? OptionalFlag(JsonElement row, string name, string reason) => Field(row, name).ValueKind switch { JsonValueKind.Null or JsonValueKind.Undefined => null, JsonValueKind.True => true, JsonValueKind.False => false, _ => throw Invalid(reason) };
    /// <summary>
    /// The absent argument chooses the value for a null or missing field; any non-boolean kind
    /// throws.
    /// </summary>
    private static bool Flag(JsonElement row, string name, string reason = "roster_flag_invalid", bool absent = false) => Field(row, name).ValueKind switch { JsonValueKind.Null or JsonValueKind.Undefined => absent, JsonValueKind.True => true, JsonValueKind.False => false, _ => throw Invalid(reason) };
    /// <summary>
    /// Every validation failure in this reader uses this exception type, with the reason code as
    /// its message.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
    /// <summary>
    /// Whitespace-only or empty input gives null rather than an empty string.
    /// </summary>
    internal static string? TrimmedOrNull(string text) { var value = text.Trim(); return value is { Length: > 0 } ? value : null; }
    /// <summary>
    /// Absent gives 0; a present value must be a finite number from 0 to 1,000,000.
    /// </summary>
    internal static double CompositionLength(JsonElement unit) { var value = Field(unit, "lengthMm"); return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? 0 : Double(value, "consist_composition_invalid", 0.0d, 1_000_000.0d); }
}

/*
 * Shape checks for JSON payloads: each helper tests a JsonElement against a fixed list of property
 * names, mostly by handing the list to CompleteKnownObject or UniqueKnownObject along with a tag
 * naming the shape. ValidPhysicalStop nests two such checks. ValidSerializedRows applies per-row
 * rules to one array property. Two reflection helpers report a property's camel-case JSON name and
 * whether its JsonIgnore condition lets it be left out.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    internal static bool ValidPhysicalStop(JsonElement value)
    {
        // The && short-circuit means GetProperty on estimatedMarker runs only after the outer
        // field check passes; a null marker is accepted, any other value must match the marker
        // shape.
        return PhysicalScheduleObject(value, ["blockId", "detectorTick", "detectedAtUtc", "stopAcknowledged", "estimatedMarker"]) &&
            (value.GetProperty("estimatedMarker").ValueKind == JsonValueKind.Null ||
             PhysicalScheduleObject(value.GetProperty("estimatedMarker"), ["edgeId", "offsetMm", "facingIncreasing", "source", "updatedAtUtc"]));
    }

    internal static bool PhysicalScheduleObject(JsonElement row, string[] fields) => CompleteKnownObject(row, fields, "PhysicalScheduleShape");

    static bool ValidSerializedRows(string property, string[] fields, string[]? optional, JsonElement scope)
    {
        // A missing property, a non-array value or more than 4096 rows rejects the whole scope; an
        // empty array passes.
        if (!scope.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > 4096) return false;
        foreach (JsonElement row in value.EnumerateArray())
        {
            // Allowed names are fields plus optional, and every name in fields must be present.
            // For turnouts, controlType and ownership must be string or null if present, and a
            // present confirmed or non-null controlType must pass OperationsBoolean. Routes rows
            // also go through the route helpers. One bad row fails all.
            if (!UniqueKnownObject(
                row,
                optional is null ? fields : [.. fields, .. optional],
                "ValidSerializedDispatch") ||
                fields.Any(field => !row.TryGetProperty(field, out _)) ||
                property == "turnouts" && (row.TryGetProperty("controlType", out var cont) &&
                (cont.ValueKind is JsonValueKind.String or JsonValueKind.Null) is false ||
                row.TryGetProperty("ownership", out var owner) &&
                (owner.ValueKind is JsonValueKind.String or JsonValueKind.Null) is false ||
                row.TryGetProperty("confirmed", out _) && !OperationsBoolean(row, "confirmed", false) ||
                row.TryGetProperty("controlType", out var completeOwner) && completeOwner.ValueKind != JsonValueKind.Null && !OperationsBoolean(row, "confirmed", false)) ||
                property == "routes" && (!ValidSerializedRouteSignals(row) || !ValidSerializedRouteAutomation(row))) return false;
        }
        return true;
    }

    internal static bool OmittedWhenDefault<T>(PropertyInfo property)
    {
        JsonIgnoreAttribute? ignore = property.GetCustomAttribute<JsonIgnoreAttribute>();
        // A missing attribute yields null, so the result is false; only WhenWritingNull and
        // WhenWritingDefault give true.
        return ignore?.Condition is JsonIgnoreCondition.WhenWritingNull or
            JsonIgnoreCondition.WhenWritingDefault;
    }

    /// <summary>
    /// For example, DetectorTick becomes detectorTick.
    /// </summary>
    internal static string SerializedPropertyName<T>(PropertyInfo property) =>
        JsonNamingPolicy.CamelCase.ConvertName(property.Name);

    /// <summary>
    /// A JSON null diagnosis is accepted as is.
    /// </summary>
    internal static bool ValidDiagnosis(JsonElement next)
        => next.ValueKind == JsonValueKind.Null || CompleteKnownObject(next, ["kind", "token", "targetId", "text"], "DiagnosisShape");

    internal static bool TrainPlacementObject(JsonElement row, string[] names) =>
        CompleteKnownObject(row, names, "TrainPlacementShape");

    internal static bool BlockEndObject(JsonElement row) =>
        CompleteKnownObject(row, ["edgeId", "neighbourNodeId", "neighbourName", "facingTowardBlockEnd", "direction", "directionReason", "refusal"],
            ["orderedEnd"], "BlockEndShape");
}

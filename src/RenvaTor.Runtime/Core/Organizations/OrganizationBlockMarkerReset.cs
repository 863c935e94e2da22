/*
 * Reads a block marker reset from a JSON object and returns either a value or the Invalid reason,
 * never both. The mode's descriptor decides which parameter, timer or indicator, the object may
 * carry. Every other parameter member must be Undefined. The one-argument overload uses
 * NativeMarkerResetRules.Mode as the lookup.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockMarkerReset(
    string? Mode,
    int? TimerMs,
    Guid? IndicatorId,
    bool Forced)
{
    internal const string Invalid = "organization_stop_geometry_marker_reset_invalid";

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "ArgumentNullException.ThrowIfNull validates value before capability construction.")]
    internal static (OrganizationBlockMarkerReset? Value, string? Reason) Read(
        JsonElement value) => Read(value, NativeMarkerResetRules.Mode);

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "ArgumentNullException.ThrowIfNull validates value before capability construction.")]
    internal static (OrganizationBlockMarkerReset? Value, string? Reason) Read(
        JsonElement value,
        Func<string?, NativeMarkerResetMode?> modes)
    {
        ArgumentNullException.ThrowIfNull(modes);
        if (value.ValueKind != JsonValueKind.Object) return (null, Invalid);
        var properties = value.EnumerateObject().Select(property => property.Name).ToArray();
        // Names are matched case-insensitively against the four members, and two names that differ
        // only by case are refused as duplicates.
        if (properties.Any(name => name.ToLowerInvariant() is not ("mode" or "timerms" or "indicatorid" or "forced")) ||
            properties.Length != properties.Distinct(StringComparer.OrdinalIgnoreCase).Count()) return (null, Invalid);

        var modeValue = RuntimeDefinitionJson.Field(value, "mode");
        var timerValue = RuntimeDefinitionJson.Field(value, "timerMs");
        var indicatorValue = RuntimeDefinitionJson.Field(value, "indicatorId");
        var forcedValue = RuntimeDefinitionJson.Field(value, "forced");
        // The mode must be a string the lookup knows, and forced must be an explicit true or
        // false.
        if (modeValue.ValueKind != JsonValueKind.String ||
            modeValue.GetString() is not { } mode ||
            modes(mode) is not { } descriptor ||
            forcedValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return (null, Invalid);
        int? timer = null;
        if (descriptor.Parameter == NativeMarkerResetParameter.TimerMs)
        {
            // The timer must be a whole number within int range and not negative: 0 passes, while
            // -1 or 1.5 refuses.
            if (timerValue.ValueKind != JsonValueKind.Number || !timerValue.TryGetInt32(out var duration) || duration < 0)
                return (null, Invalid);
            timer = duration;
        }
        else if (timerValue.ValueKind != JsonValueKind.Undefined) return (null, Invalid);
        Guid? indicator = null;
        // An indicator is optional: a non-empty GUID string is kept, null or Undefined leaves it
        // null, and anything else refuses.
        if (descriptor.Parameter == NativeMarkerResetParameter.IndicatorId)
        {
            if (indicatorValue.ValueKind == JsonValueKind.String &&
                indicatorValue.TryGetGuid(out var id) && id != Guid.Empty) indicator = id;
            else if (indicatorValue.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                return (null, Invalid);
        }
        else if (indicatorValue.ValueKind != JsonValueKind.Undefined) return (null, Invalid);
        // Forced is stored only as whether the JSON value was true.
        return (new(mode, timer, indicator, forcedValue.ValueKind == JsonValueKind.True), null);
    }
}

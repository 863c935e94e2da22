/*
 * Turns facts about one train crossing a turnout into a rule-expression context, and parses JSON
 * parameters for turnout speed rules. Refusal screens the facts before ToContext builds nested
 * train, turnout, traversal and command records. ToContext leaves out unset optional values, and
 * shows frog number and operating class only behind their "known" flags. Both types use
 * ValidOperatingClass, so the class strings accepted in facts match those accepted as table keys.
 * Read takes a small JSON object and allows one of three parameter shapes, chosen by traversal
 * scope; any failure is an InvalidDataException whose message starts with "turnout_speed_rule_".
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeTurnoutSpeedFacts(
    Guid TrainId,
    TurnoutIdentity Point,
    Guid IncomingEdgeId,
    Guid OutgoingEdgeId,
    TurnoutControlType? ControlType,
    NativeTurnoutSpeedPhase Phase,
    decimal? ProjectedSpeedMph = null,
    NativeTurnoutSpeedProjectionPhase ProjectionPhase = NativeTurnoutSpeedProjectionPhase.Requested,
    decimal? FrogNumber = null,
    bool FrogNumberKnown = false,
    bool? DivergingRoute = null,
    bool? FacingPoint = null,
    string? GeometryReason = null,
    string? OperatingClass = null,
    bool OperatingClassKnown = false,
    string? OperatingClassReason = null,
    string? FrogNumberReason = null)
{
    /// <summary>
    /// Returns a refusal code, or null when the facts are usable. A null ProjectedSpeedMph compares
    /// false against zero, so it passes, while -1 is refused. Enum.IsDefined catches enum values
    /// cast from numbers outside the declared members.
    /// </summary>
    internal string? Refusal() => TrainId == Guid.Empty || !Point.IsValid ||
        IncomingEdgeId == Guid.Empty || OutgoingEdgeId == Guid.Empty || IncomingEdgeId == OutgoingEdgeId ||
        ControlType is not null && !Enum.IsDefined(ControlType.Value) ||
        !Enum.IsDefined(Phase) || !Enum.IsDefined(ProjectionPhase) ||
        ProjectedSpeedMph < decimal.Zero
        ? "turnout_speed_rule_facts_invalid" : null;
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at)
    {
        var turnout = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["id"] = NativeRuleExpressionValue.String(Point.ToString())
        };
        if (ControlType is { } control) turnout["controlType"] = NativeRuleExpressionValue.String(control.ToString());
        if (DivergingRoute is { } diverging) turnout["divergingRoute"] = NativeRuleExpressionValue.Boolean(diverging);
        if (FacingPoint is { } facing) turnout["facingPoint"] = NativeRuleExpressionValue.Boolean(facing);
        // A frog number counts as known only when it is flagged known and no geometry or frog
        // reason is set. When it is known but FrogNumber is null, the key holds an explicit Null,
        // so rules can tell "known to have none" from "unknown" (key absent).
        var frogKnown = FrogNumberKnown && GeometryReason is null && FrogNumberReason is null;
        turnout["frogNumberKnown"] = NativeRuleExpressionValue.Boolean(frogKnown);
        if (frogKnown)
            turnout["frogNumber"] = FrogNumber is { } frog ? NativeRuleExpressionValue.Number(frog) : NativeRuleExpressionValue.Null;
        // A non-null class that fails ValidOperatingClass makes the class unknown rather than
        // raising an error, so an untrimmed " A" is reported as operatingClassKnown false.
        var speedClassKnown = OperatingClassKnown && OperatingClassReason is null &&
            (OperatingClass is null || NativeTurnoutSpeedParameterCompiler.ValidOperatingClass(OperatingClass));
        turnout["operatingClassKnown"] = NativeRuleExpressionValue.Boolean(speedClassKnown);
        if (speedClassKnown) turnout["operatingClass"] = OperatingClass is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(OperatingClass);
        var traversal = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["incomingEdgeId"] = NativeRuleExpressionValue.String(IncomingEdgeId.ToString("D")),
            ["outgoingEdgeId"] = NativeRuleExpressionValue.String(OutgoingEdgeId.ToString("D")),
            ["phase"] = NativeRuleExpressionValue.String(Phase.ToString())
        };
        var command = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["phase"] = NativeRuleExpressionValue.String(ProjectionPhase.ToString())
        };
        // With no projected speed the key is missing altogether rather than null.
        if (ProjectedSpeedMph is { } projection) command["projectedSpeedMph"] = NativeRuleExpressionValue.Number(projection);
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([
            new("train", NativeRuleExpressionValue.Record([new("id", NativeRuleExpressionValue.String(TrainId.ToString("D")))])),
            new("turnout", NativeRuleExpressionValue.Record(turnout)),
            new("traversal", NativeRuleExpressionValue.Record(traversal)),
            new("command", NativeRuleExpressionValue.Record(command))
        ]), at);
    }
}

internal static class NativeTurnoutSpeedParameterCompiler
{
    internal static NativeTurnoutSpeedParameters Read(string json)
    {
        // Size is capped before parsing, and MaxDepth below also bounds nesting, so oversized or
        // deeply nested input never reaches the switch.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65536) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            var names = new HashSet<string>(StringComparer.Ordinal);
            decimal? maxSpeed = null;
            decimal? defaultSpeed = null;
            string? scope = null;
            string? speedClass = null;
            string? reason = null;
            ImmutableDictionary<decimal, decimal>? table = null;
            ImmutableDictionary<string, decimal>? operatingTable = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps repeated property names, so duplicates are caught here with
                // ordinal comparison; "reason" given twice is rejected.
                if (!names.Add(property.Name)) throw Invalid();
                switch (property.Name)
                {
                    case "traversalScope": scope = Text(property.Value); if (scope is not ("ManualSwitchAllDirections" or "DivergingRoute" or "FacingPointDivergingRoute")) throw Invalid("traversal_scope_unsupported"); break;
                    case "maxSpeedMph":
                        if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDecimal(out var max) || max < decimal.Zero) throw Invalid();
                        maxSpeed = max; break;
                    case "speedByFrogNumber": table = FrogTable(property.Value); break;
                    case "speedByOperatingClassKmh": operatingTable = OperatingClassTable(property.Value); break;
                    case "defaultMaxSpeedMph": defaultSpeed = Speed(property.Value); break;
                    case "speedClass": speedClass = Text(property.Value); break;
                    // Only "reason" may be an explicit JSON null; "speedClass" given as null fails
                    // in Text.
                    case "reason": reason = property.Value.ValueKind == JsonValueKind.Null ? null : Text(property.Value); break;
                    default: throw Invalid();
                }
            }
            if (scope is null) throw Invalid("traversal_scope_required");
            // Three shapes are allowed. ManualSwitchAllDirections needs maxSpeedMph and no tables
            // or default. An operating-class table is allowed only with DivergingRoute, and then
            // nothing else may set a speed or speedClass. Every other case needs a frog table plus
            // defaultMaxSpeedMph, and forbids maxSpeedMph and speedClass.
            if (scope == "ManualSwitchAllDirections")
            {
                if (maxSpeed is null || table is not null || defaultSpeed is not null || operatingTable is not null) throw Invalid();
            }
            else if (operatingTable is not null)
            {
                if (scope != "DivergingRoute" || maxSpeed is not null || table is not null || defaultSpeed is not null || speedClass is not null) throw Invalid();
            }
            else if (maxSpeed is not null || table is null || defaultSpeed is null || speedClass is not null) throw Invalid();
            return new NativeTurnoutSpeedParameters(scope, maxSpeed, speedClass, reason, table, defaultSpeed, operatingTable);
        }
        catch (JsonException) { throw Invalid(); }
    }

    private static ImmutableDictionary<string, decimal> OperatingClassTable(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var values = ImmutableDictionary.CreateBuilder<string, decimal>(StringComparer.Ordinal);
        foreach (var entry in value.EnumerateObject())
        {
            // At most 256 classes are allowed, and each key must be a valid class. TryAdd fails on
            // a repeated key, so duplicates are rejected instead of the later one winning.
            if (!ValidOperatingClass(entry.Name) || values.Count >= 256 || !values.TryAdd(entry.Name, Speed(entry.Value))) throw Invalid();
        }
        if (values.Count == 0) throw Invalid();
        return values.ToImmutable();
    }

    /// <summary>
    /// Allows 1 to 128 characters, with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    internal static bool ValidOperatingClass(string value) =>
        value.Length is >= 1 and <= 128 && value == value.Trim() && !value.Any(char.IsControl);

    private static ImmutableDictionary<decimal, decimal> FrogTable(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var table = ImmutableDictionary.CreateBuilder<decimal, decimal>();
        foreach (var property in value.EnumerateObject())
        {
            // Keys must run from 0.1 to 999.9, with at most one decimal place, and be written in
            // canonical form. "8" and "8.5" pass. "8.0" fails because it formats back to "8", "08"
            // fails the same way, and "8.25" fails the tenths check. AllowDecimalPoint alone
            // rejects signs, spaces and exponents.
            if (!decimal.TryParse(property.Name, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ||
                number < new decimal(1, 0, 0, false, 1) || number > new decimal(9999, 0, 0, false, 1) ||
                decimal.Truncate(number * 10) != number * 10 || property.Name != number.ToString("0.#", CultureInfo.InvariantCulture) ||
                table.Count >= 256 || !table.TryAdd(number, Speed(property.Value)))
                throw Invalid();
        }
        if (table.Count == 0) throw Invalid();
        return table.ToImmutable();
    }

    private static decimal Speed(JsonElement value)
    {
        // Speeds must be JSON numbers that fit a decimal and are zero or greater; a string "30" is
        // rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var speed) || speed < decimal.Zero) throw Invalid();
        return speed;
    }

    private static string Text(JsonElement value)
    {
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Strings must be 1 to 512 characters, already trimmed, and free of control characters. A
        // non-string value yields null and is rejected.
        if (text is null || text.Length is < 1 or > 512 || text != text.Trim() || text.Any(char.IsControl)) throw Invalid();
        return text;
    }

    /// <summary>
    /// Without an argument the message is "turnout_speed_rule_parameters_unsupported".
    /// </summary>
    private static InvalidDataException Invalid(string reason = "parameters_unsupported") =>
        new("turnout_speed_rule_" + reason);
}

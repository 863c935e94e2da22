/*
 * Folds a widget's JSON settings into a CellRenderContext by copying it with record `with`
 * expressions, and returns the context unchanged when the JSON is blank. Apply sets the lamp color
 * and signal head ordinal first. Only when a turntable object is present does it go on to derive
 * exit and bridge angles, color overrides and display flags. Anchor reads the head extension's
 * grid anchor on its own. Every lookup goes through helpers that match names case-insensitively
 * and yield null, empty or false for missing or mistyped values.
 */
using System.Text.Json;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.Controls.Diagram;

/// <summary>
/// Reads a turntable widget's behaviour params and lamp rule into an immutable
/// renderer context.
/// </summary>
internal static class SimulationDiagramRenderConfig
{
    internal static CellRenderContext Apply(string? json, CellRenderContext context)
    {
        if (string.IsNullOrWhiteSpace(json)) return context;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var head = Field(root, "headExtension");
        var lamp = Field(root, "lampBehavior");
        // LampColor is always replaced, with null when the color is absent or invalid. The ordinal
        // defaults to 2 when headExtension is an object without one, and is null when there is no
        // headExtension object.
        context = context with
        {
            LampColor = Color(Text(lamp, "color")),
            SignalHeadOrdinal = head.ValueKind == JsonValueKind.Object
                ? (int)(Number(head, "ordinal") ?? 2)
                : null
        };

        var turntable = Field(root, "turntableBehavior");
        if (turntable.ValueKind != JsonValueKind.Object) return context;
        var positions = Array(turntable, "positions");
        var exits = Array(turntable, "trackExits");
        // A missing, zero or negative maxTracks falls back to 24 evenly spaced positions.
        var maximum = Number(turntable, "maxTracks") is > 0 ? Number(turntable, "maxTracks")!.Value : 24.0;
        // Uses the angleDeg of the positions row with a matching index; otherwise spreads
        // positions evenly, e.g. position 6 of 24 gives 6 * 360 / 24 = 90 degrees.
        float Angle(double position)
        {
            var row = positions.FirstOrDefault(row => Number(row, "index") == position);
            return (float)(Number(row, "angleDeg") ?? position * 360.0 / maximum);
        }
        var angles = new List<float>();
        foreach (var exit in exits.Where(exit => Flag(exit, "enabled")))
        {
            if ((Number(exit, "headPositionIndex") ?? Number(exit, "position")) is {} headPosition)
                angles.Add(Angle(headPosition));
            // An opposite angle is added only when a matching positions row exists and is not
            // marked virtual.
            if (positions.Length > 0 &&
                (Number(exit, "oppositePositionIndex") ?? Number(exit, "oppositePosition")) is {} opposite)
            {
                var oppositeRow = positions.FirstOrDefault(row => Number(row, "index") == opposite);
                if (oppositeRow.ValueKind == JsonValueKind.Object && !Flag(oppositeRow, "isVirtual"))
                    angles.Add(Angle(opposite));
            }
        }
        var colors = new Dictionary<GeometryRole, string>();
        if (Color(Text(turntable, "pitColor")) is {} pit)
            colors[GeometryRole.TurntablePit] = pit;
        if (Color(Text(turntable, "exitColor")) is {} exitColor)
            colors[GeometryRole.TurntableExit] = exitColor;
        // One bridge color also tints the bridge head and pivot.
        if (Color(Text(turntable, "bridgeColor")) is {} bridge)
        {
            colors[GeometryRole.TurntableBridge] = bridge;
            colors[GeometryRole.TurntableBridgeHead] = bridge;
            colors[GeometryRole.TurntablePivot] = bridge;
        }
        // The kind may arrive as a name or as the number 2.
        var segmentWidget = Text(turntable, "kind") == "SegmentTurntable" ||
            (Number(turntable, "kind") == 2);
        // A missing or zero current position leaves the bridge angle null.
        var current = Number(turntable, "currentPosition");
        // "Block" hides the thumbnail, "Thumbnail" hides block state, and any other value shows
        // both. The segment arc pads the exit angles by 10 degrees on each side, e.g. exits at 90
        // and 180 give 80 to 190.
        return context with
        {
            TurntableExitAngles = angles.Distinct().ToArray(),
            TurntableBridgeAngleDeg = current > 0 ? Angle(current.Value) : null,
            TurntableShowThumbnail = Text(turntable, "symbolContent") != "Block",
            TurntableShowBlockState = Text(turntable, "symbolContent") != "Thumbnail",
            TurntableArcFromDeg = segmentWidget && angles.Count > 0
                ? angles.Min() - 10 : null,
            TurntableArcToDeg = segmentWidget && angles.Count > 0
                ? angles.Max() + 10 : null,
            TurntableHasHouse = Flag(turntable, "hasHouse"),
            TurntableColorOverrides = colors
        };
    }

    internal static (int Col, int Row)? Anchor(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        using var document = JsonDocument.Parse(json);
        var head = Field(document.RootElement, "headExtension");
        var col = Number(head, "anchorCol");
        var row = Number(head, "anchorRow");
        // Both values must be non-negative and fit in an int; the cast truncates fractions, so 3.7
        // becomes 3.
        return col is >= 0 and <= int.MaxValue && row is >= 0 and <= int.MaxValue
            ? ((int)col.Value, (int)row.Value)
            : null;
    }

    /// <summary>
    /// A default element is returned when the name is absent or the value is not an object, so
    /// chained lookups on missing data quietly yield nothing.
    /// </summary>
    private static JsonElement Field(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object
        ? value.EnumerateObject().FirstOrDefault(field =>
            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
        : default;

    private static JsonElement[] Array(JsonElement value, string name)
    {
        var found = Field(value, name);
        return found.ValueKind == JsonValueKind.Array
            ? found.EnumerateArray().ToArray()
            : System.Array.Empty<JsonElement>();
    }

    private static string? Text(JsonElement value, string name)
    {
        var found = Field(value, name);
        return found.ValueKind == JsonValueKind.String ? found.GetString() : null;
    }

    private static double? Number(JsonElement value, string name)
    {
        var found = Field(value, name);
        // Values that are non-numeric, or whose doubles are not finite, become null.
        return found.ValueKind == JsonValueKind.Number &&
            found.TryGetDouble(out var result) &&
            double.IsFinite(result)
            ? result
            : null;
    }

    private static bool Flag(JsonElement value, string name) =>
        Field(value, name).ValueKind == JsonValueKind.True;

    /// <summary>
    /// Accepts '#' followed by 3, 6 or 8 hex digits, such as "#FFF"; anything else is null.
    /// </summary>
    private static string? Color(string? text) =>
        text is { Length: 4 or 7 or 9 } && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit)
            ? text
            : null;
}

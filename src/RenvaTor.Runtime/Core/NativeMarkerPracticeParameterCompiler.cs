/*
 * Validates a marker practice rule's JSON parameters against its trigger and action and turns them
 * into a typed parameters record. Read checks the pairing with MarkerPracticeActions.Hook and
 * parses the object into a name-to-value map, removing each expected field as it is consumed. A
 * missing, duplicated, wrongly typed or leftover field raises the same InvalidDataException.
 * Expression fields pass through Compile, which also checks them against the trigger, but they are
 * kept as text.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeMarkerPracticeParameterCompiler
{
    internal const string Unsupported = "marker_practice_parameters_unsupported";
    /// <summary>
    /// Both limits count UTF-16 chars: 16,384 for the whole parameter text and 1,024 for each
    /// expression.
    /// </summary>
    private const int MaximumJson = 16 * 1024;
    private const int MaximumExpression = 1024;

    internal static NativeMarkerPracticeParameters Read(string trigger, string action, string json)
    {
        if (!MarkerPracticeActions.Hook(trigger, action) || string.IsNullOrWhiteSpace(json) ||
            json.Length > MaximumJson)
            throw Invalid();
        try
        {
            // Nesting deeper than 8 throws JsonException, which the catch below turns into the
            // common error.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 8,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Invalid();
            var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // JsonDocument keeps duplicate property names, so TryAdd rejects them here; for
            // example, {"reason":"a","reason":"b"} fails.
            foreach (var property in root.EnumerateObject())
                if (!fields.TryAdd(property.Name, property.Value)) throw Invalid();
            // reason is optional for every action and is removed first so it never counts as a
            // leftover field.
            var reason = fields.Remove("reason", out var reasonElement)
                ? Text(reasonElement, 512) : null;
            // Each Take removes a required key, while zeroTargetKmh and note are read only when
            // present. The default arm can only be StopAt, the one remaining action Hook admits.
            NativeMarkerPracticeParameters parameters = action switch
            {
                MarkerPracticeActions.RampSpeed => new NativeMarkerRampParameters(
                    Expression(Take(fields, "targetKmhExpression"), trigger),
                    fields.Remove("zeroTargetKmh", out var zero) ? Number(zero, 1000m) : null,
                    Expression(Take(fields, "startMmExpression"), trigger),
                    Expression(Take(fields, "lengthMmExpression"), trigger),
                    Expression(Take(fields, "compensationExpression"), trigger),
                    Flag(Take(fields, "improveCompensation")),
                    Number(Take(fields, "commandCadenceMs"), 60_000m), reason),
                MarkerPracticeActions.BrakeToStand => new NativeMarkerBrakeToStandParameters(
                    Expression(Take(fields, "fromMmExpression"), trigger),
                    fields.Remove("note", out var note) ? Choice(note) : null, reason),
                MarkerPracticeActions.StopContactSearch => new NativeMarkerStopContactSearchParameters(
                    Expression(Take(fields, "searchMmExpression"), trigger), reason),
                _ => new NativeMarkerStopAtParameters(Expression(Take(fields, "atMmExpression"), trigger),
                    reason),
            };
            // Any key not consumed above, such as a misspelt field name, rejects the whole object.
            if (fields.Count != 0) throw Invalid();
            return parameters;
        }
        catch (JsonException) { throw Invalid(); }
    }

    /// <summary>
    /// Throws when compilation yields no expression or when MarkerPracticeRefusal returns a reason
    /// for this trigger.
    /// </summary>
    internal static NativeRuleExpression Compile(string text, string? trigger = null)
    {
        var expression = NativeRuleExpression.Compile(text).Expression;
        if (expression is null || expression.MarkerPracticeRefusal(false, trigger) is not null)
            throw Invalid();
        return expression;
    }

    /// <summary>
    /// The expression is compiled only to validate it, and the original text is what gets stored.
    /// </summary>
    private static string Expression(JsonElement value, string trigger)
    {
        var text = Text(value, MaximumExpression);
        Compile(text, trigger);
        return text;
    }

    private static JsonElement Take(Dictionary<string, JsonElement> fields, string name) =>
        fields.Remove(name, out var value) ? value : throw Invalid();

    private static bool Flag(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw Invalid(),
    };

    /// <summary>
    /// Accepts only numbers in the range (0, maximum]; a commandCadenceMs of 250 passes, while 0 or
    /// 60001 throw. TryGetDecimal fails for values outside decimal range.
    /// </summary>
    private static decimal Number(JsonElement value, decimal maximum)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var number) ||
            number <= 0m || number > maximum)
            throw Invalid();
        return number;
    }

    private static string Choice(JsonElement value)
    {
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (text is null || !MarkerPracticeNotes.All.Contains(text))
            throw Invalid();
        return text;
    }

    /// <summary>
    /// Requires a string of 1 to maximum chars with no leading or trailing whitespace and no
    /// control characters, so " x", "a\nb" and whitespace-only strings all fail.
    /// </summary>
    private static string Text(JsonElement value, int maximum)
    {
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text ||
            text.Length is < 1 || text.Length > maximum || text != text.Trim() ||
            text.Any(char.IsControl))
            throw Invalid();
        return text;
    }

    /// <summary>
    /// Every failure shares one message, so callers cannot tell which check rejected the input.
    /// </summary>
    private static InvalidDataException Invalid() => new(Unsupported);
}

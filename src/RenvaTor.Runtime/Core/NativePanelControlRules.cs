/*
 * Validates an embedded JSON rule table for panel push buttons and counters, then answers queries
 * from it. The resource is loaded and checked once, when the class initializes, into a Loaded
 * record that the plain query methods consult. Admits and each "Under" method instead run a
 * caller-supplied JSON string through the same Load checks. Load throws InvalidDataException on
 * any deviation from the expected shape. Push-button queries map an operation to its effect, while
 * counter queries clamp arithmetic to the loaded ceiling and floors and evaluate a compiled
 * expression for the on state.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativePanelControlRules
{
    /// <summary>
    /// Upper bound on the rule document's UTF-8 byte length. Load rejects empty input and anything
    /// larger than this before parsing.
    /// </summary>
    private const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// Only these exact, case-sensitive words are accepted as a row's "evidence" value.
    /// </summary>
    private static readonly string[] Evidence = new[] { "SRE", "FIX", "RenvaTor", "Inference" };
    /// <summary>
    /// The only counter property names a floor or reset list may cite. Field maps each one to a
    /// property of AutomationDefinitions.Counter.
    /// </summary>
    private static readonly string[] CounterFields = new[] { "startValue", "resetValue" };
    /// <summary>
    /// Required keys of every pushButton row. Exactly compares the row's key set to this list plus,
    /// where present, "releaseWithoutRuleRelease".
    /// </summary>
    private static readonly string[] Columns = new[] { "operation", "tcCode", "on", "everyTime", "release", "evidence", "citation" };
    /// <summary>
    /// Runs in the static initializer, so an invalid or missing resource makes the first use of the
    /// class throw a TypeInitializationException.
    /// </summary>
    private static readonly Loaded Rules = Load(Resource());
    /// <summary>
    /// Reports whether a JSON string passes every Load check. Only InvalidDataException and
    /// JsonException map to false; any other exception propagates.
    /// </summary>
    internal static bool Admits(string json)
    {
        try
        {
            Load(Encoding.UTF8.GetBytes(json));
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            return false;
        }
    }

    internal static string Citation => Rules.Citation;
    internal static PushButtonEffect PushButton(
        PushButtonOperation operation, bool rulesRelease) => Effect(Rules, operation, rulesRelease);

    /// <summary>
    /// Same lookup as PushButton, but it parses and validates the given JSON on every call instead
    /// of using the embedded rules.
    /// </summary>
    internal static PushButtonEffect PushButtonUnder(
        string json, PushButtonOperation operation, bool rulesRelease) =>
        Effect(Load(Encoding.UTF8.GetBytes(json)), operation, rulesRelease);

    /// <summary>
    /// Rule release applies only from schema version 31 onward. The result is meant as the
    /// rulesRelease flag for PushButton.
    /// </summary>
    internal static bool RulesRelease(NativeAutomationRuleCatalog rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        return rules.SchemaVersion >= 31;
    }

    /// <summary>
    /// The PushButtons indexer throws if the operation was not among the loaded rows.
    /// </summary>
    private static PushButtonEffect Effect(Loaded rules, PushButtonOperation operation, bool rulesRelease)
    {
        var effect = rules.PushButtons[operation];
        // When rule release is off and the row supplied "releaseWithoutRuleRelease", the result is
        // a copy with only Release swapped. Otherwise the row's effect is returned as loaded.
        return !rulesRelease && rules.WithoutRuleRelease.TryGetValue(operation, out var release)
            ? effect with { Release = release }
            : effect;
    }

    internal static int IncrementCeiling => Rules.Ceiling;
    /// <summary>
    /// Passes the counter's SwitchOnValue as the expression's minimum and SwitchOffValue as its
    /// maximum.
    /// </summary>
    internal static bool CounterOn(AutomationDefinitions.Counter counter, int value)
    {
        ArgumentNullException.ThrowIfNull(counter);
        return CounterOn(
            Rules, value, counter.SwitchOnValue, counter.SwitchOffValue);
    }

    internal static bool CounterOnUnder(string json, int value, int minimum, int maximum) =>
        CounterOn(Load(Encoding.UTF8.GetBytes(json)), value, minimum, maximum);

    internal static int CounterNext(
        AutomationDefinitions.Counter counter, int current, CounterOperation operation,
        int amount = 1, int value = 0) =>
        CounterNext(Rules, counter, current, operation, amount, value);

    internal static int CounterNextUnder(string json, AutomationDefinitions.Counter counter,
        int current, CounterOperation operation, int amount = 1, int value = 0) =>
        CounterNext(Load(Encoding.UTF8.GetBytes(json)), counter, current, operation, amount, value);

    /// <summary>
    /// amount must be at least 1 for every operation, including Reset and Set, which ignore it.
    /// </summary>
    private static int CounterNext(
        Loaded rules, AutomationDefinitions.Counter counter, int current, CounterOperation operation,
        int amount, int value)
    {
        ArgumentNullException.ThrowIfNull(counter);
        if (amount < 1) throw new ArgumentOutOfRangeException(nameof(amount));
        // Sums are taken in long so int extremes cannot wrap. For example, with ceiling 99,
        // current 97 and amount 5 the result is 99, but a current of 120 is returned as is, not
        // pulled down. Decrement with floor list ["resetValue","startValue"], ResetValue null and
        // StartValue 1 turns current 3, amount 5 (−2) into 1. Set returns the larger of the floor
        // and value.
        return operation switch
        {
            CounterOperation.Increment => current >= rules.Ceiling
                ? current : (int)Math.Min(rules.Ceiling, (long)current + amount),
            CounterOperation.Decrement => (int)Math.Max(
                First(counter, rules.DecrementFloor), (long)current - amount),
            CounterOperation.Reset => First(counter, rules.ResetTo),
            CounterOperation.Set => Math.Max(First(counter, rules.SetFloor), value),
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
    }

    /// <summary>
    /// Returns the value of the first listed counter field that has one. If none does,
    /// Enumerable.First throws.
    /// </summary>
    private static int First(AutomationDefinitions.Counter counter, ImmutableArray<string> fields) =>
        fields.Select(field => Field(counter, field)).First(found => found.HasValue)!.Value;

    private static int? Field(AutomationDefinitions.Counter counter, string field) => field switch
    {
        "startValue" => counter.StartValue,
        "resetValue" => counter.ResetValue,
        _ => throw new InvalidOperationException(field),
    };

    /// <summary>
    /// Any status other than Evaluated throws instead of being read as false.
    /// </summary>
    private static bool CounterOn(Loaded rules, int value, int minimum, int maximum)
    {
        var result = rules.CounterOnTest.EvaluateDecision(Context(value, minimum, maximum));
        if (result.Status != NativeRuleExpressionStatus.Evaluated)
            throw new InvalidOperationException("native_panel_control_rules_unevaluable");
        return result.IsTrueDecision;
    }

    /// <summary>
    /// Builds the record the "when" expression sees, as counter.value, counter.minimum and
    /// counter.maximum.
    /// </summary>
    private static NativeRuleExpressionContext Context(int value, int minimum, int maximum) =>
        NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
        [
            KeyValuePair.Create("counter", NativeRuleExpressionValue.Record(
            [
                KeyValuePair.Create("value", NativeRuleExpressionValue.Number(value)),
                KeyValuePair.Create("minimum", NativeRuleExpressionValue.Number(minimum)),
                KeyValuePair.Create("maximum", NativeRuleExpressionValue.Number(maximum)),
            ])),
        ]));

    /// <summary>
    /// Checks run in order and stop at the first failure. MaxDepth 8 bounds nesting, and parse
    /// errors surface as JsonException.
    /// </summary>
    private static Loaded Load(byte[] json)
    {
        if (json.Length is <= 0 or > MaximumBytes) throw Invalid();
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // The root must have exactly these five keys, version must be the integer 1, name and
        // citation must be non-blank text within their limits, and pushButton must hold exactly
        // three rows.
        if (!Exactly(root, "version", "name", "citation", "pushButton", "counter") ||
            Field(root, "version") is not JsonElement version ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var schema) || schema != 1 ||
            Text(root, "name", 256) is null ||
            Text(root, "citation", 1024) is not { } citation ||
            Field(root, "pushButton") is not { ValueKind: JsonValueKind.Array } push ||
            push.GetArrayLength() != 3) throw Invalid();
        var pushes = new Dictionary<PushButtonOperation, PushButtonEffect>();
        var withoutRuleRelease = new Dictionary<PushButtonOperation, PushButtonRelease>();
        foreach (var row in push.EnumerateArray())
        {
            // The optional column decides which key set the row must match. An alternate value
            // that is present but not a known release word fails at once.
            var includesRuleRelease = Field(row, "releaseWithoutRuleRelease") is not null;
            PushButtonRelease? ruleRelease = Field(row, "releaseWithoutRuleRelease") is { } held
                ? Text(row, "releaseWithoutRuleRelease", 16) is { } word && ReleaseOf(word) is { } alternateRelease ? alternateRelease : throw Invalid()
                : null;
            // Enum.TryParse would also accept numbers and comma lists, so the name must first
            // match a declared enum name and must also be all lowercase. Duplicates are refused.
            // "on" must be true exactly when release is not "now". An alternate release is allowed
            // only on a "byRelease" row and must obey the same on/now pairing.
            if (!Exactly(row, Columns.Concat(includesRuleRelease ? new[] { "releaseWithoutRuleRelease" } : Array.Empty<string>()).ToArray()) ||
                Text(row, "operation", 16) is not { } name ||
                !Enum.GetNames<PushButtonOperation>().Contains(name, StringComparer.OrdinalIgnoreCase) ||
                !Enum.TryParse<PushButtonOperation>(name, true, out var operation) ||
                !name.Equals(name.ToLowerInvariant(), StringComparison.Ordinal) ||
                pushes.ContainsKey(operation) || Code(row) is not { } code ||
                Field(row, "on") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } on ||
                Field(row, "everyTime") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } every ||
                !(Text(row, "release", 16) is { } releaseWord) ||
                ReleaseOf(releaseWord) is not { } release ||
                (on.ValueKind == JsonValueKind.True) == (release == PushButtonRelease.Now) ||
                Text(row, "evidence", 16) is not { } source || !Evidence.Contains(source) ||
                Text(row, "citation", 1024) is null ||
                ruleRelease is { } without &&
                (release != PushButtonRelease.ByRelease || on.ValueKind == JsonValueKind.True == (without == PushButtonRelease.Now)))
                throw Invalid();
            // A null tcCode is stored as a null code, distinct from a rejected one.
            pushes.Add(operation, new PushButtonEffect(
                operation, code.Value, on.ValueKind == JsonValueKind.True,
                every.ValueKind == JsonValueKind.True, release));
            if (ruleRelease is { } waived) withoutRuleRelease.Add(operation, waived);
        }
        // The counter object needs exactly these five rule rows, each of which Row also checks for
        // evidence and citation.
        if (Field(root, "counter") is not { ValueKind: JsonValueKind.Object } counter ||
            !Exactly(counter, "on", "increment", "decrement", "reset", "set"))
            throw Invalid();
        // The on rule's "when" must compile to a counter test that evaluates at both probe
        // contexts in Test.
        if (!(Row(counter, "on", "when") is { } onRow) || Test(onRow) is not { } when)
            throw Invalid();
        // The ceiling must be a positive int. It caps Increment in CounterNext.
        if (!(Row(counter, "increment", "tcCode", "ceiling") is { } increment) ||
            Code(increment) is null ||
            Field(increment, "ceiling") is not
                { ValueKind: JsonValueKind.Number } ceilingElement ||
            !ceilingElement.TryGetInt32(out var ceiling) || ceiling < 1) throw Invalid();
        if (!(Row(counter, "decrement", "tcCode", "floor") is { } decrement) ||
            Code(decrement) is null || Fields(decrement, "floor") is not { } floor)
            throw Invalid();
        if (!(Row(counter, "reset", "tcCode", "to") is { } reset) || Code(reset) is null ||
            Fields(reset, "to") is not { } to)
            throw Invalid();
        if (!(Row(counter, "set", "tcCode", "floor") is { } set) || Code(set) is null ||
            Fields(set, "floor") is not { } setFloor) throw Invalid();
        return new Loaded(
            pushes.ToImmutableDictionary(), when, ceiling, floor, to, setFloor, citation)
        { WithoutRuleRelease = withoutRuleRelease.ToImmutableDictionary() };
    }

    /// <summary>
    /// Accepts one or two distinct names from CounterFields, ending with "startValue". This leaves
    /// only ["startValue"] or ["resetValue","startValue"].
    /// </summary>
    private static ImmutableArray<string>? Fields(JsonElement row, string name)
    {
        if (Field(row, name) is not { ValueKind: JsonValueKind.Array } element ||
            element.GetArrayLength() is <= 0 or > 2 ||
            element.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String ||
                !CounterFields.Contains(item.GetString()!)) ||
            element.EnumerateArray().Select(item => item.GetString()!).Distinct().Count() !=
                element.GetArrayLength() ||
            element[element.GetArrayLength() - 1].GetString() != "startValue") return null;
        // Wraps the new array as an ImmutableArray without copying it again.
        return ImmutableCollectionsMarshal.AsImmutableArray(
            element.EnumerateArray().Select(item => item.GetString()!).ToArray());
    }

    /// <summary>
    /// Returns the named child only if its keys are exactly the given fields plus evidence and
    /// citation, with a recognised evidence word and a non-blank citation.
    /// </summary>
    private static JsonElement? Row(JsonElement counter, string name, params string[] fields)
    {
        if (!(Field(counter, name) is { } row) ||
            !Exactly(row, fields.Concat(new[] { "evidence", "citation" }).ToArray()) ||
            !(Text(row, "evidence", 16) is { } evidence) || !Evidence.Contains(evidence) ||
            Text(row, "citation", 1024) is null)
            return null;
        return row;
    }

    /// <summary>
    /// StrongBox separates a valid null tcCode (a box holding null) from an invalid one (null).
    /// Numbers must fit 1 through 0xffff.
    /// </summary>
    private static StrongBox<int?>? Code(JsonElement row) =>
        Field(row, "tcCode") switch
        {
            { ValueKind: JsonValueKind.Null } => new StrongBox<int?>(null),
            { ValueKind: JsonValueKind.Number } code when
                code.TryGetInt32(out var value) && value is >= 1 and <= 0xffff => new StrongBox<int?>(value),
            _ => null,
        };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other word yields null, and the callers treat that
    /// as invalid.
    /// </summary>
    private static PushButtonRelease? ReleaseOf(string word) => word switch
    {
        "byRelease" => PushButtonRelease.ByRelease,
        "now" => PushButtonRelease.Now,
        "afterPulse" => PushButtonRelease.AfterPulse,
        _ => null,
    };

    /// <summary>
    /// Probes the compiled expression at two extreme contexts so that CounterOn does not hit an
    /// unevaluable status at run time.
    /// </summary>
    private static NativeRuleExpression? Test(JsonElement row)
    {
        if (!(Text(row, "when", 1024) is { } source) ||
            NativeRuleExpression.Compile(source).Expression is not { } when ||
            !when.IsCounterTest() ||
            when.EvaluateDecision(Context(0, 1, int.MaxValue)).Status !=
                NativeRuleExpressionStatus.Evaluated ||
            when.EvaluateDecision(Context(int.MaxValue, int.MinValue, 0)).Status !=
                NativeRuleExpressionStatus.Evaluated)
            return null;
        return when;
    }

    /// <summary>
    /// Returns null for non-objects and for missing keys, so callers can test shape and presence in
    /// one pattern.
    /// </summary>
    private static JsonElement? Field(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var found)
            ? found
            : null;

    /// <summary>
    /// Rejects non-strings, empty or whitespace-only text, and text longer than maximum characters.
    /// </summary>
    private static string? Text(JsonElement value, string name, int maximum) =>
        Field(value, name) is { ValueKind: JsonValueKind.String } element &&
            element.GetString() is { Length: > 0 } text && text.Length <= maximum &&
            !string.IsNullOrWhiteSpace(text)
                ? text
                : null;

    /// <summary>
    /// Compares sorted key lists, so order does not matter. A repeated JSON key lengthens the
    /// sequence and fails the match.
    /// </summary>
    private static bool Exactly(JsonElement value, params string[] names) =>
        value.ValueKind == JsonValueKind.Object &&
        value.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal);

    private static byte[] Resource()
    {
        var assembly = typeof(NativePanelControlRules).Assembly;
        // Single throws unless exactly one manifest resource name ends with this suffix.
        var name = assembly.GetManifestResourceNames().Single(
            name => name.EndsWith(".Rules.NativePanelControlRules.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Every shape failure throws this same message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("native_panel_control_rules_invalid");

    /// <summary>
    /// Parsed rule set. The floor and reset lists are field-name priorities that First resolves
    /// against a counter.
    /// </summary>
    private sealed record Loaded(
        ImmutableDictionary<PushButtonOperation, PushButtonEffect> PushButtons,
        NativeRuleExpression CounterOnTest, int Ceiling, ImmutableArray<string> DecrementFloor,
        ImmutableArray<string> ResetTo, ImmutableArray<string> SetFloor, string Citation)
    {
        /// <summary>
        /// Defaults to empty, so rows without an alternate release leave Effect's lookup unmatched.
        /// </summary>
        internal ImmutableDictionary<PushButtonOperation, PushButtonRelease> WithoutRuleRelease { get; init; } =
            ImmutableDictionary<PushButtonOperation, PushButtonRelease>.Empty;
    }
}

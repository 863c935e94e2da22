/*
 * Reads a JSON rule set, once, from a resource embedded in the assembly and checks its shape
 * strictly. The rules decide whether a schedule start is refused, which condition slot each
 * direction uses, how long to wait before a retry, and how candidate trains are ordered. Load
 * walks every field, compiles the gate and stage expressions, and test-evaluates each one against
 * two fixed fact sets; any mismatch throws InvalidDataException. The static Rules field holds the
 * result and backs Refusal, StartConditionSlot, RetryDelayMs and Order, while Admits and
 * RefusalUnder run the same loader on caller-supplied JSON without touching Rules.
 */
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeScheduleStartRules
{
    /// <summary>
    /// Load rejects any input longer than 16384 UTF-8 bytes before it parses anything.
    /// </summary>
    private const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// Returns false only for the two exception types the loader uses for bad content; a null
    /// string throws from the encoder, and any other exception also propagates.
    /// </summary>
    internal static bool Admits(string json)
    {
        try { Load(Encoding.UTF8.GetBytes(json)); return true; }
        catch (Exception exception) when (exception is InvalidDataException or JsonException) { return false; }
    }

    /// <summary>
    /// Used as the refusal reason when a gate cannot be evaluated, and as the exception message
    /// when a stage cannot be evaluated.
    /// </summary>
    internal const string GateUnevaluable = "schedule_start_gate_unevaluable";

    /// <summary>
    /// Loads the supplied rules, throwing if they are invalid, and evaluates them against the
    /// facts; the built-in Rules stay unchanged.
    /// </summary>
    internal static ScheduleStartGateVerdict? RefusalUnder(string json, ScheduleStartFacts facts)
        => Refusal(Load(Encoding.UTF8.GetBytes(json)), facts);

    internal static ImmutableArray<ScheduleStartGate> Gates => Rules.Gates;
    internal static ImmutableArray<string> StageNames => [.. Rules.Stages.Select(stage => stage.Name)];
    internal static string Citation => Rules.Citation;

    internal static ScheduleStartGateVerdict? Refusal(ScheduleStartFacts facts)
        => Refusal(Rules, facts);

    /// <summary>
    /// Gates are checked in file order and the first one that decides wins. A gate that fails to
    /// evaluate refuses with GateUnevaluable and never retries, but it keeps the gate's TcMessage.
    /// A null result means no gate refused.
    /// </summary>
    private static ScheduleStartGateVerdict? Refusal(Loaded rules, ScheduleStartFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var context = facts.ToContext();
        foreach (var gate in rules.Gates)
        {
            var result = gate.RefusesWhen.EvaluateDecision(context);
            if (result.Status is not NativeRuleExpressionStatus.Success)
                return new ScheduleStartGateVerdict(gate.Name, GateUnevaluable, gate.TcMessage, Retries: false);
            if (result.IsTrueDecision)
                return new ScheduleStartGateVerdict(gate.Name, gate.Reason, gate.TcMessage, gate.Retries);
        }
        return null;
    }

    /// <summary>
    /// Load requires exactly two distinct slot directions from Directions, so both keys always
    /// exist; every value other than Forward maps to "reverse".
    /// </summary>
    internal static int StartConditionSlot(ScheduleStartDirection direction)
        => Rules.Slots[direction is ScheduleStartDirection.Forward ? "forward" : "reverse"];

    /// <summary>
    /// Turns the three-state fact into the strings that rule expressions compare against; null
    /// means the schedule has no start condition at all.
    /// </summary>
    internal static string? StartConditionFact(bool hasCondition, bool? holds)
        => !hasCondition ? null : holds switch { true => "holds", false => "fails", _ => "unknown" };

    /// <summary>
    /// Returns null when the window is not positive or has already run out. Otherwise the delay is
    /// elapsed scaled by the factor, rounded half up, plus AddMs; above RandomAboveMs it is
    /// replaced by a random value; the window caps the result. Example: factor 3/2, add 100,
    /// elapsed 1000 gives (3000+1)/2 = 1500, plus 100 = 1600.
    /// </summary>
    internal static long? RetryDelayMs(long elapsedMs, long windowMs, ScheduleStartRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        if (elapsedMs < 0) throw new ArgumentOutOfRangeException(nameof(elapsedMs));
        var retry = Rules.Retry;
        if (windowMs <= 0 || elapsedMs >= windowMs) return null;
        // Adding half the denominator before the integer division rounds to the nearest value
        // instead of truncating; Load keeps the denominator at least 1.
        var delay = elapsedMs * retry.FactorNumerator + retry.FactorDenominator / 2;
        delay = delay / retry.FactorDenominator + retry.AddMs;
        if (delay > retry.RandomAboveMs)
            delay = retry.RandomBaseMs + random.Next() % (uint)retry.RandomSpanMs;
        return Math.Min(delay, windowMs);
    }

    /// <summary>
    /// Bound on the delay before the window cap: a computed delay is at most RandomAboveMs, and a
    /// random one is at most base + span - 1.
    /// </summary>
    internal static long MaximumRetryDelayMs
        => Math.Max(Rules.Retry.RandomAboveMs, Rules.Retry.RandomBaseMs + Rules.Retry.RandomSpanMs - 1);

    /// <summary>
    /// Works on a copy of the candidates and applies each stage whose runsWhen is true, in file
    /// order. A stage that cannot be evaluated throws instead of being skipped.
    /// </summary>
    internal static ImmutableArray<T> Order<T>(
        IReadOnlyList<T> candidates,
        ScheduleStartFacts facts,
        ScheduleStartRandom random,
        Func<T, DateTimeOffset?> date)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(random);
        ArgumentNullException.ThrowIfNull(date);
        List<T> ordered = [.. candidates];
        var context = facts.ToContext();
        foreach (var stage in Rules.Stages)
        {
            var result = stage.RunsWhen.EvaluateDecision(context);
            if (result.Status is not NativeRuleExpressionStatus.Success)
                throw new InvalidDataException(GateUnevaluable);
            if (!result.IsTrueDecision) continue;
            // Draws without replacement: each step takes random mod the remaining count, for
            // example 5 % 3 = 2 picks the third item. With zero or one candidate, no random value
            // is used.
            if (stage.Name == "shuffle" && ordered.Count > 1)
            {
                var source = ordered;
                ordered = new List<T>(source.Count);
                while (source.Count > 0)
                {
                    var index = (int)(random.Next() % (uint)source.Count);
                    ordered.Add(source[index]);
                    source.RemoveAt(index);
                }
            }
            else if (stage.Name == "oldestFirst")
            {
                // Dated candidates come first, oldest first, and undated ones last; because
                // OrderBy puts false before true, the index tie-break keeps the current relative
                // order.
                ordered = [.. ordered.Select((train, index) => (train, index, date: date(train)))
                    .OrderBy(row => row.date is null)
                    .ThenBy(row => row.date ?? DateTimeOffset.MinValue)
                    .ThenBy(row => row.index)
                    .Select(row => row.train)];
            }
        }
        // Wraps the new array without copying it; nothing else holds a reference to the array.
        return ImmutableCollectionsMarshal.AsImmutableArray(ordered.ToArray());
    }

    private static readonly string[] Directions = ["forward", "reverse"];
    private static readonly string[] Stages = ["shuffle", "oldestFirst"];
    private static readonly string[] Evidence = ["SRE", "FIX", "RenvaTor"];
    /// <summary>
    /// Static initializers run in textual order, so this line must stay below the arrays that Load
    /// checks against. Any load failure here surfaces as a type-initialization failure.
    /// </summary>
    private static readonly Loaded Rules = Load(Resource());

    private static Loaded Load(byte[] json)
    {
        // JsonDocument.Parse throws JsonException for malformed text or for nesting deeper than 8
        // levels.
        if (json.Length is <= 0 or > MaximumBytes) throw Invalid();
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // The root must have exactly these seven keys, and version must be the integer 1.
        if (!Exactly(root, "version", "name", "citation", "gates", "startCondition", "retry", "trainOrder")
            || Field(root, "version") is not { ValueKind: JsonValueKind.Number } version
            || !version.TryGetInt32(out var versionValue) || versionValue != 1
            || Text(root, "name", 256) is null || Text(root, "citation", 1024) is not { } citationText
            || Field(root, "gates") is not { ValueKind: JsonValueKind.Array } gateElements
            || gateElements.GetArrayLength() is < 1 or > 32)
            throw Invalid();
        // Two probe fact sets: one with every fact unknown and one with every fact set, including
        // a pending count above its limit. Each expression must evaluate against both, so an
        // expression that errors on either is rejected at load time.
        var conditionContext = new ScheduleStartFacts(
            EditMode: null,
            AllLocked: null,
            Decommissioned: null,
            StartCondition: null,
            StartOldestTrain: null,
            Pending: 0,
            PendingLimit: null).ToContext();
        var trueContext = new ScheduleStartFacts(
            EditMode: true,
            AllLocked: true,
            Decommissioned: true,
            StartCondition: "fails",
            StartOldestTrain: true,
            Pending: 2,
            PendingLimit: 1).ToContext();

        var gates = ImmutableArray.CreateBuilder<ScheduleStartGate>();
        foreach (var gate in gateElements.EnumerateArray())
        {
            // Gate names must be unique ASCII letters. Reason may contain only lowercase letters
            // and underscores. tcMessage must be null or between 1 and 65535, and evidence must be
            // one of the allowed values.
            if (!Exactly(gate, "gate", "refusesWhen", "reason", "tcMessage", "retries", "evidence", "citation")
                || Name(gate, "gate") is not { } name
                || gates.Any(existing => existing.Name == name)
                || Test(gate, "refusesWhen", conditionContext, trueContext) is not { } condition
                || Text(gate, "reason", 80) is not { } reason
                || reason.Any(character => character is not (>= 'a' and <= 'z' or '_'))
                || Field(gate, "tcMessage") is not { ValueKind: JsonValueKind.Number or JsonValueKind.Null } message
                || (message.ValueKind is JsonValueKind.Number
                    && (!message.TryGetInt32(out var messageValue) || messageValue is < 1 or > 65_535))
                || Field(gate, "retries") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } retries
                || Text(gate, "evidence", 16) is not { } evidence
                || !Evidence.Contains(evidence)
                || Text(gate, "citation", 1024) is null)
                throw Invalid();
            gates.Add(new ScheduleStartGate(
                name,
                condition,
                reason,
                message.ValueKind is JsonValueKind.Number ? message.GetInt32() : null,
                retries.ValueKind is JsonValueKind.True));
        }
        Dictionary<string, int> slots = new(StringComparer.Ordinal);
        if (Field(root, "startCondition") is not { } start
            || !Exactly(start, "slots", "evidence", "citation")
            || Text(start, "citation", 1024) is null
            || Text(start, "evidence", 16) is not { } startEvidence
            || !Evidence.Contains(startEvidence)
            || Field(start, "slots") is not { ValueKind: JsonValueKind.Array } slotElements
            || slotElements.GetArrayLength() != Directions.Length)
            throw Invalid();
        foreach (var slotElement in slotElements.EnumerateArray())
        {
            // tcState is range-checked but not stored. A duplicate direction, combined with the
            // required count of two, ensures both directions are present.
            if (!Exactly(slotElement, "direction", "tcState", "slot")
                || Text(slotElement, "direction", 16) is not { } direction
                || !Directions.Contains(direction) || slots.ContainsKey(direction)
                || Field(slotElement, "tcState") is not { ValueKind: JsonValueKind.Number } tcState
                || !tcState.TryGetInt32(out var tcStateValue) || tcStateValue is < 0 or > 255
                || Field(slotElement, "slot") is not { ValueKind: JsonValueKind.Number } slotValue
                || !slotValue.TryGetInt32(out var slot) || slot is < 0 or > 15)
                throw Invalid();
            slots[direction] = slot;
        }
        // A denominator and span of at least 1 keep RetryDelayMs free of division by zero.
        if (Field(root, "retry") is not { } retrySource
            || !Exactly(
                retrySource,
                "factorNumerator",
                "factorDenominator",
                "addMs",
                "randomAboveMs",
                "randomBaseMs",
                "randomSpanMs",
                "evidence",
                "citation")
            || Text(retrySource, "citation", 1024) is null
            || Text(retrySource, "evidence", 16) is not { } retryEvidence
            || !Evidence.Contains(retryEvidence)
            || Count(retrySource, "factorNumerator", 1, 1000) is not { } factorNumerator
            || Count(retrySource, "factorDenominator", 1, 1000) is not { } factorDenominator
            || Count(retrySource, "addMs", 0, 600_000) is not { } addMs
            || Count(retrySource, "randomAboveMs", 0, 600_000) is not { } randomAboveMs
            || Count(retrySource, "randomBaseMs", 0, 600_000) is not { } randomBase
            || Count(retrySource, "randomSpanMs", 1, 600_000) is not { } randomSpan)
            throw Invalid();
        var retry = new Retry(factorNumerator, factorDenominator, addMs, randomAboveMs, randomBase, randomSpan);
        // notModelled is only checked for presence and length.
        if (Field(root, "trainOrder") is not { } trainOrder
            || !Exactly(trainOrder, "notModelled", "stages")
            || Text(trainOrder, "notModelled", 1024) is null
            || Field(trainOrder, "stages") is not { ValueKind: JsonValueKind.Array } stageElements
            || stageElements.GetArrayLength() is < 1 or > 8)
            throw Invalid();
        var stages = ImmutableArray.CreateBuilder<Stage>();
        foreach (var stageElement in stageElements.EnumerateArray())
        {
            // Stage names come from Stages and must be unique, so each stage runs at most once.
            if (!Exactly(stageElement, "stage", "runsWhen", "evidence", "citation")
                || Text(stageElement, "stage", 32) is not { } stageName
                || !Stages.Contains(stageName) || stages.Any(existing => existing.Name == stageName)
                || Test(stageElement, "runsWhen", conditionContext, trueContext) is not { } stageCondition
                || Text(stageElement, "evidence", 16) is not { } stageEvidence
                || !Evidence.Contains(stageEvidence) || Text(stageElement, "citation", 1024) is null)
                throw Invalid();
            stages.Add(new Stage(stageName, stageCondition));
        }
        return new Loaded(
            gates.ToImmutable(),
            ImmutableDictionary.ToImmutableDictionary(slots, StringComparer.Ordinal),
            retry,
            stages.ToImmutable(),
            citationText);
    }

    /// <summary>
    /// Returns null, which the caller turns into Invalid, unless the text compiles to a
    /// schedule-start test that evaluates against both probes.
    /// </summary>
    private static NativeRuleExpression? Test(
        JsonElement row,
        string field,
        NativeRuleExpressionContext empty,
        NativeRuleExpressionContext full)
    {
        if (Text(row, field, 1024) is not { } expression
            || NativeRuleExpression.Compile(expression).Expression is not { } test
            || !test.IsScheduleStartTest()
            || test.EvaluateDecision(empty).Status is not NativeRuleExpressionStatus.Success
            || test.EvaluateDecision(full).Status is not NativeRuleExpressionStatus.Success)
            return null;
        return test;
    }

    /// <summary>
    /// Returns null for anything that is not an object, so the checks chained after it fail quietly
    /// instead of throwing.
    /// </summary>
    private static JsonElement? Field(JsonElement value, string name)
        => value.ValueKind is JsonValueKind.Object && value.TryGetProperty(name, out var field) ? field : null;

    /// <summary>
    /// Requires a non-empty, non-whitespace string no longer than maximum.
    /// </summary>
    private static string? Text(JsonElement value, string name, int maximum)
        => Field(value, name) is { ValueKind: JsonValueKind.String } field
            && field.GetString() is { Length: > 0 } text && text.Length <= maximum
            && !string.IsNullOrWhiteSpace(text) ? text : null;

    private static string? Name(JsonElement value, string name)
        => Text(value, name, 40) is { } text && text.All(char.IsAsciiLetter) ? text : null;

    /// <summary>
    /// Fractional numbers and numbers outside the int range fail TryGetInt32; both bounds are
    /// inclusive.
    /// </summary>
    private static int? Count(JsonElement value, string name, int minimum, int maximum)
        => Field(value, name) is { ValueKind: JsonValueKind.Number } element
            && element.TryGetInt32(out var count) && count >= minimum && count <= maximum ? count : null;

    /// <summary>
    /// Compares sorted property names, so a missing key, an extra key or a duplicated key all fail
    /// the check.
    /// </summary>
    private static bool Exactly(JsonElement value, params string[] names)
        => value.ValueKind is JsonValueKind.Object
            && value.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal)
                .SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal);

    private static byte[] Resource()
    {
        var assembly = typeof(NativeScheduleStartRules).Assembly;
        // Single throws InvalidOperationException unless exactly one resource name has this
        // suffix.
        var resource = assembly.GetManifestResourceNames().Single(name =>
            name.EndsWith(".Rules.NativeScheduleStartRules.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource) ?? throw Invalid();
        using var memory = new MemoryStream();
        stream.CopyTo(memory); return memory.ToArray();
    }

    private static InvalidDataException Invalid()
        => new("native_schedule_start_rules_invalid");

    private sealed record Retry(
        int FactorNumerator,
        int FactorDenominator,
        int AddMs,
        int RandomAboveMs,
        int RandomBaseMs,
        int RandomSpanMs);

    private sealed record Stage(string Name, NativeRuleExpression RunsWhen);
    private sealed record Loaded(
        ImmutableArray<ScheduleStartGate> Gates,
        ImmutableDictionary<string, int> Slots,
        Retry Retry,
        ImmutableArray<Stage> Stages,
        string Citation);
}

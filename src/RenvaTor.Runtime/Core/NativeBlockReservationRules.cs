/*
 * Loads a block-reservation decision table from an embedded JSON resource once, at type
 * initialization, and checks it strictly: exact property sets, length and range limits, and gate
 * expressions that must evaluate on both an empty and a fully populated fact context. Decide walks
 * the gates in table order. A gate that cannot evaluate produces a refusal, the first gate whose
 * test is true supplies the verdict, and null means no gate decided. ConditionFact reduces pinned
 * slot restrictions to "holds", "fails", "unknown" or null. Admits and DecideUnder run the same
 * loader over caller JSON without replacing the embedded table.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One validated gate row. Admits is true for outcome "admit". Reason is a string for a refusal and
/// null for an admission, because the loader rejects any other pairing.
/// </summary>
internal sealed record BlockReservationGate(
    string Name,
    int TcGate,
    NativeRuleExpression When,
    bool Admits,
    string? Reason,
    int? TcMessage,
    bool Bypassable);

/// <summary>
/// Native block-reservation decision table, loaded from an embedded JSON resource.
/// </summary>
internal static class NativeBlockReservationRules
{
    /// <summary>
    /// The cap is in UTF-8 bytes and is checked before any parsing.
    /// </summary>
    private const int MaximumBytes = 32_768;
    /// <summary>
    /// Replaces the gate's own reason whenever its test cannot be evaluated for the given facts.
    /// </summary>
    internal const string GateUnevaluable = "route_path_block_gate_unevaluable";
    private static readonly string[] Outcomes = ["admit", "refuse"];
    private static readonly string[] Evidence = ["SRE", "FIX", "RenvaTor", "Inference"];

    /// <summary>
    /// An invalid embedded table throws during type initialization, so every member of this class
    /// then fails.
    /// </summary>
    private static readonly Loaded Rules = Load(Resource());

    /// <summary>
    /// Only validation and JSON syntax errors map to false. Other exceptions propagate, such as the
    /// one from encoding a null string.
    /// </summary>
    internal static bool Admits(string json)
    {
        try
        {
            Load(Encoding.UTF8.GetBytes(json));
            return true;
        }
        catch (Exception exception) when (exception is
            InvalidDataException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike Admits, an invalid table throws here instead of returning null.
    /// </summary>
    internal static BlockReservationVerdict? DecideUnder(string json, BlockReservationFacts facts) =>
        Decide(Load(Encoding.UTF8.GetBytes(json)), facts);

    internal static ImmutableArray<BlockReservationGate> Gates => Rules.Gates;
    internal static ImmutableArray<(int Slot, int StateCode)> ConditionSlots => Rules.Slots;
    internal static string? Citation => Rules.Citation;

    /// <summary>Evaluate the ordered artifact tests. Absence means no gate decided.</summary>
    internal static BlockReservationVerdict? Decide(BlockReservationFacts facts) =>
        Decide(Rules, facts);

    /// <summary>Project pinned slot rows into a decision fact without adding authority to the runtime condition.</summary>
    internal static string? ConditionFact(
        ImmutableArray<ElementRestriction> restrictions,
        RuleConditionContext? conditions)
    {
        // No restrictions means no fact, which is distinct from "unknown".
        if (restrictions.IsDefaultOrEmpty) return null;

        var encoded = false;
        // Slots are checked in table order, using the first restriction for each slot. The first
        // problem returns at once. Example: with slots (3,10) and (5,20), if slot 3 evaluates to
        // null the result is "unknown" even when slot 5 would fail.
        foreach (var (slot, state) in Rules.Slots)
        {
            var restriction = restrictions.FirstOrDefault(candidate => candidate.Slot == slot);
            if (restriction is null) continue;

            encoded = true;
            // A state code that differs from the pinned one, a missing condition or a missing
            // context makes the result "unknown" rather than "fails".
            if (restriction.StateCode != state || restriction.Condition is null || conditions is null)
                return "unknown";
            var value = restriction.Condition.Evaluate(conditions);
            if (value is null) return "unknown";
            if (!value.Value) return "fails";
        }

        // Restrictions that match none of the table's slots also give null.
        return encoded ? "holds" : null;
    }

    private static BlockReservationVerdict? Decide(Loaded rules, BlockReservationFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var context = facts.ToContext();
        foreach (var gate in rules.Gates)
        {
            // A bypass request skips bypassable gates entirely, so they can neither admit, refuse
            // nor report as unevaluable.
            if (facts.Bypass && gate.Bypassable) continue;
            var decision = gate.When.EvaluateDecision(context);
            // Scanning stops with a refusal. The gate's name, message and bypass flag are kept,
            // but its reason is replaced.
            if (decision.Status != NativeRuleExpressionStatus.Evaluated)
            {
                return new BlockReservationVerdict(
                    gate.Name,
                    Admitted: false,
                    GateUnevaluable,
                    gate.TcMessage,
                    gate.Bypassable);
            }

            // Array order is priority: the first true gate wins and later gates are not consulted.
            if (!decision.IsTrueDecision) continue;
            return new BlockReservationVerdict(gate.Name, gate.Admits, gate.Reason, gate.TcMessage, gate.Bypassable);
        }

        return null;
    }

    private static Loaded Load(byte[] json)
    {
        // An empty buffer is rejected here, before JsonDocument would fail on it.
        if (json.Length is <= 0 or > MaximumBytes) throw Invalid();
        // Nesting beyond depth 8 throws JsonException, which Admits reports as false.
        using var document = JsonDocument.Parse(
            json,
            new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // The root must carry exactly these five keys, and the version must be the integer 1. The
        // name is length-checked but not kept. The table must hold between 1 and 32 gates.
        if (!Exactly(root, "version", "name", "citation", "gates", "conditionSlots") ||
            Field(root, "version") is not { ValueKind: JsonValueKind.Number } version ||
            !version.TryGetInt32(out var schema) ||
            schema != 1 ||
            Text(root, "name", 256) is null ||
            Text(root, "citation", 1_024) is not { } citation ||
            Field(root, "gates") is not { ValueKind: JsonValueKind.Array } gateRows ||
            gateRows.GetArrayLength() is < 1 or > 32)
        {
            throw Invalid();
        }

        // Probe contexts used by Test. The full one sets every flag, though TrainAdmitted and
        // DecoderAvailable are false and Condition is "fails".
        var empty = new BlockReservationFacts().ToContext();
        var full = new BlockReservationFacts
        {
            Bypass = true,
            RequiresDecoder = true,
            HeldByRequestingTrain = true,
            StreetMismatch = true,
            TrainAdmitted = false,
            DarkHeldByOtherTrain = true,
            HeldByOtherTrain = true,
            ClaimedByOtherRoute = true,
            AllLocked = true,
            Decommissioned = true,
            EntryLocked = true,
            EntryLockedByOther = true,
            Condition = "fails",
            DecoderAvailable = false
        }.ToContext();
        var builder = ImmutableArray.CreateBuilder<BlockReservationGate>();
        foreach (var row in gateRows.EnumerateArray())
        {
            // Each row must have exactly nine keys, a unique ASCII-letter name of at most 40
            // characters, and a tcGate from 1 to 9. A reason may use only lowercase letters and
            // underscores, up to 80 characters. The tcMessage is null or between 1 and 65535, and
            // evidence must come from the fixed list. The row citation is validated but discarded.
            if (!Exactly(row, "gate", "tcGate", "when", "outcome", "reason",
                    "tcMessage", "bypassable", "evidence", "citation") ||
                Text(row, "gate", 40) is not { } name || !name.All(char.IsAsciiLetter) ||
                builder.Any(gate => gate.Name == name) ||
                Field(row, "tcGate") is not { ValueKind: JsonValueKind.Number } tcGate ||
                !tcGate.TryGetInt32(out var tcGateNumber) || tcGateNumber is < 1 or > 9 ||
                Test(row, "when", empty, full) is not { } when ||
                Text(row, "outcome", 16) is not { } outcome ||
                !Outcomes.Contains(outcome) ||
                Field(row, "reason") is not { } reason ||
                (reason.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) ||
                (outcome == "refuse") == (reason.ValueKind != JsonValueKind.String) ||
                (reason.ValueKind == JsonValueKind.String &&
                 (reason.GetString() is not { Length: > 0 and <= 80 } wire ||
                  wire.Any(character =>
                      character is not (>= 'a' and <= 'z' or '_')))) ||
                Field(row, "tcMessage") is not { } tcMessage ||
                (tcMessage.ValueKind is not (JsonValueKind.Number or JsonValueKind.Null)) ||
                (tcMessage.ValueKind == JsonValueKind.Number &&
                 (!tcMessage.TryGetInt32(out var tcMessageNumber) ||
                  tcMessageNumber is < 1 or > ushort.MaxValue)) ||
                Field(row, "bypassable") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } ||
                Text(row, "evidence", 16) is not { } evidence || !Evidence.Contains(evidence) ||
                Text(row, "citation", 1_024) is null)
            {
                throw Invalid();
            }

            // The bypassable field was already shown to be a JSON boolean, so the null-forgiving
            // access cannot fail.
            builder.Add(new BlockReservationGate(
                name,
                tcGateNumber,
                when,
                outcome == "admit",
                reason.ValueKind == JsonValueKind.String ? reason.GetString() : null,
                tcMessage.ValueKind == JsonValueKind.Number ? tcMessage.GetInt32() : null,
                Field(row, "bypassable")!.Value.ValueKind == JsonValueKind.True));
        }

        var slots = ImmutableArray.CreateBuilder<(int Slot, int StateCode)>();
        // The conditionSlots object needs exactly slots, evidence and citation, with 1 to 8 slot
        // rows.
        if (Field(root, "conditionSlots") is not { } condition ||
            !Exactly(condition, "slots", "evidence", "citation") ||
            Text(condition, "citation", 1_024) is null ||
            Text(condition, "evidence", 16) is not { } conditionEvidence ||
            !Evidence.Contains(conditionEvidence) ||
            Field(condition, "slots") is not { ValueKind: JsonValueKind.Array } slotRows ||
            slotRows.GetArrayLength() is < 1 or > 8)
        {
            throw Invalid();
        }

        foreach (var slotRow in slotRows.EnumerateArray())
        {
            // Slot numbers run from 0 to 63 and must be unique. State codes run from 0 to 65535.
            // The state text is required but not stored.
            if (!Exactly(slotRow, "slot", "stateCode", "state") ||
                Text(slotRow, "state", 32) is null ||
                Field(slotRow, "slot") is not { ValueKind: JsonValueKind.Number } slot ||
                !slot.TryGetInt32(out var slotNumber) || slotNumber is < 0 or > 63 ||
                Field(slotRow, "stateCode") is not { ValueKind: JsonValueKind.Number } state ||
                !state.TryGetInt32(out var stateCode) || stateCode is < 0 or > ushort.MaxValue ||
                slots.Any(existing => existing.Slot == slotNumber))
            {
                throw Invalid();
            }

            slots.Add((slotNumber, stateCode));
        }

        // Only the root citation is kept. It was already checked to be non-blank text.
        return new Loaded(builder.ToImmutable(), slots.ToImmutable(), citation);
    }

    /// <summary>Compile and evaluate one wire test on controlled empty and complete contexts.</summary>
    private static NativeRuleExpression? Test(
        JsonElement row,
        string field,
        NativeRuleExpressionContext empty,
        NativeRuleExpressionContext full)
    {
        // A missing, blank or over-long test string makes the whole row invalid.
        var wire = Text(row, field, 1_024);
        if (wire is null) return null;

        var expression = NativeRuleExpression.Compile(wire).Expression;
        // The text must compile and pass IsBlockReservationTest. A failed compile yields null here
        // rather than an exception.
        if (expression is null || !expression.IsBlockReservationTest()) return null;
        // Tests that cannot evaluate on either probe context are rejected at load time.
        return expression.EvaluateDecision(empty).Status != NativeRuleExpressionStatus.Evaluated ||
               expression.EvaluateDecision(full).Status != NativeRuleExpressionStatus.Evaluated
            ? null
            : expression;
    }

    /// <summary>
    /// Null when the value is not an object or lacks the property. A present JSON null still
    /// returns an element.
    /// </summary>
    private static JsonElement? Field(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var field)
            ? field
            : null;

    /// <summary>
    /// Accepts only a JSON string that is non-empty, within the limit and not whitespace-only.
    /// Callers treat null as invalid.
    /// </summary>
    private static string? Text(JsonElement value, string name, int maximum) =>
        Field(value, name) is { ValueKind: JsonValueKind.String } field &&
        field.GetString() is { Length: > 0 } text &&
        text.Length <= maximum &&
        !string.IsNullOrWhiteSpace(text)
            ? text
            : null;

    /// <summary>
    /// Sorted ordinal comparison, so extra or missing keys fail the check. A duplicated key also
    /// fails, because it lengthens the sequence.
    /// </summary>
    private static bool Exactly(JsonElement value, params string[] names) =>
        value.ValueKind == JsonValueKind.Object &&
        value.EnumerateObject().Select(property => property.Name)
            .Order(StringComparer.Ordinal)
            .SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal);

    private static byte[] Resource()
    {
        var assembly = typeof(NativeBlockReservationRules).Assembly;
        // Single throws unless exactly one resource name ends with the suffix.
        var name = assembly.GetManifestResourceNames()
            .Single(candidate => candidate.EndsWith(
                ".Rules.NativeBlockReservationRules.json",
                StringComparison.Ordinal));
        // A missing stream is reported as invalid rules rather than as a null reference.
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static InvalidDataException Invalid() =>
        new("native_block_reservation_rules_invalid");

    /// <summary>
    /// Immutable snapshot shared by all callers of the static members.
    /// </summary>
    private sealed record Loaded(
        ImmutableArray<BlockReservationGate> Gates,
        ImmutableArray<(int Slot, int StateCode)> Slots,
        string Citation);
}

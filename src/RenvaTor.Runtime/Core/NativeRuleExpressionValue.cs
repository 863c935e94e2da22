/*
 * Represents an immutable rule value of one kind: Boolean, number, string, UTC date-time, list,
 * record or null. Values are built only through the static factories. Each constructor validates
 * its input and throws the shared rule_expression_context_invalid error on failure. Composite
 * constructors fold their children's depth, node count and encoded byte estimate into their own
 * through Accumulate. Callers such as NativeRuleEvaluationBudget.RuleWork can then size work from
 * NodeCount, where null stands for a count too large to track.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal sealed class NativeRuleExpressionValue
{
    internal const int MaximumDepth = 32;
    internal const int MaximumStringLength = 4096;
    internal NativeRuleExpressionValueKind Kind { get; }
    internal bool BooleanValue { get; }
    internal decimal NumberValue { get; }
    internal string StringValue { get; } = "";
    internal DateTimeOffset DateTimeValue { get; }
    internal FrozenDictionary<string, NativeRuleExpressionValue> Fields { get; } =
        FrozenDictionary<string, NativeRuleExpressionValue>.Empty;
    internal ImmutableArray<NativeRuleExpressionValue> Items { get; } = ImmutableArray<NativeRuleExpressionValue>.Empty;
    internal int StructuralDepth => depth;
    internal long? NodeCount => nodes;
    internal long? EncodedSizeEstimate => bytes;
    /// <summary>
    /// Scalars count as depth 1, one node and 64 estimated bytes; composite constructors add their
    /// children to these starting values.
    /// </summary>
    private readonly int depth = 1;
    /// <summary>
    /// Null here means the total overflowed or a child's total was already unknown.
    /// </summary>
    private readonly long? nodes = 1;
    private readonly long? bytes = 64;

    private NativeRuleExpressionValue(NativeRuleExpressionValueKind kind) => Kind = kind;
    private NativeRuleExpressionValue(bool value) : this(NativeRuleExpressionValueKind.Boolean) => BooleanValue = value;
    private NativeRuleExpressionValue(decimal value) : this(NativeRuleExpressionValueKind.Number) => NumberValue = value;
    private NativeRuleExpressionValue(string value) : this(NativeRuleExpressionValueKind.String)
    {
        StringValue = value;
        try
        {
            // The strict UTF-8 encoder throws on unpaired surrogates, which becomes the
            // invalid-value error; the count itself is discarded.
            _ = new UTF8Encoding(false, true).GetByteCount(value);
            // The estimate is 64 plus the JSON-escaped UTF-8 length, so "abc" gives 67.
            bytes = 64 + JsonEncodedText.Encode(value).EncodedUtf8Bytes.Length;
        }
        catch (EncoderFallbackException) { throw Invalid(); }
    }
    private NativeRuleExpressionValue(DateTimeOffset value) : this(NativeRuleExpressionValueKind.DateTime)
    {
        // Accepts only values with a zero offset that are not MinValue.
        if (value.Offset != TimeSpan.Zero || value == DateTimeOffset.MinValue) throw Invalid();
        DateTimeValue = value;
    }
    private NativeRuleExpressionValue(IEnumerable<NativeRuleExpressionValue> source) : this(NativeRuleExpressionValueKind.List)
    {
        var items = ImmutableArray.CreateBuilder<NativeRuleExpressionValue>();
        foreach (var item in source)
        {
            if (item is null) throw Invalid();
            items.Add(item);
            // List items add no key bytes. For example, a list of two Booleans ends with 3 nodes,
            // depth 2 and 192 bytes.
            Accumulate(item, 0, ref nodes, ref depth, ref bytes);
        }
        Items = items.ToImmutable();
    }
    private NativeRuleExpressionValue(IEnumerable<KeyValuePair<string, NativeRuleExpressionValue>> source)
        : this(NativeRuleExpressionValueKind.Record)
    {
        // Keys compare ignoring case, so "A" and "a" in one record count as duplicates and are
        // rejected.
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in source)
        {
            // Restricting keys to ASCII makes their character count equal their UTF-8 byte count,
            // which Accumulate then adds as key bytes.
            if (value is null || key is null || key.Length == 0 ||
                key.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '_')) ||
                !fields.TryAdd(key, value)) throw Invalid();
            Accumulate(value, key.Length, ref nodes, ref depth, ref bytes);
        }
        Fields = fields.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    private static void Accumulate(
        NativeRuleExpressionValue value,
        int keyBytes,
        ref long? nodes,
        ref int depth,
        ref long? bytes)
    {
        // Nodes and bytes sum the whole subtree, while depth takes the deepest child plus one. The
        // check runs after each child, so nesting beyond 32 levels fails as soon as it is seen.
        nodes = AddEstimate(nodes, value.nodes);
        depth = Math.Max(depth, value.depth + 1);
        bytes = AddEstimate(AddEstimate(bytes, value.bytes), keyBytes);
        if (depth > MaximumDepth) throw Invalid();
    }

    private static long? AddEstimate(long? left, long? right)
    {
        // Unknown stays unknown: a null on either side, or a long overflow, yields null instead of
        // throwing.
        if (left is not { } a || right is not { } b) return null;
        try { return checked(a + b); }
        catch (OverflowException) { return null; }
    }
    internal static NativeRuleExpressionValue Boolean(bool value) => new(value);
    internal static NativeRuleExpressionValue Number(decimal value) => new(value);
    /// <summary>
    /// A null string, list or field sequence raises the same invalid-value error rather than an
    /// ArgumentNullException.
    /// </summary>
    internal static NativeRuleExpressionValue String(string value) => new(value ?? throw Invalid());
    internal static NativeRuleExpressionValue DateTime(DateTimeOffset value) => new(value);
    internal static NativeRuleExpressionValue List(IEnumerable<NativeRuleExpressionValue> values) =>
        new(values ?? throw Invalid());
    internal static NativeRuleExpressionValue Record(IEnumerable<KeyValuePair<string, NativeRuleExpressionValue>> values) =>
        new(values ?? throw Invalid());
    /// <summary>
    /// Both params overloads require at least one field and prepend it to the rest before the usual
    /// key checks.
    /// </summary>
    internal static NativeRuleExpressionValue Record(
        KeyValuePair<string, NativeRuleExpressionValue> first,
        params KeyValuePair<string, NativeRuleExpressionValue>[] rest) =>
        Record(new[] { first }.Concat(rest ?? throw Invalid()));
    internal static NativeRuleExpressionValue Record(
        (string Name, NativeRuleExpressionValue Value) first,
        params (string Name, NativeRuleExpressionValue Value)[] rest) =>
        Record(new[] { first }.Concat(rest ?? throw Invalid())
            .Select(field => new KeyValuePair<string, NativeRuleExpressionValue>(field.Name, field.Value)));
    /// <summary>
    /// Single shared instance for the Null kind.
    /// </summary>
    internal static NativeRuleExpressionValue Null { get; } = new(NativeRuleExpressionValueKind.Null);
    internal static InvalidDataException Invalid() => new("rule_expression_context_invalid");
}

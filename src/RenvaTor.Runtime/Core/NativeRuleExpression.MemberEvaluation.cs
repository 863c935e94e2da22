/*
 * Evaluates quantified member predicates over collections, along with signal and table-cell
 * lookups, inside a rule expression evaluation. A member expression is turned into syntax, then
 * bound to a source collection: each referenced field becomes a column with one entry per item,
 * and string values are indexed into per-string row bitsets. Each row's property reads are
 * type-checked before the predicate runs, and the per-row results are folded into the quantifier's
 * answer. The outcome is stored as a witness holding the value, status and reads, so an identical
 * expression over the same source can replay it instead of running again. Every step calls Charge,
 * with costs that grow with string lengths and row counts.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    private sealed partial class Evaluation
    {
        /// <summary>
        /// Signal entries accept four identity key names, while lookup rows accept only the first
        /// two of them.
        /// </summary>
        private static readonly string[] SignalIdentityFields =
        {
            "id", "elementId", "mastId", "nodeId",
        };

        private static readonly string[] LookupIdentityFields =
        {
            "id", "elementId",
        };
        /// <summary>
        /// Case-insensitive, so a member string index treats "Red" and "RED" as one key.
        /// </summary>
        private static readonly StringComparer ValueStringComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Lets a type error be raised where a string result is expected; the null is returned only
        /// if TypeError itself returns.
        /// </summary>
        private string TypeErrorText()
        {
            TypeError();
            return null!;
        }

        /// <summary>
        /// Resolves a signal aspect name to a speed step through the configured signal speed table,
        /// using the aspect string as the row key.
        /// </summary>
        private NativeRuleExpressionValue SignalToStep(NativeRuleExpressionValue aspectValue)
        {
            if (aspectValue.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var key = aspectValue.StringValue;
            // The cost grows with the key length, so long aspect names cost more than short ones.
            Charge(key.Length + 1);
            var column = context.SignalSpeedColumn;
            // Without a table id or column the lookup is still recorded as a miss, carrying the
            // digest, before Missing is returned.
            if (!context.SignalSpeedTableId.HasValue || string.IsNullOrEmpty(column))
            {
                Record("signal_to_step", key, false, null, TableDigest());
                return Missing();
            }

            return LookupCell("signal_to_step", context.SignalSpeedTableId.Value, key, column, true);
        }

        private NativeRuleExpressionValue LookupCell(
            string property,
            Guid tableId,
            string rowKey,
            string column,
            bool requireSpeedStep)
        {
            // The qualified key uses the hyphenated Guid form, for example "<guid>/RED/speed", and
            // is what gets recorded for both hits and misses.
            var qualified = tableId.ToString("D") + "/" + rowKey + "/" + column;
            var digest = TableDigest();
            if (!context.Tables.TryLookup(tableId, rowKey, column, out var value))
            {
                Record(property, qualified, false, null, digest);
                return Missing();
            }

            // The hit is recorded before the speed step check, so a value later rejected as a type
            // error still appears among the reads.
            Record(property, qualified, true, value, digest);
            if (requireSpeedStep)
            {
                // A speed step must be a whole, non-negative number no greater than
                // MaximumListItems. For example 3 and 3.0 pass, because decimal equality ignores
                // trailing zeros, while 2.5 and -1 fail.
                if (value.Kind != NativeRuleExpressionValueKind.Number
                    || value.NumberValue != decimal.Truncate(value.NumberValue)
                    || value.NumberValue < decimal.Zero
                    || value.NumberValue > MaximumListItems)
                {
                    TypeError();
                    return NativeRuleExpressionValue.Null;
                }
            }

            return value;
        }

        /// <summary>
        /// The digest identifies the table source behind a lookup; when no source is present the
        /// reads carry null.
        /// </summary>
        private string? TableDigest()
        {
            return context.Tables.SourcePresent
                ? context.Tables.SourceSha256
                : null;
        }

        /// <summary>
        /// Finds the signal whose protected block equals the train's current block, reading both
        /// values under their two field names.
        /// </summary>
        private NativeRuleExpressionValue ProtectingSignal(NativeRuleExpressionValue train)
        {
            var currentBlock = Field(train, "current_block_id", "currentBlock");
            var collection = CollectionInput("signals");
            if (collection is null)
            {
                return NativeRuleExpressionValue.Null;
            }

            var result = NativeRuleExpressionValue.Null;
            foreach (var signal in collection.Items)
            {
                Charge(1);
                var protectedBlock = Field(signal, "protecting_block_id", "protectsBlock");
                var protects = SameText(protectedBlock, currentBlock);
                // When a signal carries both keys, a match on the legacy protectsBlock value also
                // counts, so either key can make the signal protect the block.
                if (signal.Fields.TryGetValue("protecting_block_id", out _)
                    && signal.Fields.TryGetValue("protectsBlock", out var legacyField))
                {
                    protects |= SameText(legacyField, currentBlock);
                }
                if (protects)
                {
                    // When strict is set, every signal is scanned and a second match fails as
                    // ambiguous. Otherwise the first match wins and the loop stops.
                    if (result.Kind != NativeRuleExpressionValueKind.Null && strict)
                    {
                        Fail(NativeRuleExpressionStatus.Error, "rule_expression_identity_ambiguous");
                    }
                    else
                    {
                        result = signal;
                    }

                    if (!strict)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The syntax plan comes from budget, which is given a factory that prepares the member
        /// expression from the node's second child using the iterator name. A null Root means no
        /// member plan could be made, and the method then returns false.
        /// </summary>
        private bool TryMemberPlan(Node collection, string iterator, out MemberSyntaxNode? syntax)
        {
            Charge(1);
            syntax = budget.MemberSyntax(collection, () => new MemberSyntaxPlan(
                PrepareMember(collection.Children[1], iterator, Charge)), Charge).Root;
            return syntax is not null;
        }

        /// <summary>
        /// Binds member syntax to one source collection by recursion. Property leaves become
        /// columns, equality nodes get the row bitset for their literal, and every other node binds
        /// its children.
        /// </summary>
        private BoundMember BindMember(MemberSyntaxNode syntax, NativeRuleExpressionValue source)
        {
            Charge(1);
            if (syntax.Operation == MemberOperation.Property)
            {
                Charge(syntax.Field.Length + 1);
                // Each column holds one MemberValue per source item, in item order, so a row index
                // means the same item in every column.
                var column = budget.MemberColumn(source, syntax.Field, () => ProjectMember(source, syntax.Field));
                return new BoundMember(
                    syntax.Operation,
                    syntax.Path,
                    column,
                    null,
                    null,
                    null,
                    default,
                    false);
            }
            if (syntax.Operation == MemberOperation.Equal)
            {
                // The left side of an equality is bound first and its Column is used directly, so
                // it is expected to be a property leaf.
                var property = BindMember(syntax.Left!, source);
                Charge(1);
                // The string index for a column is cached by budget, so repeated equality tests on
                // the same property build it only once.
                var index = budget.MemberStrings(property.Column!, () => IndexMemberStrings(property.Column!));
                // The literal's string text is the key into the case-insensitive index. A literal
                // that matches no row yields an empty array, and every row then tests false.
                Charge(2 * syntax.Literal!.StringValue.Length + 1);
                var rows = index.Rows.GetValueOrDefault(syntax.Literal.StringValue, ImmutableArray<ulong>.Empty);
                return new BoundMember(
                    syntax.Operation,
                    null,
                    null,
                    syntax.Literal,
                    property,
                    null,
                    rows,
                    syntax.LiteralFirst);
            }
            return new BoundMember(
                syntax.Operation,
                null,
                null,
                syntax.Literal,
                syntax.Left is null ? null : BindMember(syntax.Left, source),
                syntax.Right is null ? null : BindMember(syntax.Right, source),
                default,
                false);
        }

        /// <summary>
        /// Projects one field across all items. The Present flag keeps an absent field apart from a
        /// field that holds a null value.
        /// </summary>
        private MemberColumn ProjectMember(NativeRuleExpressionValue source, string field)
        {
            var builder = ImmutableArray.CreateBuilder<MemberValue>(source.Items.Length);
            foreach (var item in source.Items)
            {
                Charge(field.Length + 2);
                var present = TryDirectMember(item, field, out var value);
                builder.Add(new MemberValue(value, present));
            }

            return new MemberColumn(builder.ToImmutable());
        }

        private MemberStringIndex IndexMemberStrings(MemberColumn column)
        {
            // One ulong holds the flags for 64 rows, so the word count rounds up. For example 130
            // values need (130+63)/64 = 3 words.
            var entryCount = (column.Values.Length + 63) / 64;
            var rows = new Dictionary<string, ulong[]>(ValueStringComparer);
            for (var index = 0; index < column.Values.Length; index++)
            {
                Charge(1);
                var value = column.Values[index].Value;
                // Non-string values get no bits. Equality on those rows goes through Compare
                // rather than this index.
                if (value.Kind != NativeRuleExpressionValueKind.String)
                {
                    continue;
                }

                Charge(3 * value.StringValue.Length + 3);
                // Strings that differ only in case share one bitset, and the first spelling seen
                // becomes the key.
                if (!rows.TryGetValue(value.StringValue, out var bits))
                {
                    Charge(entryCount + 1);
                    bits = new ulong[entryCount];
                    rows.Add(value.StringValue, bits);
                }
                // Sets the bit for this row. Index 70 sets bit 70 % 64 = 6 in word 70 / 64 = 1.
                bits[index / 64] |= 1UL << (index % 64);
            }

            // The final charge covers every key's length plus its bitset words, for building the
            // frozen copy.
            Charge(1 + rows.Sum(row => row.Key.Length + 1 + row.Value.Length));
            return new MemberStringIndex(rows.ToFrozenDictionary(
                row => row.Key,
                row => row.Value.ToImmutableArray(),
                ValueStringComparer));
        }

        /// <summary>
        /// The record flag decides whether the read is logged. The validation pass reads with
        /// false, and only EvaluateMember logs reads.
        /// </summary>
        private NativeRuleExpressionValue ReadMember(BoundMember member, int index, bool record)
        {
            var value = member.Column!.Values[index];
            return value.Present
                ? Available(member.Path!, value.Value, record)
                : Unavailable(member.Path!, record);
        }

        /// <summary>
        /// Collects each property leaf together with the value kind it must hold. Operands of Not,
        /// And and Or must be Boolean, an equality's property may be any kind, and constants add no
        /// check.
        /// </summary>
        private void PrepareMemberChecks(
            BoundMember member,
            NativeRuleExpressionValueKind? expected,
            ImmutableArray<MemberValidation>.Builder checks)
        {
            Charge(1);
            switch (member.Operation)
            {
                case MemberOperation.Property:
                    checks.Add(new MemberValidation(member, expected));
                    break;
                case MemberOperation.Equal:
                    PrepareMemberChecks(member.Left!, null, checks);
                    break;
                case MemberOperation.Not:
                    PrepareMemberChecks(member.Left!, NativeRuleExpressionValueKind.Boolean, checks);
                    break;
                case MemberOperation.And:
                case MemberOperation.Or:
                    PrepareMemberChecks(member.Left!, NativeRuleExpressionValueKind.Boolean, checks);
                    PrepareMemberChecks(member.Right!, NativeRuleExpressionValueKind.Boolean, checks);
                    break;
            }
        }

        /// <summary>
        /// Evaluates the bound tree for one row. Both sides of And and Or are always evaluated, so
        /// every property read in the tree is recorded.
        /// </summary>
        private NativeRuleExpressionValue EvaluateMember(BoundMember member, int index)
        {
            Charge(1);
            switch (member.Operation)
            {
                case MemberOperation.Property:
                    return ReadMember(member, index, true);
                case MemberOperation.Constant:
                    return member.Literal!;
                case MemberOperation.Equal:
                {
                    var value = EvaluateMember(member.Left!, index);
                    // A string value is answered from the precomputed bitset, which makes string
                    // equality case-insensitive. Any other kind goes to Compare with the operands
                    // kept in their written order.
                    if (value.Kind == NativeRuleExpressionValueKind.String)
                    {
                        return NativeRuleExpressionValue.Boolean(
                            !member.EqualRows.IsDefaultOrEmpty
                            && (member.EqualRows[index / 64] & (1UL << (index % 64))) != 0);
                    }
                    return member.LiteralFirst ? Compare("==", member.Literal!, value) : Compare("==", value, member.Literal!);
                }
                case MemberOperation.Not:
                    return NativeRuleExpressionValue.Boolean(!Bool(EvaluateMember(member.Left!, index)));
                default:
                {
                    var left = Bool(EvaluateMember(member.Left!, index));
                    var right = Bool(EvaluateMember(member.Right!, index));
                    return NativeRuleExpressionValue.Boolean(member.Operation == MemberOperation.And
                        ? left && right
                        : left || right);
                }
            }
        }

        /// <summary>
        /// Every row is evaluated, with no early exit. ANY returns whether some row was true, ALL
        /// whether no row was false, and any other operation whether no row was true. With no rows,
        /// ANY gives false and the other two give true.
        /// </summary>
        private NativeRuleExpressionValue EvaluateMemberPlan(
            BoundMemberPlan plan, NativeRuleExpressionValue source, string operation)
        {
            var sawTrue = false;
            var sawFalse = false;
            for (var rowIndex = 0; rowIndex < source.Items.Length; rowIndex++)
            {
                Charge(1);
                foreach (var validation in plan.Checks)
                {
                    Charge(1);
                    var value = ReadMember(validation.Member, rowIndex, false);
                    // Type checks run on every row before that row is evaluated, so a wrongly
                    // typed property fails even where the result would not depend on it.
                    if (validation.Expected is { } expected && value.Kind != expected)
                    {
                        TypeError();
                    }
                }

                var observed = Bool(EvaluateMember(plan.Root, rowIndex));
                sawTrue |= observed;
                sawFalse |= !observed;
            }

            return NativeRuleExpressionValue.Boolean(operation == "ANY"
                ? sawTrue
                : operation == "ALL" ? !sawFalse : !sawTrue);
        }

        /// <summary>
        /// The witness key combines the collection text, the source path from the first child and
        /// the syntax hash. On a hash match, the full text and syntax comparisons confirm that the
        /// stored witness really is the same expression.
        /// </summary>
        private NativeRuleExpressionValue EvaluateMemberWitness(
            Node collectionNode,
            MemberSyntaxNode syntax,
            NativeRuleExpressionValue source,
            string operation)
        {
            var collection = collectionNode.Text;
            var sourcePath = collectionNode.Children[0].Text;
            Charge(collection.Length + sourcePath.Length + 2);
            var identity = HashCode.Combine(
                collection.GetHashCode(StringComparison.Ordinal),
                sourcePath.GetHashCode(StringComparison.Ordinal),
                syntax.IdentityHash);
            var witness = budget.MemberWitness(
                source,
                identity,
                existing => SameMemberText(collection, existing.Collection)
                    && SameMemberText(sourcePath, existing.SourcePath)
                    && SameMemberSyntax(syntax, existing.Syntax),
                () => CaptureMemberWitness(collection, sourcePath, syntax, source, operation),
                out var reused);
            // A reused witness replays its stored failure, read count and reads into this
            // evaluation. A freshly captured one already ran here, so nothing is replayed for it.
            if (reused)
            {
                // At most 16 reads are kept in total. For example, with 10 reads already kept and
                // 12 in the witness, only 6 are appended.
                var replayedReads = Math.Min(16 - reads.Count, witness.Reads.Length);
                Charge(replayedReads + 2);
                if (witness.Status is not NativeRuleExpressionStatus.Ok)
                {
                    Fail(witness.Status, witness.Reason);
                }

                readCount = checked(readCount + witness.ReadCount);
                for (var index = 0; index < replayedReads; index++)
                {
                    reads.Add(witness.Reads[index]);
                }
            }
            return witness.Value;
        }

        /// <summary>
        /// Runs the member evaluation under a fresh ledger that starts at the current read count.
        /// The previous ledger is restored in finally, even on failure, so nested captures each
        /// keep their own ledger.
        /// </summary>
        private MemberWitness CaptureMemberWitness(
            string collection,
            string sourcePath,
            MemberSyntaxNode syntax,
            NativeRuleExpressionValue source,
            string operation)
        {
            var ledger = new MemberWitnessLedger(readCount);
            var previousLedger = memberWitnessLedger;
            memberWitnessLedger = ledger;
            try
            {
                Charge(source.Items.Length + 1);
                var member = BindMember(syntax, source);
                var checks = ImmutableArray.CreateBuilder<MemberValidation>();
                // The root itself must yield a Boolean, so a bare property used as the predicate
                // gets a Boolean check.
                PrepareMemberChecks(member, NativeRuleExpressionValueKind.Boolean, checks);
                var value = EvaluateMemberPlan(new BoundMemberPlan(member, checks.ToImmutable()), source, operation);
                Charge(ledger.Reads.Count + 2);
                // The witness read count is the difference between readCount now and at the start
                // of the ledger, which is how many reads this capture added.
                return new MemberWitness(
                    collection,
                    sourcePath,
                    syntax,
                    value,
                    ledger.Status,
                    ledger.Reason,
                    checked(readCount - ledger.StartedCount),
                    ledger.Reads.ToImmutableArray());
            }
            finally
            {
                memberWitnessLedger = previousLedger;
            }
        }

        /// <summary>
        /// Compares two syntax trees by structure, treating equal trees built as separate objects
        /// as the same.
        /// </summary>
        private bool SameMemberSyntax(MemberSyntaxNode left, MemberSyntaxNode right)
        {
            Charge(1);
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left.Operation != right.Operation
                || left.LiteralFirst != right.LiteralFirst
                || !SameMemberText(left.Path, right.Path)
                || !SameMemberText(left.Field, right.Field)
                || left.Literal?.Kind != right.Literal?.Kind)
            {
                return false;
            }
            // Literals are compared by their own kind: strings ordinally and case-sensitively,
            // numbers as decimals, and any other kind by its Boolean value.
            if (left.Literal is { } leftLiteral)
            {
                if (leftLiteral.Kind == NativeRuleExpressionValueKind.String)
                {
                    if (!SameMemberText(leftLiteral.StringValue, right.Literal!.StringValue))
                    {
                        return false;
                    }
                }
                else if (leftLiteral.Kind == NativeRuleExpressionValueKind.Number)
                {
                    if (leftLiteral.NumberValue != right.Literal!.NumberValue)
                    {
                        return false;
                    }
                }
                else if (leftLiteral.BooleanValue != right.Literal!.BooleanValue)
                {
                    return false;
                }
            }

            // Child trees must both be null or must both match by recursion.
            return (left.Left is null
                   ? right.Left is null
                   : right.Left is not null && SameMemberSyntax(left.Left, right.Left))
                && (left.Right is null
                    ? right.Right is null
                    : right.Right is not null && SameMemberSyntax(left.Right, right.Right));
        }

        /// <summary>
        /// Compares two strings ordinally. The length-based cost is charged only when a full
        /// comparison actually happens, so identical references and different lengths stay cheap.
        /// </summary>
        private bool SameMemberText(string left, string right)
        {
            Charge(1);
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left is null || right is null || left.Length != right.Length)
            {
                return false;
            }
            Charge(left.Length + 1);
            return left.Equals(right, StringComparison.Ordinal);
        }
        private readonly record struct LookupIdentity(Guid? GuidValue, string Text)
        {
            /// <summary>
            /// A Guid hashes as four 32-bit words, so its width is 4, while text costs its length.
            /// </summary>
            internal int HashWidth => GuidValue.HasValue ? 4 : Text.Length;
        }

        private sealed class LookupIdentityComparer : IEqualityComparer<LookupIdentity>
        {
            internal static readonly LookupIdentityComparer Instance = new();

            /// <summary>
            /// A Guid identity never equals a text identity. Text identities match
            /// case-insensitively.
            /// </summary>
            public bool Equals(LookupIdentity left, LookupIdentity right)
            {
                return left.GuidValue is { } leftGuid
                    ? right.GuidValue is { } rightGuid && leftGuid == rightGuid
                    : right.GuidValue is null && StringComparer.OrdinalIgnoreCase.Equals(left.Text, right.Text);
            }

            public int GetHashCode(LookupIdentity value)
            {
                if (value.GuidValue is not { } guid)
                {
                    return StringComparer.OrdinalIgnoreCase.GetHashCode(value.Text);
                }

                return FullGuidHash(guid);
            }

            /// <summary>
            /// Reads the Guid's 16 bytes as four little-endian ints and combines them, so every
            /// byte affects the hash.
            /// </summary>
            private static int FullGuidHash(Guid id)
            {
                Span<byte> bytes = stackalloc byte[16];
                id.TryWriteBytes(bytes);
                return HashCode.Combine(
                    BinaryPrimitives.ReadInt32LittleEndian(bytes),
                    BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]),
                    BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]),
                    BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]));
            }
        }

        private sealed record ImmutableLookupIndex(
            FrozenDictionary<LookupIdentity, IndexedLookupMatch> Rows);

        /// <summary>
        /// Pairs the matched row with a flag marking that more than one row held the same identity.
        /// </summary>
        private readonly record struct IndexedLookupMatch(
            NativeRuleExpressionValue Row,
            bool Ambiguous);
    }
}

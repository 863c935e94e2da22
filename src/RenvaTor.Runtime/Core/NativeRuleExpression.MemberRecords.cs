/*
 * Nested record types describe how member expressions are bound and evaluated: per-row value
 * columns, string-keyed row indexes, bound expression trees with validation checks, and witness
 * data with read lists.
 */
using RenvaTor.Runtime;
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
	private sealed partial class Evaluation
	{
		/// <summary>
		/// Present tells a missing member apart from one that has a Value; a default instance has
		/// Present false.
		/// </summary>
		private readonly record struct MemberValue(NativeRuleExpressionValue Value, bool Present);

		private sealed record MemberColumn(ImmutableArray<MemberValue> Values);

		private sealed record MemberStringIndex(FrozenDictionary<string, ImmutableArray<ulong>> Rows);

		/// <summary>
		/// Left and Right make BoundMember recursive, so a bound expression forms a tree; EqualRows
		/// defaults to a default ImmutableArray, not an empty one.
		/// </summary>
		private sealed record BoundMember(
			MemberOperation Operation,
			string? Path = null,
			MemberColumn? Column = null,
			NativeRuleExpressionValue? Literal = null,
			BoundMember? Left = null,
			BoundMember? Right = null,
			ImmutableArray<ulong> EqualRows = default,
			bool LiteralFirst = false);

		private readonly record struct MemberValidation(
			BoundMember Member,
			NativeRuleExpressionValueKind? Expected);

		private sealed record BoundMemberPlan(
			BoundMember Root,
			ImmutableArray<MemberValidation> Checks);

		/// <summary>
		/// StartedCount is fixed when the ledger is built, while Reads, Status and Reason stay
		/// mutable and can be filled in afterwards.
		/// </summary>
		private sealed class MemberWitnessLedger(int startedCount)
		{
			internal int StartedCount { get; } = startedCount;
			internal List<NativeRuleExpressionRead> Reads { get; } = [];
			internal NativeRuleExpressionStatus Status;
			internal string? Reason;
		}

		private sealed partial record MemberWitness(
			string Collection,
			string SourcePath,
			MemberSyntaxNode Syntax,
			NativeRuleExpressionValue Value,
			NativeRuleExpressionStatus Status,
			string? Reason,
			int ReadCount,
			ImmutableArray<NativeRuleExpressionRead> Reads);
	}
}

/*
 * Provides a per-rule work allowance and a memoization store that several allowances can share.
 * Each budget counts down an atomic remaining total through Charge. Its cache calls forward to a
 * NativeRuleEvaluationCaches whose dictionaries are all guarded by one lock. RuleWork sizes an
 * allowance from the node count of an evidence world. ForRule pairs that size with an existing
 * cache, so rules over the same world reuse indexes, member syntax, columns and witnesses while
 * each spends its own steps.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Generic;
using System.Threading;

internal sealed class NativeRuleEvaluationCaches
{
    /// <summary>
    /// Single monitor for every dictionary below; because Monitor is reentrant, MemberSyntax can
    /// call MemberData while already holding it.
    /// </summary>
    private readonly object lookupGate = new();
    private readonly Dictionary<(NativeRuleExpressionValue Source, bool SignalAliases), object> lookupIndexes = [];
    /// <summary>
    /// Set at most once: AttachMemberPreparation keeps the first dictionary it receives and ignores
    /// later ones.
    /// </summary>
    private IReadOnlyDictionary<object, object>? preparedMemberSyntax;
    /// <summary>
    /// Keyed by node identity, so two equal-looking nodes get separate entries.
    /// </summary>
    private readonly Dictionary<object, object> memberSyntax =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The tuple key compares the source by reference, because the value class does not override
    /// equality, and compares the field name ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<(NativeRuleExpressionValue Source, string Field), object> memberColumns = [];
    private readonly Dictionary<object, object> memberStrings =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Witnesses whose hashes collide share a bucket and are told apart only by the caller's
    /// matches predicate.
    /// </summary>
    private readonly Dictionary<(NativeRuleExpressionValue Source, int Hash), List<object>> memberWitnesses = [];

    internal T LookupIndex<T>(
        NativeRuleExpressionValue source,
        bool signalAliases,
        Func<T> create)
        where T : class
    {
        // create runs inside the lock, so concurrent callers wait instead of building duplicates,
        // and a create that throws leaves nothing cached.
        lock (lookupGate)
        {
            var key = (source, signalAliases);
            if (lookupIndexes.TryGetValue(key, out var value))
                return (T)value;
            var index = create();
            lookupIndexes.Add(key, index);
            return index;
        }
    }

    internal void AttachMemberPreparation(IReadOnlyDictionary<object, object> prepared)
    {
        lock (lookupGate)
            preparedMemberSyntax ??= prepared;
    }

    internal T MemberSyntax<T>(
        object node,
        Func<T> create,
        Action<int> charge)
        where T : class
    {
        lock (lookupGate)
        {
            if (preparedMemberSyntax is not null)
            {
                // Once a preparation is attached, every lookup costs one step through the caller's
                // callback, whether or not the node is found; before that, lookups charge nothing.
                charge(1);
                if (preparedMemberSyntax.TryGetValue(node, out var prepared))
                    return (T)prepared;
            }
            // Nodes missing from the preparation fall back to the lazily filled identity cache.
            return MemberData(memberSyntax, node, create);
        }
    }

    internal T MemberStrings<T>(object column, Func<T> create)
        where T : class
    {
        return MemberData(memberStrings, column, create);
    }

    internal T MemberColumn<T>(NativeRuleExpressionValue source, string field, Func<T> create)
        where T : class
    {
        return MemberData(memberColumns, (source, field), create);
    }

    private T MemberData<TKey, T>(
        Dictionary<TKey, object> cache,
        TKey key,
        Func<T> create)
        where T : class
    {
        lock (lookupGate)
        {
            if (cache.TryGetValue(key, out var stored))
                return (T)stored;
            var value = create();
            cache.Add(key, value);
            return value;
        }
    }

    internal T MemberWitness<T>(
        NativeRuleExpressionValue source,
        int hash,
        Func<T, bool> matches,
        Func<T> create,
        out bool reused)
        where T : class
    {
        lock (lookupGate)
        {
            var key = (source, hash);
            // Returns the first stored witness the predicate accepts, in insertion order, and sets
            // reused so the caller can tell a hit from a fresh build.
            if (memberWitnesses.TryGetValue(key, out var bucket))
                foreach (object stored in bucket)
                    if (matches((T)stored))
                    {
                        reused = true;
                        return (T)stored;
                    }

            var value = create();
            // Creates the bucket only when the key was absent; an existing bucket just gets the
            // new witness appended.
            bucket ??= memberWitnesses[key] = [];
            bucket.Add(value);
            reused = false;
            return value;
        }
    }
}

/// <summary>
/// Remaining starts at the limit and only decreases, while Caches may be shared with other budgets
/// created through ForRule.
/// </summary>
internal sealed class NativeRuleEvaluationBudget
{
    internal const int MaximumWork = 1_000_000;
    internal const int WorkPerWorldNode = 64;
    private int remaining;

    internal int Limit { get; }
    /// <summary>
    /// Reads the atomic counter, so it reflects concurrent charges; after a failed charge it equals
    /// Limit.
    /// </summary>
    internal int Used => Limit - Volatile.Read(ref remaining);
    internal NativeRuleEvaluationCaches Caches { get; }

    /// <summary>
    /// Builds a private cache and caps work at MaximumWork; the chained constructor runs first, so
    /// work below 1 is rejected before the cap is checked.
    /// </summary>
    internal NativeRuleEvaluationBudget(int work = MaximumWork)
        : this(work, new())
    {
        if (work > MaximumWork)
            throw new ArgumentOutOfRangeException(nameof(work));
    }

    /// <summary>
    /// ForRule reaches this constructor directly and so applies only the lower bound, which lets a
    /// shared-cache budget take values up to int.MaxValue, such as those RuleWork returns.
    /// </summary>
    private NativeRuleEvaluationBudget(int work, NativeRuleEvaluationCaches caches)
    {
        if (work < 1) throw new ArgumentOutOfRangeException(nameof(work));
        ArgumentNullException.ThrowIfNull(caches);
        Limit = remaining = work;
        Caches = caches;
    }

    /// <summary>
    /// Creates one fresh step allowance for a rule from a transaction-local
    /// memoization domain. The caller must construct these rule budgets
    /// sequentially; concurrent cache fills remain internally gated.
    /// </summary>
    internal static NativeRuleEvaluationBudget ForRule(
        NativeRuleEvaluationCaches caches,
        int work) => new(work, caches);

    /// <summary>
    /// Derives a rule-local execution ceiling from Core's already-owned
    /// materialized evidence world. Unbounded source statistics are retained as
    /// an unrunnable ceiling so oversized proof cannot become finite by first
    /// being accepted during context construction.
    /// </summary>
    internal static int RuleWork(NativeRuleExpressionContext? world)
    {
        // Without a world, a rule gets the default one million steps.
        if (world is null) return MaximumWork;
        var nodes = world.Roots.NodeCount;
        // 33,554,431 is the largest count whose product with 64 still fits an int (33,554,431 × 64
        // = 2,147,483,584). For example, 10 nodes give 640 steps, 0 nodes give 1, and an unknown
        // or larger count gives int.MaxValue.
        return nodes is { } known && known <= 33_554_431
            ? checked((int)Math.Max(1, known * WorkPerWorldNode))
            : int.MaxValue;
    }

    internal T LookupIndex<T>(
        NativeRuleExpressionValue source,
        bool signalAliases,
        Func<T> create)
        where T : class => Caches.LookupIndex(source, signalAliases, create);

    internal void AttachMemberPreparation(IReadOnlyDictionary<object, object> prepared)
    {
        // Attaching costs one step on this budget, on top of any per-lookup charges MemberSyntax
        // later makes through its callback.
        Charge();
        Caches.AttachMemberPreparation(prepared);
    }

    internal T MemberSyntax<T>(object node, Func<T> create, Action<int> charge)
        where T : class => Caches.MemberSyntax(node, create, charge);

    internal T MemberStrings<T>(object column, Func<T> create)
        where T : class => Caches.MemberStrings(column, create);

    internal T MemberColumn<T>(
        NativeRuleExpressionValue source,
        string field,
        Func<T> create)
        where T : class => Caches.MemberColumn(source, field, create);

    internal T MemberWitness<T>(
        NativeRuleExpressionValue source,
        int hash,
        Func<T, bool> matches,
        Func<T> create,
        out bool reused)
        where T : class
        => Caches.MemberWitness(source, hash, matches, create, out reused);

    /// <summary>Consumes interpreter steps supplied by AST or memoized witness traversal.</summary>
    internal bool Charge(int amount = 1)
    {
        if (amount < 1) throw new ArgumentOutOfRangeException(nameof(amount));
        // Compare-and-swap loop: losing a race rereads remaining and retries.
        while (true)
        {
            var observed = Volatile.Read(ref remaining);
            // Overdrawing drains the budget to zero and fails, so every later charge also fails.
            // With 5 left, Charge(7) returns false and leaves 0, whereas Charge(5) succeeds and
            // leaves 0, after which Charge(1) fails.
            if (amount > observed)
            {
                if (Interlocked.CompareExchange(ref remaining, 0, observed) != observed)
                    continue;
                return false;
            }
            if (Interlocked.CompareExchange(ref remaining, observed - amount, observed) == observed)
                return true;
        }
    }
}

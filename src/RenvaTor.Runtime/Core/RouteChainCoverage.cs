/*
 * Computes the set of hop values that can lie on a chain from an entrance mast to an exit mast
 * whose hops together touch every route block. Cover checks its arguments and hands the work to
 * Search. Search explores states made of a mast plus a bit mask of the blocks covered so far,
 * breadth first. It asks the callback for each expanded mast's hops once and groups them into
 * classes by destination and mask. A backward pass from the goal state keeps only the transitions
 * that can still reach it, and a mast-level cycle check decides whether those transitions are the
 * answer or whether a depth-first walk must enumerate mast-simple chains. All steps draw on one
 * shared work counter, and running out, or the callback giving a reason, ends with an unresolved,
 * empty result.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// Derives the hops that lie on some chain from the entrance mast to the
/// exit mast which covers every route block, within an optional work
/// budget. Simple chains are only enumerated when the relevant masts form
/// a cycle.
/// </summary>
internal static class RouteChainCoverage
{
    /// <summary>
    /// Reason string put in a Result when the work budget is exhausted or non-positive; Run
    /// compares against it to decide whether a mast id accompanies the reason.
    /// </summary>
    internal const string WorkLimit = "route_chain_work_limit";

    /// <summary>
    /// Entry point: a null maximumWork means no budget, a positive one caps the total charged work,
    /// and zero or a negative value returns an unresolved WorkLimit result at once without calling
    /// the callback.
    /// </summary>
    internal static Result<T> Cover<T>(
        Guid entrance,
        Guid exit,
        IReadOnlySet<Guid> routeBlocks,
        Func<Guid, Outgoing<T>> outgoing,
        long? maximumWork,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(routeBlocks);
        ArgumentNullException.ThrowIfNull(outgoing);
        cancellationToken.ThrowIfCancellationRequested();
        return maximumWork is <= 0
            ? new Result<T>(new HashSet<T>(), WorkLimit, null)
            : new Search<T>(
                entrance,
                exit,
                routeBlocks,
                outgoing,
                maximumWork,
                cancellationToken).Run();
    }

    /// <summary>
    /// One outgoing edge as reported by the callback: the mast it leads to, the route blocks it
    /// passes, and the caller's value that is reported back when the edge is covered.
    /// </summary>
    internal readonly record struct Hop<T>(
        Guid Destination,
        IReadOnlyCollection<Guid> Blocks,
        T Value);

    /// <summary>
    /// Hops of one mast; a non-null UnresolvedReason makes the whole search stop and report that
    /// reason together with the mast.
    /// </summary>
    internal readonly record struct Outgoing<T>(
        IReadOnlyList<Hop<T>> Hops,
        string? UnresolvedReason = null);

    /// <summary>
    /// Outcome of a search; Covered is empty whenever UnresolvedReason is set, and UnresolvedMastId
    /// is only filled when the callback rejected a mast.
    /// </summary>
    internal sealed record Result<T>(
        IReadOnlySet<T> Covered,
        string? UnresolvedReason,
        Guid? UnresolvedMastId)
    {
        internal bool Resolved => UnresolvedReason is null;
    }

    /// <summary>
    /// Groups every hop from one mast that shares a destination and block mask, so the search adds
    /// one transition per group while Members keeps all of the group's values.
    /// </summary>
    private sealed class HopClass<T>(int id, Guid destination, BlockMask mask)
    {
        internal int Id { get; } = id;
        internal Guid Destination { get; } = destination;
        internal BlockMask Mask { get; } = mask;
        internal List<T> Members { get; } = [];
    }

    /// <summary>
    /// Product-graph node: the same mast reached with different covered blocks is a different
    /// state, which is what lets a chain pass a mast's neighbourhood again with more blocks.
    /// </summary>
    private readonly record struct State(Guid Mast, BlockMask Mask);

    /// <summary>
    /// Edge between two interned state ids, carrying the hop class that produced it.
    /// </summary>
    private readonly record struct Transition<T>(
        int From,
        int To,
        HopClass<T> Class);

    /// <summary>
    /// Holds all mutable search state for one Cover call; Run is meant to be called once, as the
    /// collections are never reset.
    /// </summary>
    private sealed class Search<T>(
        Guid entrance,
        Guid exit,
        IReadOnlySet<Guid> routeBlocks,
        Func<Guid, Outgoing<T>> outgoing,
        long? maximumWork,
        CancellationToken cancellationToken)
    {
        /// <summary>
        /// Bit position of each route block, assigned in sorted Guid order so every mask of this
        /// search uses the same layout.
        /// </summary>
        private readonly Dictionary<Guid, int> blockIndex = Index(
            routeBlocks,
            cancellationToken);

        /// <summary>
        /// Per-mast cache of grouped hops, so the callback is asked at most once per mast even when
        /// that mast appears in many states.
        /// </summary>
        private readonly Dictionary<Guid, List<HopClass<T>>> classes = [];

        /// <summary>
        /// Maps a state to its position in states; BlockMask's value equality makes equal masks
        /// from different arrays land on the same id.
        /// </summary>
        private readonly Dictionary<State, int> stateIds = [];

        private readonly List<State> states = [];

        /// <summary>
        /// Every expanded transition in creation order; the reverse lists and the relevance filter
        /// refer to it by index.
        /// </summary>
        private readonly List<Transition<T>> transitions = [];

        private int classCount;

        /// <summary>
        /// Total work charged so far across interning, hop grouping, the backward pass and chain
        /// enumeration.
        /// </summary>
        private long work;

        private static Dictionary<Guid, int> Index(
            IReadOnlySet<Guid> blocks,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Dictionary<Guid, int> result = new();

            // Sorting makes the bit layout independent of the set's enumeration order; a duplicate
            // would make Add throw, which a set cannot contain.
            foreach (Guid block in Checked().Order())
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(block, result.Count);
            }

            return result;

            IEnumerable<Guid> Checked()
            {
                foreach (Guid block in blocks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return block;
                }
            }
        }

        /// <summary>
        /// Tries to spend count units from the budget; on failure work stays unchanged and the
        /// caller turns the false into a WorkLimit result.
        /// </summary>
        private bool Charge(long count)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (maximumWork is not { } maximum)
            {
                return true;
            }

            // Comparing against the remaining budget instead of adding first avoids long overflow;
            // with maximum 10 and work 8, a count of 3 fails and work stays 8.
            if (count > maximum - work)
            {
                return false;
            }

            work += count;
            return true;
        }

        /// <summary>
        /// Runs three phases in order: forward expansion of reachable states, backward marking of
        /// states that reach the goal, and selection of covered classes.
        /// </summary>
        internal Result<T> Run()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Target mask with a bit set for each route block; with no route blocks it equals the
            // empty mask, so the entry state itself is the goal when entrance equals exit.
            BlockMask allRouteBlocks = BlockMask.Full(
                blockIndex.Count,
                cancellationToken);

            // The entry state is interned first and therefore gets id 0; a negative id means the
            // budget could not pay for it.
            int entry = Intern(
                new State(
                    entrance,
                    BlockMask.Empty(blockIndex.Count)));

            if (entry < 0)
            {
                return Unresolved(WorkLimit, null);
            }

            /*
             * Uniquely interned states are expanded from the entry; later
             * only those transitions are retained from which the goal
             * state is reachable.
             */
            for (int current = 0; current < states.Count; current++)
            {
                State state = states[current];
                // States at the exit are leaves, so no chain in the graph continues past the exit
                // mast.
                if (state.Mast == exit)
                {
                    continue;
                }

                // Grouped hops of the mast, from the cache or freshly built; a problem string
                // means the callback's reason or the work limit.
                var (destinations, problem) = Classes(state.Mast);
                if (problem is not null)
                {
                    // A callback reason is reported with the mast that produced it, while the work
                    // limit carries no mast.
                    return Unresolved(
                        problem,
                        problem == WorkLimit ? null : state.Mast);
                }

                foreach (HopClass<T> hop in destinations!)
                {
                    if (!Charge(1))
                    {
                        return Unresolved(WorkLimit, null);
                    }

                    if (hop.Destination == entrance)
                    {
                        /*
                         * A route visits every Mast at most once, so hops
                         * back to the entrance are not expanded.
                         */
                        continue;
                    }

                    // The new mask is the union of the path's mask and the hop's blocks, so
                    // revisiting blocks adds nothing, and an existing equal state is reused
                    // instead of growing states.
                    int next = Intern(
                        new State(
                            hop.Destination,
                            state.Mask.Union(hop.Mask)));

                    if (next < 0)
                    {
                        return Unresolved(WorkLimit, null);
                    }

                    // Transitions are kept even when they later prove useless; the backward pass
                    // below filters them.
                    transitions.Add(new Transition<T>(current, next, hop));
                }
            }

            /*
             * The goal state is the exit mast with the full block mask;
             * the exit mast itself is never expanded.
             */
            if (!stateIds.TryGetValue(
                    new State(exit, allRouteBlocks),
                    out int sink))
            {
                // The goal state was never reached, so no chain covers all blocks; this is a
                // resolved result with an empty set, not a failure.
                return Covered([]);
            }

            // Incoming transition indices per state; entries stay null for states with no incoming
            // transitions.
            List<int>[] reverse = new List<int>[states.Count];
            for (int transition = 0; transition < transitions.Count; transition++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                (reverse[transitions[transition].To] ??= [])
                    .Add(transition);
            }

            // Breadth-first search over reversed transitions marks every state from which the goal
            // can be reached, starting from the goal itself.
            bool[] reaches = new bool[states.Count];
            Queue<int> pending = new();
            reaches[sink] = true;
            pending.Enqueue(sink);

            while (pending.TryDequeue(out int state))
            {
                if (!Charge(1))
                {
                    return Unresolved(WorkLimit, null);
                }

                var incoming = reverse[state]
                    ?? new List<int>();
                foreach (int transition in incoming)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int from = transitions[transition].From;
                    if (!reaches[from])
                    {
                        reaches[from] = true;
                        pending.Enqueue(from);
                    }
                }
            }

            // Forward lists of only those transitions whose target reaches the goal; their sources
            // reach it too, through that same transition.
            List<Transition<T>>[] relevant = new
                List<Transition<T>>[states.Count];
            // Reference equality keeps classes apart even if two classes had equal contents.
            HashSet<HopClass<T>> relevantClasses = new(
                ReferenceEqualityComparer.Instance);

            foreach (Transition<T> transition in transitions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!reaches[transition.To])
                {
                    continue;
                }

                (relevant[transition.From] ??= []).Add(transition);
                relevantClasses.Add(transition.Class);
            }

            // Mast cycles, including a mast hopping to itself, are where a product-graph walk
            // could repeat a mast, so only then must chains be checked one by one.
            if (!MastsFormCycle(relevant))
            {
                /*
                 * Without a cycle among the masts every walk to the goal
                 * is a simple chain, so the relevant transition classes
                 * are exactly the covered Hop classes.
                 */
                return Covered(relevantClasses);
            }

            return SimpleChains(entry, sink, relevant, relevantClasses);
        }

        /// <summary>
        /// Projects the relevant transitions onto masts and runs Kahn's topological sort; any mast
        /// left unremoved lies on or behind a cycle.
        /// </summary>
        private bool MastsFormCycle(
            List<Transition<T>>[] relevant)
        {
            Dictionary<Guid, HashSet<Guid>> mastSuccessors = new();
            Dictionary<Guid, int> indegree = new();

            for (int state = 0; state < relevant.Length; state++)
            {
                foreach (Transition<T> transition in
                    relevant[state] ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Guid from = states[state].Mast;
                    Guid to = states[transition.To].Mast;
                    indegree.TryAdd(from, 0);
                    indegree.TryAdd(to, 0);

                    if (!mastSuccessors.TryGetValue(
                            from,
                            out HashSet<Guid>? successors))
                    {
                        mastSuccessors.Add(
                            from,
                            successors = []);
                    }

                    // Counting each mast pair once keeps indegrees consistent with the
                    // deduplicated successor sets used when removing masts.
                    if (successors.Add(to))
                    {
                        indegree[to]++;
                    }
                }
            }

            Queue<Guid> queue = new(
                indegree
                    .Where(pair => pair.Value == 0)
                    .Select(pair => pair.Key));

            int removed = 0;
            while (queue.TryDequeue(out Guid mast))
            {
                cancellationToken.ThrowIfCancellationRequested();
                removed++;
                foreach (Guid successor in
                    mastSuccessors.GetValueOrDefault(mast) ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (--indegree[successor] == 0)
                    {
                        queue.Enqueue(successor);
                    }
                }
            }

            // Removal of every mast means the projected graph is acyclic; for example masts A→B→A
            // leave both with indegree 1, nothing is removed, and a cycle is reported.
            return removed != indegree.Count;
        }

        /*
         * Enumerate elementary relevant paths with their Hop Class stacks.
         */
        private Result<T> SimpleChains(
            int start,
            int goal,
            List<Transition<T>>[] relevant,
            HashSet<HopClass<T>> relevantClasses)
        {
            // Classes seen on at least one completed chain; once it holds every relevant class no
            // further chain can add anything, so enumeration stops early.
            HashSet<HopClass<T>> covered = new(ReferenceEqualityComparer.Instance);

            // Masts on the current path; the entrance is pre-marked so no chain returns to it,
            // matching the forward phase.
            HashSet<Guid> visited = [entrance];
            // Each frame names a state id (the Edge field) and the index of its next outgoing
            // transition to try, so backtracking resumes where it left off.
            Stack<(int Edge, int Child)> stack = new();

            /* One newly discovered Stop at a time is appended after the
             * current Hop Class stack; retracting always restores the state
             * recorded with its chain frame. */
            Stack<HopClass<T>> lockedChain = new();
            // The start frame has no class on lockedChain, which is why ClearChildren skips it.
            stack.Push((start, 0));

            while (stack.TryPop(out var frame))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reaching the goal state means the path is a full chain, so every class currently
                // stacked is covered.
                if (frame.Edge == goal)
                {
                    foreach (HopClass<T> hop in lockedChain)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        covered.Add(hop);
                    }

                    if (covered.Count == relevantClasses.Count)
                    {
                        return Covered(covered);
                    }

                    // The goal has no relevant outgoing transitions, so it is retracted at once,
                    // freeing the exit mast for other chains.
                    ClearChildren(frame.Edge);
                    continue;
                }

                List<Transition<T>>? edges = relevant[frame.Edge];
                // All transitions of this state have been tried, so its mast and the class that
                // led here are removed from the path.
                if (edges is null || frame.Child == edges.Count)
                {
                    ClearChildren(frame.Edge);
                    continue;
                }

                if (!Charge(1))
                {
                    return Unresolved(WorkLimit, null);
                }

                Transition<T> transition = edges[frame.Child];
                // The parent frame is pushed back with the next child index before any descent, so
                // it resumes after the child's subtree is finished.
                stack.Push((frame.Edge, frame.Child + 1));
                Guid destination = states[transition.To].Mast;

                // Visited is keyed by mast rather than state, so a transition into a mast already
                // on the path is skipped and only mast-simple chains are followed.
                if (visited.Add(destination))
                {
                    lockedChain.Push(transition.Class);
                    stack.Push((transition.To, 0));
                }
            }

            return Covered(covered);

            // Undoes the push done on entering a state: removes its mast from visited and pops the
            // class that led to it.
            void ClearChildren(int edge)
            {
                if (edge == start)
                {
                    return;
                }

                visited.Remove(states[edge].Mast);
                _ = lockedChain.Pop();
            }
        }

        /// <summary>
        /// Builds and caches the hop classes of one mast; with hops to X carrying blocks {b1} twice
        /// and {b2} once, two classes for X result, the first holding two values.
        /// </summary>
        private
            (List<HopClass<T>>? Classes, string? Problem)
            Classes(Guid mast)
        {
            if (classes.TryGetValue(mast, out List<HopClass<T>>? cached))
            {
                return (cached, null);
            }

            // The callback is only reached on a cache miss, and failed lookups are not cached.
            Outgoing<T> hops = outgoing(mast);

            if (hops.UnresolvedReason is { } unresolved)
            {
                return (null, unresolved);
            }

            List<HopClass<T>> result = [];
            Dictionary<Guid, List<HopClass<T>>> byDestination = new();

            // Each hop costs one plus its block count, paying for the mask building below.
            foreach (Hop<T> hop in hops.Hops ?? [])
            {
                if (!Charge(1 + hop.Blocks.Count))
                {
                    return (null, WorkLimit);
                }

                BlockMask mask = BlockMask.Empty(blockIndex.Count);
                bool complete = true;

                foreach (Guid block in hop.Blocks)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A hop passing any block outside the route set is dropped entirely rather
                    // than counted with a partial mask.
                    if (!blockIndex.TryGetValue(block, out int bit))
                    {
                        complete = false;
                        break;
                    }

                    mask = mask.With(bit);
                }

                if (!complete)
                {
                    continue;
                }

                HopClass<T>? destination = null;

                // Existing classes for the same destination are compared by mask value, so
                // duplicates merge into one.
                if (byDestination.TryGetValue(
                        hop.Destination,
                        out List<HopClass<T>>? candidates))
                {
                    foreach (HopClass<T> existing in candidates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (existing.Mask.Equals(mask))
                        {
                            destination = existing;
                            break;
                        }
                    }
                }

                if (destination is null)
                {
                    destination = new HopClass<T>(
                        classCount++,
                        hop.Destination,
                        mask);

                    if (!byDestination.TryGetValue(
                            hop.Destination,
                            out candidates))
                    {
                        byDestination.Add(
                            hop.Destination,
                            candidates = []);
                    }

                    candidates.Add(destination);
                    result.Add(destination);
                }

                // Values are appended even when equal; Covered later collapses them into a set.
                destination.Members.Add(hop.Value);
            }

            classes.Add(mast, result);
            return (result, null);
        }

        /// <summary>
        /// Returns the state's id, interning it on first sight at a cost of one plus its word
        /// count, or -1 when the budget is spent.
        /// </summary>
        private int Intern(State state)
        {
            if (stateIds.TryGetValue(state, out int exists))
            {
                return exists;
            }

            if (!Charge(1 + state.Mask.Words))
            {
                return -1;
            }

            int identifier = states.Count;
            states.Add(state);
            stateIds.Add(state, identifier);
            return identifier;
        }

        /// <summary>
        /// Unions the Members of the given classes into the resolved result set.
        /// </summary>
        private Result<T> Covered(
            IEnumerable<HopClass<T>> rows)
        {
            HashSet<T> result = new();
            foreach (HopClass<T> row in rows)
            {
                foreach (T member in row.Members)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    result.Add(member);
                }
            }

            return new Result<T>(result, null, null);
        }

        /// <summary>
        /// Failure result: the covered set is always empty, so callers must check Resolved before
        /// using it.
        /// </summary>
        private static Result<T> Unresolved(
            string reason,
            Guid? mast)
        {
            return new(new HashSet<T>(), reason, mast);
        }
    }

    /// <summary>
    /// Immutable canonical bit words. Memberwise equality and hashing make
    /// canonical transition construction independent of CLR pointer identity.
    /// </summary>
    private readonly struct BlockMask : IEquatable<BlockMask>
    {
        /// <summary>
        /// Bit i of the mask lives in words[i / 64] at position i % 64.
        /// </summary>
        private readonly ulong[] words;

        private BlockMask(ulong[] words)
        {
            this.words = words;
        }

        internal int Words => words.Length;

        /// <summary>
        /// Allocates ceil(count / 64) words but at least one: 0 or 64 blocks give one word, 65 give
        /// two.
        /// </summary>
        internal static BlockMask Empty(int count)
        {
            return new BlockMask(
                new ulong[Math.Max(1, count / 64 + (count % 64 == 0 ? 0 : 1))]);
        }

        /// <summary>
        /// Sets bits 0 through count-1, leaving the unused high bits of the last word zero so it
        /// equals a union built from single bits.
        /// </summary>
        internal static BlockMask Full(
            int count,
            CancellationToken cancellationToken)
        {
            BlockMask result = Empty(count);

            for (int bit = 0; bit < count; bit++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.words[bit / 64] |= 1UL << (bit % 64);
            }

            return result;
        }

        /// <summary>
        /// Returns a copy with one bit set, leaving this mask unchanged because states share masks
        /// as dictionary keys.
        /// </summary>
        internal BlockMask With(int bit)
        {
            ulong[] next = (ulong[])words.Clone();
            next[bit / 64] |= 1UL << (bit % 64);
            return new BlockMask(next);
        }

        /// <summary>
        /// Word-by-word OR into a copy; both masks must have the same word count, which holds when
        /// all come from Empty with one block count.
        /// </summary>
        internal BlockMask Union(BlockMask other)
        {
            ulong[] next = (ulong[])words.Clone();
            for (int index = 0; index < next.Length; index++)
            {
                next[index] |= other.words[index];
            }

            return new BlockMask(next);
        }

        /// <summary>
        /// Value comparison of the words, so separately built masks with the same bits are equal
        /// keys.
        /// </summary>
        public bool Equals(BlockMask other)
        {
            return words.AsSpan().SequenceEqual(other.words);
        }

        public override bool Equals(object? obj)
        {
            return obj is BlockMask other && Equals(other);
        }

        /// <summary>
        /// Hash mixes every word, keeping it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hash = new();
            foreach (ulong word in words)
            {
                hash.Add(word);
            }

            return hash.ToHashCode();
        }
    }
}

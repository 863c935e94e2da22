/*
 * Finds routes through a schedule's member-and-link graph with a bounded depth-first search, then
 * rebuilds, reroutes or fixes a chosen route as a plain leg list. Paths and Continuations both
 * drive the same Search, which shares a visit budget through a ref counter. ChooseOnward reuses
 * Continuations to swap out the part of a held path from a given leg onward. Resolve rebuilds a
 * path from stored link indexes, and Definition turns a path into a schedule with fixed legs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core
{
    internal static class AuthoredSchedulePathGraph
    {
        internal const int MaximumPaths = 64;
        internal const int MaximumLegs = 64;
        /// <summary>
        /// Caps the total number of Visit calls in one search, across every start member that Paths
        /// tries.
        /// </summary>
        const int MaximumSearch = 8192;

        /// <summary>
        /// Returns true unless the links match the legs one to one: each link must consume a
        /// distinct leg on the same route, in either direction. For example, leg A→B on R1 and link
        /// B–A on R1 match, so the result is false. No links at all also gives false.
        /// </summary>
        internal static bool DescribesMoreThan(ImmutableArray<AuthoredScheduleLeg> legs, ImmutableArray<AuthoredScheduleLink> links)
        {
            if (links.IsDefaultOrEmpty) return false;
            if (legs.IsDefault || links.Length != legs.Length) return true;
            var remaining = legs.ToList();
            foreach (var link in links)
            {
                var index = remaining.FindIndex(leg => leg.RouteId == link.RouteId
                    && ((leg.FromMemberId == link.FromMemberId && leg.ToMemberId == link.ToMemberId)
                        || (leg.FromMemberId == link.ToMemberId && leg.ToMemberId == link.FromMemberId)));
                if (index < 0) return true;
                remaining.RemoveAt(index);
            }
            return false;
        }

        internal static ImmutableArray<AuthoredScheduleGraphPath> Paths(AuthoredScheduleDefinition schedule, Guid? startBlockId = null, Func<AuthoredScheduleLeg, bool>? available = null, int maximum = MaximumPaths)
        {
            ArgumentNullException.ThrowIfNull(schedule);
            var paths = ImmutableArray.CreateBuilder<AuthoredScheduleGraphPath>();
            var budget = MaximumSearch;
            // Only members that are forward both as a start and in use can begin a path; duplicate
            // member ids are tried once, and the budget carries over from one start to the next.
            foreach (var start in schedule.Members.Where(member => member.StartForward && member.UsageForward && (startBlockId is null || member.BlockId == startBlockId)).DistinctBy(member => member.MemberId))
            {
                Search(schedule, start.MemberId, [], [start.MemberId], start.MemberId, available, maximum, paths, ref budget);
                if (paths.Count >= maximum || budget <= 0) break;
            }
            return paths.ToImmutable();
        }

        internal static ImmutableArray<AuthoredScheduleGraphPath> Continuations(AuthoredScheduleDefinition schedule, AuthoredScheduleGraphPath prefix, Func<AuthoredScheduleLeg, bool>? available = null, int maximum = MaximumPaths)
        {
            ArgumentNullException.ThrowIfNull(schedule);
            ArgumentNullException.ThrowIfNull(prefix);
            // Seeds visited with the prefix's start and every leg's destination so the search
            // cannot step back onto the prefix; the prefix's lists are copied because Search adds
            // to and removes from them.
            var visited = new HashSet<Guid> { prefix.StartMemberId };
            foreach (var leg in prefix.Legs) visited.Add(leg.ToMemberId);
            var here = prefix.Legs.IsDefaultOrEmpty ? prefix.StartMemberId : prefix.Legs[^1].ToMemberId;
            var paths = ImmutableArray.CreateBuilder<AuthoredScheduleGraphPath>();
            var budget = MaximumSearch;
            Search(schedule, prefix.StartMemberId, prefix.LinkIndexes.IsDefault ? new List<int>() : [.. prefix.LinkIndexes], visited, here, available, maximum, paths, ref budget, prefix.Legs.IsDefault ? new List<AuthoredScheduleLeg>() : [.. prefix.Legs]);
            return paths.ToImmutable();
        }

        internal static AuthoredScheduleGraphPath? ChooseOnward(AuthoredScheduleDefinition schedule, AuthoredScheduleGraphPath held, int legIndex, bool heldRefused, Func<AuthoredScheduleLeg, bool> open, Func<AuthoredScheduleGraphPath, AuthoredScheduleBranchAdmission> admit, out ImmutableArray<Guid> blockedBlocks)
        {
            ArgumentNullException.ThrowIfNull(schedule);
            ArgumentNullException.ThrowIfNull(held);
            ArgumentNullException.ThrowIfNull(open);
            ArgumentNullException.ThrowIfNull(admit);
            blockedBlocks = [];
            // Keeps the held path when the index is out of range, or when complete-path
            // reservation is off, the held path was not refused and the leg at that index is open.
            if (legIndex < 0 || legIndex >= held.Legs.Length || (!schedule.ReserveCompletePath && !heldRefused && open(held.Legs[legIndex]))) return held;
            var prefix = new AuthoredScheduleGraphPath(held.StartMemberId, held.LinkIndexes.Take(legIndex).ToImmutableArray(), held.Legs.Take(legIndex).ToImmutableArray());
            var block = new Dictionary<Guid, Guid>();
            foreach (var member in schedule.Members) block.TryAdd(member.MemberId, member.BlockId);
            // With destination reservation, only continuations ending where the held path ends are
            // considered.
            Guid? destination = schedule.ReserveDestinationAtStart ? held.Legs[^1].ToMemberId : null;
            var blocked = new List<Guid>();
            var refusedLinks = new HashSet<int>();
            foreach (var path in Continuations(schedule, prefix, open, MaximumPaths))
            {
                if (destination is { } to && path.Legs[^1].ToMemberId != to) continue;
                // Each continuation has at least legIndex + 1 legs, because Search only records a
                // path right after adding a leg.
                var link = path.LinkIndexes[legIndex];
                var next = path.Legs[legIndex];
                // A branch link refused once is skipped in later continuations that take the same
                // branch.
                if (refusedLinks.Contains(link)) continue;
                // An open branch is offered to admit: Taken returns it at once, Blocked falls
                // through to refusal below, and any other answer skips the path without refusing
                // its link. A closed branch is always refused.
                if (open(next)) switch (admit(path))
                    {
                        case AuthoredScheduleBranchAdmission.Taken: return path;
                        case AuthoredScheduleBranchAdmission.Blocked: break;
                        default: continue;
                    }
                refusedLinks.Add(link);
                blocked.Add(block[next.ToMemberId]);
            }
            // When nothing is taken, the caller gets the distinct blocks entered by the refused
            // branches.
            blockedBlocks = [.. blocked.Distinct()];
            return null;
        }

        internal static AuthoredScheduleGraphPath? Resolve(AuthoredScheduleDefinition schedule, Guid startMemberId, ImmutableArray<int> linkIndexes)
        {
            ArgumentNullException.ThrowIfNull(schedule);
            // Returns null for an empty list, more than MaximumLegs indexes, or a start member the
            // schedule does not have.
            if (linkIndexes.IsDefaultOrEmpty || linkIndexes.Length > MaximumLegs || !schedule.Members.Any(member => member.MemberId == startMemberId)) return null;
            var legs = ImmutableArray.CreateBuilder<AuthoredScheduleLeg>(linkIndexes.Length);
            var visited = new HashSet<Guid> { startMemberId };
            var here = startMemberId;
            for (var index = 0; index < linkIndexes.Length; index++)
            {
                var linkIndex = linkIndexes[index];
                if (linkIndex < 0 || linkIndex >= schedule.Links.Length) return null;
                var link = schedule.Links[linkIndex];
                // Each link must touch the current member at one end, and the walk goes to the
                // other end. For example, from M, link 3 (M–N) gives leg M→N and then link 5 (N–P)
                // gives N→P.
                var next = link.FromMemberId == here ? link.ToMemberId : link.ToMemberId == here ? link.FromMemberId : Guid.Empty;
                // Only a cycle schedule may revisit a member, and only when the final link returns
                // to the start.
                var closing = schedule.Type == "cycle" && index == linkIndexes.Length - 1 && next == startMemberId;
                if (next == Guid.Empty || (!visited.Add(next) && !closing)) return null;
                legs.Add(Leg(link, here, next));
                here = next;
            }
            return new AuthoredScheduleGraphPath(startMemberId, linkIndexes, legs.MoveToImmutable());
        }

        internal static AuthoredScheduleDefinition Definition(AuthoredScheduleDefinition schedule, AuthoredScheduleGraphPath path)
        {
            // Clears the links and the path-graph flag so the result carries only the chosen legs;
            // with blockEnds directions, member directions are derived again along those legs.
            var selected = schedule with { Legs = path.Legs, Links = [], PathGraph = false };
            return schedule.MemberDirections != "blockEnds"
                ? selected
                : AuthoredScheduleDirections.AlongLegs(selected, path.Legs);
        }

        /// <summary>
        /// For path-graph schedules, a block counts only if at least one path starts there, which
        /// is checked with a one-path search.
        /// </summary>
        internal static ImmutableArray<Guid> StartBlocks(AuthoredScheduleDefinition schedule)
            => schedule.PathGraph
                ? schedule.Members.Where(member => member.StartForward).Select(member => member.BlockId).Distinct().Where(block => !Paths(schedule, block, maximum: 1).IsEmpty).ToImmutableArray()
                : AuthoredSchedulePathWindow.StartBlocks(schedule);

        internal static bool StartsIn(AuthoredScheduleDefinition schedule, Guid blockId)
            => schedule.PathGraph
                ? !Paths(schedule, blockId, maximum: 1).IsEmpty
                : !AuthoredSchedulePathWindow.From(schedule, blockId).IsEmpty;

        static void Search(AuthoredScheduleDefinition schedule, Guid startMemberId, List<int> links, HashSet<Guid> visited, Guid here, Func<AuthoredScheduleLeg, bool>? available, int maximum, ImmutableArray<AuthoredScheduleGraphPath>.Builder result, ref int budget, List<AuthoredScheduleLeg>? legs = null)
        {
            legs ??= [];
            // The first member with a given id wins in the lookup.
            var members = new Dictionary<Guid, AuthoredScheduleMember>();
            foreach (var member in schedule.Members) members.TryAdd(member.MemberId, member);
            var cycle = schedule.Type == "cycle";
            // The budget is copied into a local because a local function cannot capture a ref
            // parameter; it is written back once the search is done.
            var local = budget;

            void Visit(Guid at)
            {
                // Each call uses one unit of budget and stops once enough paths exist, the budget
                // is spent or the leg limit is reached.
                if (result.Count >= maximum || --local < 0 || legs.Count >= MaximumLegs) return;
                var candidates = new List<(int Link, AuthoredScheduleLeg Leg, bool Available)>();
                for (var linkIndex = 0; linkIndex < schedule.Links.Length; linkIndex++)
                {
                    var link = schedule.Links[linkIndex];
                    var to = link.FromMemberId == at ? link.ToMemberId : link.ToMemberId == at ? link.FromMemberId : Guid.Empty;
                    // Self-loops and links to members the schedule does not list are skipped.
                    if (to == Guid.Empty || to == at || !members.TryGetValue(to, out var member)) continue;
                    var leg = Leg(link, at, to);
                    // The target must accept entry; the first leg must satisfy Departs on its
                    // start member, and later legs must satisfy Leaves.
                    if (!AuthoredScheduleDirections.Enters(member, leg) || !(legs.Count == 0 ? AuthoredScheduleDirections.Departs(members[at], leg) : AuthoredScheduleDirections.Leaves(members[at], leg))) continue;
                    // A visited member is allowed again only in a cycle schedule, only when it is
                    // the start, and only after at least one leg has been taken.
                    if (visited.Contains(to) && (!cycle || to != startMemberId || legs.Count < 1)) continue;
                    candidates.Add((linkIndex, leg, available?.Invoke(leg) ?? true));
                }
                // Available steps are tried before unavailable ones. This orders the search but
                // does not filter it, so preferred paths are found before the maximum is reached.
                foreach (var (linkIndex, leg, _) in candidates.Where(step => step.Available).Concat(candidates.Where(step => !step.Available)))
                {
                    if (result.Count >= maximum || local < 0) return;
                    var to = leg.ToMemberId;
                    links.Add(linkIndex);
                    legs.Add(leg);
                    var member = members[to];
                    if (cycle)
                    {
                        // A cycle path is recorded only when it closes on the start, and it is not
                        // extended past that point.
                        if (to == startMemberId) result.Add(new AuthoredScheduleGraphPath(startMemberId, [.. links], [.. legs]));
                        else
                        {
                            visited.Add(to);
                            Visit(to);
                            visited.Remove(to);
                        }
                    }
                    else
                    {
                        // A non-cycle path is recorded where its last member ends it, yet the
                        // search still goes deeper so that longer paths through that member are
                        // found as well.
                        if (AuthoredScheduleDirections.Ends(member, leg)) result.Add(new AuthoredScheduleGraphPath(startMemberId, [.. links], [.. legs]));
                        visited.Add(to);
                        Visit(to);
                        visited.Remove(to);
                    }
                    // Backtracking removes the last step so the shared lists describe only the
                    // current branch.
                    links.RemoveAt(links.Count - 1);
                    legs.RemoveAt(legs.Count - 1);
                }
            }
            Visit(here);
            budget = local;
        }

        /// <summary>
        /// Orients the link's ends to the walking direction. For example, a link with From A (end
        /// x) and To B (end y) walked B→A gives FromEnd y and ToEnd x.
        /// </summary>
        static AuthoredScheduleLeg Leg(AuthoredScheduleLink link, Guid from, Guid to) => new(from, to, link.RouteId, link.Data, link.UnsupportedReason)
        {
            FromEnd = link.FromMemberId == from ? link.FromEnd : link.ToEnd,
            ToEnd = link.ToMemberId == to ? link.ToEnd : link.FromEnd
        };
    }
}

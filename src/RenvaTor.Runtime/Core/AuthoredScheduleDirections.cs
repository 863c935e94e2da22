using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Turns a schedule's block-level leg ends into member sides.
///
/// Which end of a block a leg leaves from and arrives on is not written down; it is a fact
/// about the layout, decided here by walking the layout graph. The decided ends are stored
/// with the legs and links (<see cref="AuthoredScheduleLeg.FromEnd"/>). A PATH graph leaves
/// every member open in both directions (<see cref="AnyDirection"/>); a SCHEDULE graph decides
/// the journey as a whole (<see cref="AlongLegs"/>). A member whose direction cannot be decided
/// from the layout is marked in <c>UnsupportedReason</c> rather than guessed.
/// </summary>
internal static class AuthoredScheduleDirections
{
    internal const string Unresolved = "schedule_member_directions_unresolved";
    internal const string DirectionUnknown = "schedule_member_direction_unknown";
    private const int Absent = 0;

    internal static LayoutRuntimeDefinition Resolve(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var catalog = layout.AuthoredSchedules;
        // Layouts with no catalog, or with nothing still Unresolved, are returned unchanged, and
        // no graph is walked.
        if (!catalog.IsPresent
            || !catalog.Schedules.Any(
                row => row.UnsupportedReason == Unresolved))
        {
            return layout;
        }

        // One BlockSides is shared by every schedule, so each block is walked at most once.
        var sides = new BlockSides(layout);
        var lists = catalog.OperationLists.ToDictionary(
            row => row.Id,
            StringComparer.Ordinal);
        // Schedules that are not Unresolved pass through as they are; only the unresolved ones are
        // rebuilt.
        var schedules = catalog.Schedules
            .Select(row => row.UnsupportedReason == Unresolved
                ? Resolve(row, sides, lists)
                : row)
            .ToImmutableArray();
        return layout with
        {
            AuthoredSchedules = catalog with { Schedules = schedules },
        };
    }

    private static AuthoredScheduleDefinition Resolve(
        AuthoredScheduleDefinition schedule,
        BlockSides sides,
        IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists)
    {
        var blocks = new Dictionary<Guid, Guid>();
        foreach (var member in schedule.Members)
        {
            // TryAdd keeps the first block for a duplicated member id. The indexer below throws if
            // a leg or link names a member not in the list.
            blocks.TryAdd(member.MemberId, member.BlockId);
        }

        var legs = schedule.Legs.Select(leg =>
        {
            var (from, to) = sides.Ends(blocks[leg.FromMemberId], blocks[leg.ToMemberId]);
            return leg with { FromEnd = from, ToEnd = to };
        }).ToImmutableArray();
        var links = schedule.Links.Select(link =>
        {
            var (from, to) = sides.Ends(blocks[link.FromMemberId], blocks[link.ToMemberId]);
            return link with { FromEnd = from, ToEnd = to };
        }).ToImmutableArray();
        // Each member's authored flags become its sides, before the directions below
        // overwrite the flags.
        var members = schedule.Members
            .Select(member => member with { Sides = new AuthoredScheduleSides(
                member.StartForward, member.StartReverse,
                member.DestinationForward, member.DestinationReverse,
                member.UsageForward, member.UsageReverse) })
            .ToImmutableArray();
        var resolved = schedule with { Members = members, Legs = legs, Links = links, UnsupportedReason = null };
        // A path graph leaves every member open in both directions. A schedule graph resolves
        // directions from the order of its legs.
        var result = resolved.PathGraph
            ? AnyDirection(resolved)
            : AlongLegs(resolved, legs);
        // The run refusal is worked out from the resolved schedule, so it sees the new directions
        // and any DirectionUnknown marks.
        return result with
        {
            UnsupportedReason = AuthoredScheduleReader.RunRefusal(result, lists),
        };
    }

    /// <summary>
    /// Schedule-graph directions are a property of the JOURNEY, not of each leg. A member no
    /// pass names keeps both directions open; a member the journey passes takes its sides from
    /// the ends it enters and leaves by, or is marked unknown where the layout leaves that
    /// undecided.
    /// </summary>
    internal static AuthoredScheduleDefinition AlongLegs(
        AuthoredScheduleDefinition schedule,
        ImmutableArray<AuthoredScheduleLeg> legs)
    {
        // A schedule with no legs has no journey to follow, so every member stays open in both
        // directions.
        if (legs.IsDefaultOrEmpty)
        {
            return AnyDirection(schedule);
        }

        var visits = new Dictionary<Guid, List<(int? Entry, int? Exit)>>();
        void Pass(Guid member, int? entry, int? exit)
        {
            if (!visits.TryGetValue(member, out var passes))
            {
                visits[member] = passes = [];
            }

            passes.Add((entry, exit));
        }

        // The first leg's source is entered from nowhere: its entry is Absent and it leaves by the
        // first leg's FromEnd.
        Pass(legs[0].FromMemberId, Absent, legs[0].FromEnd);
        // Each leg records a pass on its target: entered by ToEnd, left by the next leg's FromEnd,
        // or Absent after the last leg. A member reached several times collects one pass per
        // visit, in journey order.
        for (var index = 0; index < legs.Length; index++)
        {
            Pass(
                legs[index].ToMemberId,
                legs[index].ToEnd,
                index + 1 < legs.Length ? legs[index + 1].FromEnd : Absent);
        }

        var starts = legs[0].FromMemberId;
        var ends = legs[^1].ToMemberId;
        var members = schedule.Members.Select(member =>
        {
            // A member without Sides is returned as it stands; there are no authored flags to turn
            // into directions.
            if (member.Sides is not { } sides)
            {
                return member;
            }

            // A member no pass names keeps both directions open.
            if (!visits.TryGetValue(member.MemberId, out var passes))
            {
                return Any(member, sides);
            }

            return Along(member, sides, passes, member.MemberId == starts, member.MemberId == ends);
        }).ToImmutableArray();
        return schedule with { Members = members };
    }

    private static AuthoredScheduleMember Along(
        AuthoredScheduleMember member,
        AuthoredScheduleSides sides,
        IReadOnlyList<(int? Entry, int? Exit)> passes,
        bool starts,
        bool ends)
    {
        var first = passes[0];
        var last = passes[^1];
        bool unknown;
        // A start with no decided direction is marked unknown only when the two start sides
        // differ; if they agree, either direction gives the same answer.
        if (starts && Toward(first.Entry, first.Exit) is null
            && sides.StartA != sides.StartB)
        {
            unknown = true;
        }
        else if (ends && (Known(last.Entry) ?? Opposite(Toward(last.Entry, last.Exit))) is null
            && sides.DestinationA != sides.DestinationB)
        {
            unknown = true;
        }
        else
        {
            // Usage is unknown only when the usage sides differ and some pass has a null end. An
            // Absent end is 0, not null, so the journey's own start and finish do not count here.
            unknown = sides.UsageA != sides.UsageB && passes.Any(pass => pass.Entry is null || pass.Exit is null);
        }

        var resolved = member with
        {
            UnsupportedReason = member.UnsupportedReason ?? (unknown ? DirectionUnknown : null),
            StartForward = AuthoredScheduleSides.Side(sides.StartA, sides.StartB, Toward(first.Entry, first.Exit)),
            StartReverse = AuthoredScheduleSides.Side(sides.StartA, sides.StartB, Opposite(Toward(last.Entry, last.Exit))),
            DestinationForward = AuthoredScheduleSides.Side(sides.DestinationA, sides.DestinationB, Known(last.Entry)
                ?? Opposite(Toward(last.Entry, last.Exit))),
            DestinationReverse = AuthoredScheduleSides.Side(sides.DestinationA, sides.DestinationB, Toward(first.Entry, first.Exit)),
            UsageForward = passes.All(pass => Uses(sides, pass.Entry, pass.Exit)),
            UsageReverse = passes.All(pass => Uses(sides, pass.Exit, pass.Entry)),
        };
        return resolved;
    }

    // Absent and unknown are the same fact — nothing decided the end — so they move together,
    // and an absent end is never "opposite" anything.
    private static int? Toward(int? entry, int? exit) => Known(exit) ?? Opposite(Known(entry));

    /// <summary>
    /// Ends are numbered 1 and 2, so 3 - end swaps them: 1 gives 2 and 2 gives 1. An undecided end
    /// stays null.
    /// </summary>
    private static int? Opposite(int? end) => end is { } value ? 3 - value : null;

    /// <summary>
    /// Absent is 0, so a pass with no entry or no exit reads as undecided here, the same as a null
    /// end.
    /// </summary>
    private static int? Known(int? end) => end is Absent ? null : end;

    /// <summary>
    /// Usage holds only if the side the vehicle enters by and the side opposite its exit are both
    /// usable. An Absent end is skipped, so the journey's own endpoints need only the end they
    /// actually use.
    /// </summary>
    private static bool Uses(AuthoredScheduleSides sides, int? entry, int? exit) =>
        (entry is Absent || AuthoredScheduleSides.Side(sides.UsageA, sides.UsageB, entry))
        && (exit is Absent || AuthoredScheduleSides.Side(sides.UsageA, sides.UsageB, Opposite(exit)));

    /// <summary>Opens every member that has sides in both directions.</summary>
    private static AuthoredScheduleDefinition AnyDirection(AuthoredScheduleDefinition schedule) =>
        schedule with
        {
            Members = schedule.Members.Select(member =>
                member.Sides is not { } sides ? member : Any(member, sides)).ToImmutableArray(),
        };

    // Both directions open wherever either side is.
    private static AuthoredScheduleMember Any(AuthoredScheduleMember member, AuthoredScheduleSides sides) =>
        member with
        {
            StartForward = sides.StartA || sides.StartB,
            StartReverse = sides.StartA || sides.StartB,
            DestinationForward = sides.DestinationA || sides.DestinationB,
            DestinationReverse = sides.DestinationA || sides.DestinationB,
            UsageForward = sides.UsageA || sides.UsageB,
            UsageReverse = sides.UsageA || sides.UsageB,
        };

    /// <summary>
    /// Departing needs a start side at the leg's FromEnd, plus usage of the side opposite it, which
    /// is the side the vehicle runs through toward that end.
    /// </summary>
    internal static bool Departs(AuthoredScheduleMember member, AuthoredScheduleLeg leg) =>
        member.Sides is not { } sides
        || AuthoredScheduleSides.Side(sides.StartA, sides.StartB, leg.FromEnd)
            && AuthoredScheduleSides.Side(sides.UsageA, sides.UsageB, leg.FromEnd is { } end ? 3 - end : null);

    /// <summary>
    /// A member without sides falls back to its resolved flags.
    /// </summary>
    internal static bool Enters(AuthoredScheduleMember member, AuthoredScheduleLeg leg) =>
        member.Sides is not { } sides
            ? member.UsageForward
            : AuthoredScheduleSides.Side(sides.UsageA, sides.UsageB, leg.ToEnd);

    internal static bool Leaves(AuthoredScheduleMember member, AuthoredScheduleLeg leg) =>
        member.Sides is not { } sides
        || AuthoredScheduleSides.Side(sides.UsageA, sides.UsageB, leg.FromEnd is { } end ? 3 - end : null);

    internal static bool Ends(AuthoredScheduleMember member, AuthoredScheduleLeg leg) =>
        member.Sides is not { } sides
            ? member.DestinationForward
            : AuthoredScheduleSides.Side(sides.DestinationA, sides.DestinationB, leg.ToEnd);

    /// <summary>
    /// Which end of each block a leg runs through, derived from the layout's edges: the tracks
    /// at each block end are followed to the blocks they reach, and the layout's own end
    /// ordering (<see cref="BlockEndOrders"/>) names the end. A block whose ends are not
    /// ordered has no known end.
    /// </summary>
    private sealed class BlockSides(LayoutRuntimeDefinition layout)
    {
        /// <summary>
        /// The finder is shared by every block that is walked, so a single instance serves the
        /// whole resolve.
        /// </summary>
        private readonly RunToPathFinder finder = new(layout, false);
        // Cached per block, so each block is walked at most once.
        private readonly Dictionary<Guid, (int?, IReadOnlyList<(Guid, Guid)>)[]> reach = [];
        /// <summary>
        /// Edge ids are grouped and only the first edge for each id is kept, so a repeated id
        /// cannot make ToDictionary throw.
        /// </summary>
        private readonly Dictionary<Guid, RuntimeGraphEdge> edges = layout.Edges
            .GroupBy(edge => edge.Id)
            .ToDictionary(group => group.Key, group => group.First());

        /// <summary>
        /// The end of <paramref name="from"/> a leg to <paramref name="to"/> leaves by, and the
        /// end of <paramref name="to"/> it arrives on. Where the tracks that reach
        /// <paramref name="to"/> leave from, or land on, more than one end, that end is left
        /// undecided.
        /// </summary>
        internal (int? From, int? To) Ends(Guid from, Guid to)
        {
            // Only the tracks at the source block's ends that reach the target are kept. Several
            // can land there, for example when both ends loop round to the same block.
            var landing = Reach(from).Where(row => row.Item2.Any(reached => reached.Item1 == to)).ToArray();
            var fromEnds = landing.Select(row => row.Item1).Distinct().ToArray();
            var toEnds = landing.SelectMany(row => row.Item2.Where(reached => reached.Item1 == to))
                .Select(reached => EndOf(to, reached.Item2)).Distinct().ToArray();
            // An end is decided only when exactly one distinct end fits. Zero matches or two
            // different ends both give null, and null is then treated as undecided.
            int? from2 = fromEnds.Length is 1 ? fromEnds[0] : null;
            int? to2 = toEnds.Length is 1 ? toEnds[0] : null;
            return (from2, to2);
        }

        private (int?, IReadOnlyList<(Guid, Guid)>)[] Reach(Guid block) =>
            reach.TryGetValue(block, out var cached)
                ? cached
                : reach[block] = BlockEndOrders.Tracks(layout, block)
                    .Where(track => track.EdgeId is { } edgeId && edges.ContainsKey(edgeId))
                    .Select(track => (EndOf(block, track.EdgeId!.Value), finder.NextBlocks(block, edges[track.EdgeId.Value])))
                    .ToArray();

        private int? EndOf(Guid block, Guid edgeId)
        {
            var ordering = BlockEndOrders.For(layout, block);
            // A block whose ends are not ordered has no named ends, so every end on it is null.
            if (!ordering.IsOrdered)
            {
                return null;
            }

            foreach (var track in BlockEndOrders.Tracks(layout, block))
            {
                if (track.EdgeId == edgeId)
                {
                    return ordering.EndOf(track);
                }
            }

            return null;
        }
    }
}

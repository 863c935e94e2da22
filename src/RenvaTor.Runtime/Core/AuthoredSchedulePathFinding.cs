/*
 * Finds block-to-block paths for schedule legs over one layout snapshot and reports why a leg
 * cannot be found. FindLeg asks the shared path finder for a path, passing every layout block
 * except the two endpoints as the intermediate set. On failure it maps the refusal to a message
 * code. Arrival turns a found path into the head edge and direction for the next leg. The static
 * checks decide whether any route-less leg joins members whose blocks share no edge.
 */
using System.Collections.Immutable;
using System.Collections.Frozen;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>Finds run-to-stop paths between schedule blocks over one layout snapshot, optionally with simulated semantics.
///   Each leg search treats every other block of the layout as a block the path may not pass through.</summary>
internal sealed class AuthoredScheduleFoundPath(LayoutRuntimeDefinition definition, bool simulated = false)
{
    private readonly LayoutRuntimeDefinition definition = definition ?? throw new ArgumentNullException(nameof(definition));
    private readonly RunToPathFinder finder = new(definition, simulated);
    /// <summary>
    /// Built once per instance so each FindLeg call only filters it rather than rescanning the
    /// layout.
    /// </summary>
    private readonly FrozenSet<Guid> blocks = definition.Blocks.Select(block => block.BlockId).ToFrozenSet();

    /// <summary>Whether this schedule's legacy blockless legs reference non-adjacent members — the shapes the path finder takes over.</summary>
    internal static bool HasFoundLegs(LayoutRuntimeDefinition definition, AuthoredScheduleDefinition schedule)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(schedule);
        // A schedule with a direct path, or with no legs, never needs found legs.
        if (schedule.DirectPath is not null || schedule.Legs.IsDefaultOrEmpty) return false;
        // ToDictionary throws if two members share a member id.
        Dictionary<Guid, Guid> members = schedule.Members.ToDictionary(member => member.MemberId, member => member.BlockId);
        return schedule.Legs.Any(leg => leg.RouteId is null
                                        && members.TryGetValue(leg.FromMemberId, out Guid firstBlock)
                                        && members.TryGetValue(leg.ToMemberId, out Guid secondBlock)
                                        && !Adjacent(definition, firstBlock, secondBlock));
    }

    internal RunToPath? FindLeg(Guid from, Guid to, Guid headEdgeId, bool alongEdge, out string? refusal, out Guid? refusalBlock, bool atRest = false)
    {
        // The endpoints are left out so the start and target blocks are not in the set passed as
        // intermediate.
        FrozenSet<Guid> intermediate = blocks.Where(block => block != from && block != to).ToFrozenSet();
        RunToPathResult result = finder.Find(from, headEdgeId, alongEdge, to, intermediate, headClear: atRest);
        // Set on success as well as failure, straight from the finder result.
        refusalBlock = result.UnmeasuredBlockId;
        RunToPath? path = result.Path;
        // A path that ends on some block other than the target is not accepted and falls through
        // to the refusal mapping.
        if (path is not null && path.EndBlockId == to)
        {
            refusal = null;
            return path;
        }
        string? message;
        if (result.Refusal == RunToPathRefusal.TrailingPointOnly) message = "turnout_trailing_point_only";
        else if (result.Refusal == RunToPathRefusal.BlockLengthRequired) message = "schedule_block_length_required";
        else if (result.Refusal == RunToPathRefusal.BlockLengthUnusable) message = "schedule_block_length_unusable";
        else if (result.Refusal == RunToPathRefusal.ReverseRequired) message = "schedule_leg_reverse_required";
        else message = finder.Find(from, headEdgeId, alongEdge, to, null, headClear: atRest).Path is not null
            ? "schedule_leg_path_through_block"
            : "schedule_leg_no_path";
        refusal = message;
        return null;
    }

    internal (Guid HeadEdgeId, bool AlongEdge) Arrival(RunToPath path, Guid headEdgeId, bool alongEdge)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A path with no edges leaves the head edge and direction unchanged.
        if (path.Edges.IsDefaultOrEmpty) return (headEdgeId, alongEdge);
        // First throws if the path's last edge id is missing from the definition.
        RuntimeGraphEdge last = definition.Edges.First(edge => edge.Id == path.Edges[^1]);
        return (last.Id, last.TargetNodeId == path.EndBlockId);
    }

    /// <summary>
    /// An edge in either direction counts.
    /// </summary>
    internal static bool Adjacent(LayoutRuntimeDefinition definition, Guid first, Guid second) =>
        definition.Edges.Any(edge => edge.SourceNodeId == first && edge.TargetNodeId == second
                                     || edge.SourceNodeId == second && edge.TargetNodeId == first);
}

/// <summary>A validated read-only authored-schedule route through turnouts, with its ordered compiled links.</summary>
internal sealed record AuthoredScheduleGraphPath(Guid StartMemberId, ImmutableArray<int> LinkIndexes, ImmutableArray<AuthoredScheduleLeg> Legs);

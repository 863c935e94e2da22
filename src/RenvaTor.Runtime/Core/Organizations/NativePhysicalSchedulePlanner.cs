/*
 * Turns an authored schedule, a single Run-To destination or a spontaneous run into a measured
 * plan of legs along the layout graph. The static entry points first refuse unsupported
 * definitions and unresolved train positions, then place the train's head with PlanningHead. Each
 * plan builds a fresh planner instance, whose instance Prepare walks the legs in order and carries
 * the cursor edge, offset and direction from one leg's stop into the next. ResolveLeg and
 * StartReachesHead search the graph depth-first and share one search budget per instance. Every
 * failure comes back as a refused result with a reason string and, where known, the block it
 * concerns.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

// Plans an authored block sequence into measured distances along the layout
// graph without sending any controlled output.
internal sealed class NativePhysicalSchedulePlanner
{
    /// <summary>
    /// Upper bound on legs per schedule or per path-graph path; longer schedules are refused with
    /// the path-limit reason, and path enumeration stops there.
    /// </summary>
    internal const int MaximumLegs = 64;
    /// <summary>
    /// Total search steps allowed for one planner instance; every node visit and every candidate
    /// edge in ResolveLeg and StartReachesHead spends one, across all legs of a plan.
    /// </summary>
    private const int MaximumSearch = 8192;
    /// <summary>
    /// Depth cap for one walk: ResolveLeg stops at this many spans in a leg and StartReachesHead at
    /// this recursion depth, both reporting the path-limit reason.
    /// </summary>
    private const int MaximumPathEdges = 128;
    /// <summary>
    /// Tolerance in millimetres for comparing offsets, e.g. deciding whether the head already
    /// stands at its edge's exit or whether a stop offset lies within a span.
    /// </summary>
    private const double Epsilon = .000001;
    /// <summary>
    /// Definition the graph, blocks, routes and stop geometry are read from; held for the planner's
    /// lifetime.
    /// </summary>
    private readonly LayoutRuntimeDefinition definition;
    private readonly Dictionary<Guid, RuntimeGraphNode> nodes;
    private readonly Dictionary<Guid, RuntimeGraphEdge> edges;
    private readonly HashSet<Guid> blocks;
    /// <summary>
    /// Blocks without a runnable length, taken from the block geometry helper; Geometry refuses any
    /// edge that enters one of them.
    /// </summary>
    private readonly IReadOnlySet<Guid> lengthless;
    /// <summary>
    /// Subset of the lengthless blocks whose length is present but unusable; used only to choose
    /// between the two lengthless refusal reasons.
    /// </summary>
    private readonly IReadOnlySet<Guid> unusableLengths;
    /// <summary>
    /// Every node's incident edges, whichever end touches it, so a walk can consider edges in both
    /// orientations; direction limits are applied where candidates are filtered.
    /// </summary>
    private readonly Dictionary<Guid, RuntimeGraphEdge[]> adjacency;
    /// <summary>
    /// Maps a turnout's cell id to the graph node that carries it, so TryPoint can rebind
    /// identities written by cell.
    /// </summary>
    private readonly Dictionary<Guid, Guid> cellNodes;
    /// <summary>
    /// Signal interlocking routes keyed by id, already checked against the block set; a route with
    /// a refusal reason is rejected when a leg names it.
    /// </summary>
    private readonly Dictionary<Guid, SignalRoutePlan> routes;
    /// <summary>
    /// Counts down during searches and is never reset, so each planner instance gets one budget
    /// shared by all its legs.
    /// </summary>
    private int remainingSearch = MaximumSearch;

    private NativePhysicalSchedulePlanner(LayoutRuntimeDefinition definition)
    {
        this.definition = definition;
        // ToDictionary throws on a repeated id, so the definition must have unique node, edge and
        // route ids.
        nodes = definition.Nodes.ToDictionary(row => row.Id);
        edges = definition.Edges.ToDictionary(row => row.Id);
        blocks = definition.Blocks.Select(row => row.BlockId).ToHashSet();
        lengthless = NativePhysicalBlockGeometry.Unrunnable(definition, blocks);
        unusableLengths = NativePhysicalBlockGeometry.UnusableLengths(definition, lengthless);
        // Pairs each edge with both endpoints; a self-loop produces the same edge twice under one
        // node, which DistinctBy below removes.
        var links = edges.Values
            .SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
            .ToLookup(row => row.Item1, row => row.Item2);
        // Only ids in the node table get an entry; an edge whose endpoint is missing from it is
        // not reachable from that side.
        adjacency = nodes.Keys.ToDictionary(id => id,
            id => links[id].DistinctBy(row => row.Id).ToArray());
        // Where several turnouts share a cell, only the first one kept by DistinctBy supplies the
        // cell's node.
        cellNodes = RuntimeTurnoutDefinitions.Build(definition).Values
            .Where(row => row.CellId.HasValue)
            .DistinctBy(row => row.CellId)
            .ToDictionary(row => row.CellId!.Value, row => row.Id.NodeId);
        routes = definition.SignalInterlockingRoutes
            .Select(row => SignalRoutePlan.Read(row, blocks))
            .ToDictionary(row => row.Id);
    }

    /// <summary>
    /// Returns null when some form of the schedule can run, or the first refusal reason. It checks
    /// only the definition and the schedule, not the train's position, and tries every path-graph
    /// path or forward window.
    /// </summary>
    internal static string? DefinitionReason(LayoutRuntimeDefinition definition,
        AuthoredScheduleDefinition schedule)
    {
        if (!definition.AuthoredSchedules.IsPresent) return "schedule_retained_source_required";
        if (definition.AuthoredSchedules.UnsupportedReason is { } unsupported) return unsupported;
        // A spontaneous-run template is accepted only as the definition's own spontaneous
        // template, and then only the operation policy can refuse it.
        if (schedule.Template == "spontaneousRun")
        {
            if (NativeAutoTrainTemplate.SpontaneousFor(definition.AuthoredSchedules)?.Id != schedule.Id)
                return "spontaneous_run_template_not_run";
            return NativeScheduleOperationRules.Refusal(definition, schedule.Id);
        }
        if (schedule.UnsupportedReason is { } source) return source;
        if (NativeScheduleOperationRules.Refusal(definition, schedule.Id) is { } reason) return reason;
        if (schedule.Type != "none" || schedule.RepeatCount != 1)
            return "native_physical_schedule_type_unsupported";
        string? firstReason = null;
        // With no start block or availability filter, every graph path up to the leg limit is
        // tried; its dark tail is trimmed before the per-run checks.
        if (schedule.PathGraph)
        {
            foreach (var path in AuthoredSchedulePathGraph.Paths(schedule, null, null, MaximumLegs))
            {
                var trimmed = AuthoredScheduleDarkTail.Trim(
                    definition, AuthoredSchedulePathGraph.Definition(schedule, path), out _);
                if (RunReason(definition, trimmed) is not { } graphReason) return null;
                firstReason ??= graphReason;
            }
            return firstReason ?? "native_physical_schedule_leg_invalid";
        }
        // A linear schedule must have between 1 and MaximumLegs legs before its windows are
        // considered.
        if (schedule.Legs.IsDefaultOrEmpty || schedule.Legs.Length > MaximumLegs)
            return "native_physical_schedule_path_limit";
        var runnable = AuthoredScheduleDarkTail.Trim(definition, schedule, out _);
        // Any forward window that can run makes the schedule runnable; otherwise
        // the first window's reason is reported.
        foreach (var window in AuthoredSchedulePathWindow.Forward(runnable))
        {
            if (RunReason(definition, window.Slice(runnable)) is not { } windowReason) return null;
            firstReason ??= windowReason;
        }
        return firstReason ?? "native_physical_schedule_leg_invalid";
    }

    /// <summary>
    /// Static preflight for one concrete run: source and policy, type none with a single repeat,
    /// release at the stop marker only, conditions, no critical sections, a chained leg list,
    /// detectors and named routes. It returns null when the run may be planned.
    /// </summary>
    private static string? RunReason(LayoutRuntimeDefinition definition,
        AuthoredScheduleDefinition schedule)
    {
        if (!definition.AuthoredSchedules.IsPresent) return "schedule_retained_source_required";
        if (definition.AuthoredSchedules.UnsupportedReason is { } unsupported) return unsupported;
        if (schedule.UnsupportedReason is { } source) return source;
        if (NativeScheduleOperationRules.Refusal(definition, schedule.Id) is { } policyReason)
            return policyReason;
        if (schedule.Type != "none" || schedule.RepeatCount != 1)
            return "native_physical_schedule_type_unsupported";
        if (schedule.Legs.IsDefaultOrEmpty || schedule.Legs.Length > MaximumLegs)
            return "native_physical_schedule_path_limit";
        if (AuthoredScheduleDarkTail.OnlyByHand(definition, schedule))
            return "native_physical_schedule_dark_hand_over";
        if (schedule.ReleaseVariant != "atStopMarker" ||
            schedule.KeepPreviouslyActiveRoutes ||
            schedule.NoEnforcedReleaseOnTermination ||
            schedule.ReleaseDestinationBlock || schedule.ReleaseLastBlock)
            return "native_physical_schedule_release_unsupported";
        // The && binds tighter than ||, so this refuses when condition text is present but did not
        // parse, for the schedule or for any member.
        if (!string.IsNullOrEmpty(schedule.ConditionJson) && schedule.Condition is null ||
            schedule.Members.Any(row =>
                !string.IsNullOrEmpty(row.ConditionJson) && row.EntryCondition is null))
            return "schedule_condition_unsupported";
        if (schedule.Members.Any(row => row.CriticalSection))
            return "schedule_critical_section_unsupported";
        // Members are looked up by id for each leg; blocks are looked up for their detection kind.
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        var occupancy = definition.Blocks.ToDictionary(row => row.BlockId);
        for (var index = 0; index < schedule.Legs.Length; index++)
        {
            var leg = schedule.Legs[index];
            // Legs must chain: each leg starts at the member where the previous one ended, joins
            // two different blocks used forward, and the first and last legs need start- and
            // destination-forward members.
            if (!members.TryGetValue(leg.FromMemberId, out var from) ||
                !members.TryGetValue(leg.ToMemberId, out var to) ||
                from.BlockId == to.BlockId ||
                !from.UsageForward || !to.UsageForward ||
                index == 0 && !from.StartForward ||
                index == schedule.Legs.Length - 1 && !to.DestinationForward ||
                index > 0 && schedule.Legs[index - 1].ToMemberId != leg.FromMemberId)
                return "native_physical_schedule_leg_invalid";
            if (leg.UnsupportedReason is { } reason) return reason;
            if (from.UnsupportedReason is { } fromReason) return fromReason;
            if (to.UnsupportedReason is { } toReason) return toReason;
            // Both blocks need a detector, and a dark arrival block is allowed only when the leg
            // leaves a sensed block.
            if (!occupancy.TryGetValue(from.BlockId, out var fromOccupancy) ||
                fromOccupancy.Detection == BlockDetection.Undetected ||
                !occupancy.TryGetValue(to.BlockId, out var toOccupancy) ||
                toOccupancy.Detection == BlockDetection.Undetected ||
                toOccupancy.Detection == BlockDetection.Dark &&
                fromOccupancy.Detection != BlockDetection.Sensed)
                return "native_physical_schedule_detector_required";
            // A named route must be configured; a leg without one is planned
            // from the graph.
            if (leg.RouteId is { } routeId &&
                !definition.SignalInterlockingRoutes.Any(row =>
                    Guid.TryParse(row.Id, out var configured) && configured == routeId))
                return "native_physical_schedule_route_invalid";
        }
        return null;
    }

    /// <summary>
    /// Looks the schedule up by id; SingleOrDefault throws if two schedules share the id, and an
    /// unknown id is refused.
    /// </summary>
    internal static NativePhysicalSchedulePlanResult Prepare(
        LayoutRuntimeDefinition definition, Guid scheduleId, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId,
        Func<AuthoredScheduleLeg, bool>? available = null)
    {
        var schedule = definition.AuthoredSchedules.Schedules
            .SingleOrDefault(row => row.Id == scheduleId);
        return schedule is null
            ? Refuse("native_physical_schedule_unknown")
            : Prepare(definition, schedule, train, position, startBlockId, available);
    }

    /// <summary>
    /// Plans an authored schedule from the train's current position. The first successful candidate
    /// wins; otherwise the first candidate's refusal is returned.
    /// </summary>
    internal static NativePhysicalSchedulePlanResult Prepare(
        LayoutRuntimeDefinition definition, AuthoredScheduleDefinition schedule,
        SoftwareConsistDefinition train, NativePhysicalPositionEstimate position,
        Guid startBlockId, Func<AuthoredScheduleLeg, bool>? available = null)
    {
        if (DefinitionReason(definition, schedule) is { } reason)
            return Refuse(reason);
        if (!AnchorResolved(train, position))
            return Refuse("native_physical_schedule_anchor_required");
        // From here on the plan starts at the planning head, not the raw estimate; atRest and
        // atNode pass on how that head was placed.
        if (PlanningHead(definition, position, startBlockId, out var atRest, out var atNode)
            is not { } head)
            return Refuse("native_physical_schedule_anchor_required");
        position = head;
        if (schedule.PathGraph)
        {
            // Only paths leaving from the start block and allowed by the availability filter are
            // candidates, tried in enumeration order.
            var paths = AuthoredSchedulePathGraph.Paths(
                schedule, startBlockId, available, MaximumLegs);
            if (paths.IsEmpty) return Refuse("native_physical_schedule_start_block_mismatch");
            NativePhysicalSchedulePlanResult? first = null;
            foreach (var graphPath in paths)
            {
                var trimmed = AuthoredScheduleDarkTail.Trim(
                    definition, AuthoredSchedulePathGraph.Definition(schedule, graphPath),
                    out var darkBlock);
                var path = PrepareFirst(definition, [trimmed], train, position, startBlockId,
                    atRest, atNode);
                if (path.Success) return path with
                {
                    GraphPath = graphPath,
                    Plan = path.Plan! with { HandOverDarkBlockId = darkBlock }
                };
                first ??= path;
            }
            // paths is not empty here, and each loop pass either returns or sets first, so first
            // holds the first candidate's refusal.
            return first!;
        }
        var runnable = AuthoredScheduleDarkTail.Trim(
            definition, schedule, out var trailingBlock);
        // A schedule may be joined at any window that starts in the train's block.
        var windows = AuthoredSchedulePathWindow.From(runnable, startBlockId);
        if (windows.IsEmpty) return Refuse("native_physical_schedule_start_block_mismatch");
        var result = PrepareFirst(definition,
            windows.Select(window => window.Slice(runnable)), train, position, startBlockId,
            atRest, atNode);
        // The dark hand-over block is attached only when the chosen window runs to the schedule's
        // final member; an earlier window leaves the tail to later planning.
        return result is { Success: true, Plan: { } plan } && trailingBlock.HasValue &&
            plan.Legs[^1].ToMemberId == runnable.Legs[^1].ToMemberId
            ? result with { Plan = plan with { HandOverDarkBlockId = trailingBlock } }
            : result;
    }

    /// <summary>
    /// Re-plans a path-graph schedule after its first fromLeg legs have run, keeping those legs and
    /// appending a freshly planned remainder.
    /// </summary>
    internal static NativePhysicalSchedulePlanResult PrepareContinuation(
        LayoutRuntimeDefinition definition, AuthoredScheduleDefinition schedule,
        NativePhysicalSchedulePlan plan, AuthoredScheduleGraphPath path, int fromLeg,
        SoftwareConsistDefinition train, NativePhysicalPositionEstimate position)
    {
        // fromLeg counts completed legs and must leave at least one leg to plan, e.g. with 4
        // planned legs only 1 to 3 are accepted.
        if (!schedule.PathGraph || fromLeg < 1 || fromLeg >= plan.Legs.Length ||
            fromLeg >= path.Legs.Length)
            return Refuse("native_physical_schedule_leg_invalid");
        var runnable = AuthoredScheduleDarkTail.Trim(
            definition, AuthoredSchedulePathGraph.Definition(schedule, path), out var darkBlock);
        if (RunReason(definition, runnable) is { } reason) return Refuse(reason);
        // The completed prefix must match the new path leg for leg, comparing members and route,
        // or the continuation is refused as a changed path.
        for (var leg = 0; leg < fromLeg; leg++)
            if (runnable.Legs[leg].FromMemberId != plan.Legs[leg].FromMemberId ||
                runnable.Legs[leg].ToMemberId != plan.Legs[leg].ToMemberId ||
                runnable.Legs[leg].RouteId != plan.Legs[leg].RouteId)
                return Refuse("native_physical_schedule_path_changed");
        if (!AnchorResolved(train, position))
            return Refuse("native_physical_schedule_anchor_required");
        // Re-base the continuation at the stop position of the last completed
        // leg, or at the end of its final span where it has no stop target.
        var completed = plan.Legs[fromLeg - 1];
        var terminal = completed.Spans[^1];
        position = position with
        {
            EdgeId = terminal.EdgeId,
            OffsetMm = completed.StopTarget?.StopOffsetMm ?? terminal.ToMm,
            EstimatedForward = plan.Forward,
            ForwardAlongEdge = terminal.AlongEdge == plan.Forward,
            BlockId = null,
            BlockEntryEdgeId = null,
            AwaitingBlockEntry = false
        };
        // The remainder keeps the schedule's members and settings and drops the completed legs.
        var remaining = runnable with
        {
            Legs = [.. runnable.Legs.Skip(fromLeg)]
        };
        // Only schedules that have found legs search for their path on arrival.
        var found = AuthoredScheduleFoundPath.HasFoundLegs(definition, runnable)
            ? new AuthoredScheduleFoundPath(definition, false)
            : null;
        // The suffix starts at rest in the completed leg's destination block, so an unmeasured
        // current edge is allowed and found legs search from a stop.
        var suffix = new NativePhysicalSchedulePlanner(definition).Prepare(
            remaining, train, position, completed.DestinationBlockId, found,
            startsAtRest: true);
        if (!suffix.Success) return suffix;
        // Suffix legs are renumbered and shifted to continue the distances, e.g. a completed leg
        // starting at 1200 mm with an 800 mm stop distance turns a suffix start of 300 mm into
        // 2300 mm.
        var legs = plan.Legs.Take(fromLeg).ToImmutableArray();
        var builder = legs.ToBuilder();
        foreach (var leg in suffix.Plan!.Legs)
            builder.Add(leg with
            {
                Index = fromLeg + leg.Index,
                StartDistanceMm = completed.StartDistanceMm + completed.StopDistanceMm +
                    leg.StartDistanceMm
            });
        // The result carries the graph path it was planned for and the suffix's found legs only.
        return new NativePhysicalSchedulePlanResult(true, null,
            plan with { Legs = builder.ToImmutable(), HandOverDarkBlockId = darkBlock })
        {
            GraphPath = path,
            FoundLegs = suffix.FoundLegs
        };
    }

    /// <summary>Plans a client Run to destination as a one-leg authored
    /// schedule.</summary>
    internal static NativePhysicalSchedulePlanResult PrepareDirect(
        LayoutRuntimeDefinition definition, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId, Guid destinationBlockId,
        out RunToPath? path)
        => PrepareDirect(definition, train, position, startBlockId, destinationBlockId,
            RunToReversalAllowance.None, out path, out _);

    /// <summary>
    /// Searches a path to the destination with the Run-To finder, maps any refusal to a reason, and
    /// plans the found path as a one-leg schedule.
    /// </summary>
    internal static NativePhysicalSchedulePlanResult PrepareDirect(
        LayoutRuntimeDefinition definition, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId, Guid destinationBlockId,
        RunToReversalAllowance reversal, out RunToPath? path, out RunToPathResult? found)
    {
        path = null;
        found = null;
        if (!AnchorResolved(train, position))
            return Refuse("native_physical_schedule_anchor_required");
        if (PlanningHead(definition, position, startBlockId, out var atRest, out var atNode)
            is not { } head)
            return Refuse("native_physical_schedule_anchor_required");
        position = head;
        // Undetected blocks are closed to the search.
        var closedBlocks = definition.Blocks
            .Where(row => row.Detection == BlockDetection.Undetected)
            .Select(row => row.BlockId).ToHashSet();
        // The third argument is true when the train travels in the start edge's own direction;
        // undetected blocks are closed to the search.
        found = new RunToPathFinder(definition, false).Find(
            startBlockId, position.EdgeId, position.ForwardAlongEdge == position.EstimatedForward,
            destinationBlockId, closedBlocks, reversal, atRest);
        if (found.ReversesAtStart)
            return Refuse("native_physical_schedule_run_to_reversing");
        var direct = found.Path;
        // Each finder refusal maps to its own reason, and the finder's unmeasured block, if any,
        // is reported with it; an unmapped refusal becomes the generic no-path reason.
        if (direct is null)
            return Refuse(found.Refusal switch
            {
                RunToPathRefusal.BlockLengthRequired => "native_physical_schedule_run_to_block_length_required",
                RunToPathRefusal.BlockLengthUnusable => "native_physical_schedule_run_to_block_length_unusable",
                RunToPathRefusal.NotPlaced => "native_physical_schedule_run_to_train_not_placed",
                RunToPathRefusal.AlreadyThere => "native_physical_schedule_run_to_already_there",
                RunToPathRefusal.ReverseRequired => "native_physical_schedule_run_to_reverse_required",
                RunToPathRefusal.DarkBoundary => "native_physical_schedule_run_to_dark_boundary",
                RunToPathRefusal.TrailingPointOnly => "native_physical_schedule_run_to_turnout_trailing_point_only",
                RunToPathRefusal.NoPlaceToReverse => "native_physical_schedule_run_to_no_place_to_reverse",
                _ => "native_physical_schedule_run_to_no_path"
            }, found.UnmeasuredBlockId);
        return PrepareFoundDirect(definition, train, position, startBlockId, direct,
            atRest, atNode, out path);
    }

    /// <summary>Plans the same retained-geometry drive for a server spontaneous
    /// origin.</summary>
    internal static NativePhysicalSchedulePlanResult PrepareSpontaneous(
        LayoutRuntimeDefinition definition, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId,
        IReadOnlySet<Guid> closedBlocks, out RunToPath? path)
    {
        path = null;
        if (!AnchorResolved(train, position))
            return Refuse("native_physical_schedule_anchor_required");
        if (PlanningHead(definition, position, startBlockId, out var atRest, out var atNode)
            is not { } head)
            return Refuse("native_physical_schedule_anchor_required");
        position = head;
        // The caller's closed set is copied before undetected blocks are added, so it is not
        // changed.
        var closed = closedBlocks.ToHashSet();
        closed.UnionWith(definition.Blocks
            .Where(row => row.Detection == BlockDetection.Undetected)
            .Select(row => row.BlockId));
        // A spontaneous search has no destination; the finder chooses one from the start, and a
        // missing path is refused without a finer reason.
        if (new RunToPathFinder(definition, false).FindSpontaneous(
                startBlockId, position.EdgeId,
                position.ForwardAlongEdge == position.EstimatedForward, closed, atRest).Path
            is not { } direct)
            return Refuse("native_physical_schedule_run_to_no_path");
        return PrepareFoundDirect(definition, train, position, startBlockId, direct,
            atRest, atNode, out path);
    }

    /// <summary>
    /// Checks detection along a path the Run-To finder found, then plans it as a one-leg schedule;
    /// path is set only once those checks pass.
    /// </summary>
    private static NativePhysicalSchedulePlanResult PrepareFoundDirect(
        LayoutRuntimeDefinition definition, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId, RunToPath direct,
        bool headAtRest, bool headAtNode, out RunToPath? path)
    {
        path = null;
        var blockOccupancy = definition.Blocks.ToDictionary(row => row.BlockId);
        // A block missing from the definition counts as undetected, so it also refuses the path.
        BlockDetection Detection(Guid id) =>
            blockOccupancy.TryGetValue(id, out var occupancy)
                ? occupancy.Detection
                : BlockDetection.Undetected;
        // A path through an undetected or unknown block is refused.
        if (direct.Blocks.Any(id => Detection(id) == BlockDetection.Undetected))
            return Refuse("native_physical_schedule_detector_required");
        // The destination must be detected; a dark destination is accepted
        // only from a detected origin.
        if (Detection(direct.Blocks[^1]) != BlockDetection.Sensed &&
            (Detection(direct.Blocks[^1]) != BlockDetection.Dark ||
                Detection(direct.Blocks[0]) != BlockDetection.Sensed))
            return Refuse("native_physical_schedule_detector_required");
        // The direct schedule plans without a found-path finder; its leg follows the found edges
        // through DirectPath.
        path = direct;
        return new NativePhysicalSchedulePlanner(definition).Prepare(
            RunToDirectSchedule.Build(direct), train, position, startBlockId, null,
            headAtRest, headAtNode);
    }

    // A train placed in its start block is planned from the block end of the
    // edge it entered by; a train not placed in a block is planned from its
    // own edge position.
    internal static NativePhysicalPositionEstimate? PlanningHead(
        LayoutRuntimeDefinition definition, NativePhysicalPositionEstimate position,
        Guid startBlockId, out bool atRest, out bool atNode)
    {
        // A position without a block is returned unchanged, with both flags false.
        atRest = false;
        atNode = false;
        if (position.BlockId is not { } startBlock) return position;
        // A train still awaiting block entry is accepted only where the
        // block's length is unknown.
        bool lengthless = position.AwaitingBlockEntry &&
            NativePhysicalBlockGeometry.UnknownLength(definition, [startBlock]).Contains(startBlock);
        // The head needs its start block, a recorded entry edge that exists once in the definition
        // and touches that block, and, if still awaiting entry, a block of unknown length.
        if (startBlock != startBlockId ||
            position.AwaitingBlockEntry && !lengthless ||
            position.BlockEntryEdgeId is not { } entry ||
            definition.Edges.SingleOrDefault(row => row.Id == entry) is not { } entryEdge ||
            entryEdge.SourceNodeId != startBlock && entryEdge.TargetNodeId != startBlock)
            return null;
        // Example: if the entry edge's target is the block and the train moves along the edge,
        // toNode and along are true and the head sits at offset LengthMm; if the source is the
        // block, it sits at offset 0.
        var forward = position.ForwardAlongEdge == position.EstimatedForward;
        var toNode = entryEdge.TargetNodeId == startBlock;
        var along = forward == toNode;
        atRest = forward;
        atNode = true;
        // ForwardAlongEdge is set so that comparing it with EstimatedForward again yields along,
        // the test every later step uses.
        return position with
        {
            EdgeId = entry,
            OffsetMm = toNode ? entryEdge.LengthMm : 0,
            ForwardAlongEdge = along == position.EstimatedForward,
            BlockId = null,
            BlockEntryEdgeId = null,
            AwaitingBlockEntry = false
        };
    }

    /// <summary>
    /// The train must have ids and power units, the estimate must belong to it and to one of its
    /// locomotives, be anchored, at speed step 1 or below, without an error reason or unresolved
    /// travel, and have a finite offset.
    /// </summary>
    private static bool AnchorResolved(SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position) =>
        train.TrainId != Guid.Empty && train.ConsistId != Guid.Empty &&
        !train.PowerUnits.IsDefaultOrEmpty &&
        position.TrainId == train.TrainId &&
        train.PowerUnits.Any(row => row.LocoId == position.LocomotiveId) &&
        position.AnchorId != Guid.Empty &&
        position.EstimatedSpeedStep <= 1 &&
        position.Reason == null && position.UnresolvedTravelMm == 0 &&
        // Never ask the native walker to re-apply a non-finite anchor offset.
        double.IsFinite(position.OffsetMm);

    /// <summary>
    /// Tries candidate schedules in order and returns the first plan that succeeds, or else the
    /// first refusal; an empty candidate list gives the leg-invalid reason.
    /// </summary>
    private static NativePhysicalSchedulePlanResult PrepareFirst(
        LayoutRuntimeDefinition definition, IEnumerable<AuthoredScheduleDefinition> paths,
        SoftwareConsistDefinition train, NativePhysicalPositionEstimate position,
        Guid startBlockId, bool headAtRest, bool headAtNode)
    {
        NativePhysicalSchedulePlanResult? first = null;
        foreach (var path in paths)
        {
            // Preflight every candidate first. An unusable candidate cannot
            // mask a later usable member of a declared set.
            if (RunReason(definition, path) is { } reason)
                first ??= Refuse(reason);
            else
            {
                var composed = PrepareComposed(definition, path, train, position, startBlockId,
                    headAtRest, headAtNode);
                if (composed.Success) return composed;
                first ??= composed;
            }
        }
        return first ?? Refuse("native_physical_schedule_leg_invalid");
    }

    /// <summary>
    /// Gives each candidate its own planner instance, and so a full search budget; a found-path
    /// finder is created only when the schedule has legs to find.
    /// </summary>
    private static NativePhysicalSchedulePlanResult PrepareComposed(
        LayoutRuntimeDefinition definition, AuthoredScheduleDefinition path,
        SoftwareConsistDefinition train, NativePhysicalPositionEstimate position,
        Guid startBlockId, bool headAtRest, bool headAtNode) =>
        new NativePhysicalSchedulePlanner(definition).Prepare(path, train, position,
            startBlockId, AuthoredScheduleFoundPath.HasFoundLegs(definition, path)
                ? new AuthoredScheduleFoundPath(definition, false)
                : null, headAtRest, headAtNode);

    /// <summary>
    /// Walks the legs in order, resolving each into spans from the previous leg's stop, and returns
    /// a plan whose leg start distances add up along the schedule.
    /// </summary>
    private NativePhysicalSchedulePlanResult Prepare(
        AuthoredScheduleDefinition schedule, SoftwareConsistDefinition train,
        NativePhysicalPositionEstimate position, Guid startBlockId,
        AuthoredScheduleFoundPath? finder = null, bool startsAtRest = false,
        // The train's head stands at the block end of its start edge, so an
        // unmeasured start edge is accepted.
        bool headAtNode = false)
    {
        // The head edge must exist and be measured, unless the train starts at rest or at a block
        // node, and the offset must lie within the edge.
        if (!edges.TryGetValue(position.EdgeId, out var headEdge) ||
            (!headEdge.IsMeasured && !startsAtRest && !headAtNode) ||
            position.OffsetMm < 0 || position.OffsetMm > headEdge.LengthMm ||
            !blocks.Contains(startBlockId))
            return Refuse("native_physical_schedule_anchor_required");
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        // Members are assumed to cover every leg, as RunReason checks; only the first leg's origin
        // block is compared with the start block.
        if (members[schedule.Legs[0].FromMemberId].BlockId != startBlockId)
            return Refuse("native_physical_schedule_start_block_mismatch");
        // Cursor state carried between legs: the edge, the offset on it in millimetres and whether
        // travel follows the edge's direction.
        var cursorEdge = position.EdgeId;
        var distance = position.OffsetMm;
        var forward = position.ForwardAlongEdge == position.EstimatedForward;
        var output = ImmutableArray.CreateBuilder<NativePhysicalScheduleLeg>();
        var foundOutput = ImmutableArray.CreateBuilder<RunToPath>();
        var total = 0.0;
        foreach (var leg in schedule.Legs)
        {
            var from = members[leg.FromMemberId];
            var to = members[leg.ToMemberId];
            SignalRoutePlan? route = null;
            // Run-To path takes precedence over a leg's route id.
            var direct = schedule.DirectPath;
            RunToPath? foundLeg = null;
            // A direct Run-To path applies to every leg, and a found leg to any leg without a
            // route id; otherwise a named route is used, and with none the leg is planned from the
            // graph alone.
            if (direct is not null)
            {
                route = RunToDirectSchedule.Plan(direct);
            }
            else if (leg.RouteId is null && finder is not null)
            {
                // Later legs, or a continuation, always search from a stop, so the finder treats
                // them as starting at rest.
                foundLeg = finder.FindLeg(from.BlockId, to.BlockId, cursorEdge, forward,
                    out var refusal, out var unmeasured, startsAtRest || output.Count > 0);
                if (foundLeg is null) return Refuse(refusal!, unmeasured);
                route = RunToDirectSchedule.Plan(foundLeg);
            }
            else if (leg.RouteId is { } routeId &&
                     (!routes.TryGetValue(routeId, out route) || route.RefusalReason != null))
                return Refuse("native_physical_schedule_route_invalid");
            // Block order the walk must pass through; with no route it is just the origin and
            // destination.
            Guid[] ordered = [from.BlockId, to.BlockId];
            Guid? entranceNode = null;
            IReadOnlySet<Guid>? entranceDepartures = null;
            if (route is not null)
            {
                // Here blocks is the route's ordered list, which hides the field of the same name;
                // the leg must run forward within it.
                var blocks = route.OrderedBlocks.ToList();
                var fromIndex = blocks.IndexOf(from.BlockId);
                var toIndex = blocks.IndexOf(to.BlockId);
                if (toIndex < 0 || fromIndex >= toIndex)
                    return Refuse("native_physical_schedule_route_membership_invalid");
                // When the origin is on the route, the leg takes the route's blocks from origin to
                // destination inclusive.
                if (fromIndex >= 0)
                    ordered = blocks.Skip(fromIndex).Take(toIndex - fromIndex + 1).ToArray();
                else if (definition.SignalMasts.SingleOrDefault(row => row.MastId == route.EntranceMastId) is not { } entrance ||
                         !nodes.ContainsKey(entrance.NodeId) ||
                         definition.Blocks.Any(row => row.BlockId == entrance.NodeId))
                    return Refuse("native_physical_schedule_entrance_unresolved");
                else
                {
                    // When the origin is not on the route, the leg enters through the route's
                    // entrance mast, a graph node that is not a block, and may leave it only by
                    // the mast's first-hop edges.
                    entranceNode = entrance.NodeId;
                    entranceDepartures = EntranceDepartures(entrance);
                    if (entranceDepartures.Count == 0)
                        return Refuse("native_physical_schedule_entrance_unresolved");
                    ordered = [from.BlockId, entrance.NodeId, .. blocks.Take(toIndex + 1)];
                }
            }
            // Only the first leg checks that the head edge is reached from the origin block; later
            // legs start where the previous leg stopped.
            if (output.Count == 0 && !StartReachesHead(
                    from.BlockId, cursorEdge, forward, route, entranceNode, out var startReason,
                    out var startBlock))
                return Refuse(startReason ?? "native_physical_schedule_start_anchor_mismatch",
                    startBlock);
            // With a direct or found path, the walk may use only that path's edges plus the edge
            // it starts on.
            var resolved = ResolveLeg(cursorEdge, distance, forward, ordered, route, entranceNode,
                entranceDepartures, out var reason, out var unmeasuredBlock,
                (direct is not null ? direct.Edges.Append(position.EdgeId).ToHashSet() : null)
                    ?? (foundLeg is not null ? foundLeg.Edges.Append(cursorEdge).ToHashSet() : null));
            if (resolved is null) return Refuse(reason!, unmeasuredBlock);
            // The last span gives the arrival edge and direction used to look up stop geometry.
            var terminal = resolved.Value[^1];
            // Declared stop geometry may mark the stop position inside the
            // arrival block for the direction the leg enters it.
            var routeStop = definition.BlockStopGeometry is { } stopGeometry
                ? OrganizationBlockStopGeometry.Resolve(
                    stopGeometry, to.BlockId, terminal.EdgeId, terminal.AlongEdge)
                : null;
            if (routeStop?.Reason is { } routeStopReason)
                return Refuse(routeStopReason, to.BlockId);
            // Without declared stop geometry, a block that carries markers is
            // not planned.
            if (definition.BlockStopGeometry is null &&
                BlockMarkerSources.HasMarkers(definition, to.BlockId))
                return Refuse("native_physical_schedule_stop_geometry_unresolved");
            // Marker stops are read only when declared stop geometry gave neither a target nor a
            // reason for this arrival.
            var routeMarkerStop = routeStop is null || routeStop.Target is null && routeStop.Reason is null
                ? OrganizationBlockStopGeometry.ResolveMarkers(
                    definition, to.BlockId, terminal.EdgeId, terminal.AlongEdge)
                : null;
            var routeGeometry = routeStop?.Target;
            // A declared stop target must match the arrival block, edge and direction, the last
            // span must end at that block, and its offset must lie within the span, within
            // Epsilon.
            if (routeGeometry is not null &&
                (routeGeometry.BlockId != to.BlockId ||
                 routeGeometry.EdgeId != terminal.EdgeId ||
                 routeGeometry.AlongEdge != terminal.AlongEdge ||
                 terminal.EndNodeId != to.BlockId ||
                 routeGeometry.StopOffsetMm < Math.Min(terminal.FromMm, terminal.ToMm) - Epsilon ||
                 routeGeometry.StopOffsetMm > Math.Max(terminal.FromMm, terminal.ToMm) + Epsilon))
                return Refuse("native_physical_schedule_stop_geometry_unresolved");
            // Marker evidence is confined to the declared arrival block.
            output.Add(new NativePhysicalScheduleLeg(
                output.Count, from.MemberId, to.MemberId, from.BlockId, to.BlockId, leg.RouteId,
                position.EstimatedForward, resolved.Value, total, true,
                to.WaitingTimeMs, to.AdditionalStartDelayMs,
                routeGeometry, route?.Turnouts.ToImmutableDictionary()
                    ?? ImmutableDictionary<TurnoutIdentity, string>.Empty)
            {
                MarkerStop = routeMarkerStop?.MarkerStop,
                ListedMarkers = routeMarkerStop?.Listed.IsDefaultOrEmpty == false
                    ? routeMarkerStop.Listed : null
            });
            // One entry per leg, null for legs without a found path, so found legs keep leg
            // indexes.
            foundOutput.Add(foundLeg);
            // total becomes the next leg's start distance, so each leg starts where the previous
            // one stopped.
            total += output[^1].StopDistanceMm;
            cursorEdge = terminal.EdgeId;
            // The next leg continues from the stop target where one is set,
            // otherwise from the end of this leg's last span.
            distance = routeGeometry?.StopOffsetMm ?? terminal.ToMm;
            // The next leg leaves the stop in the same direction this leg arrived.
            forward = terminal.AlongEdge;
        }
        // The plan records the schedule source hash, the train and consist, the start block, the
        // anchor and the direction; FoundLegs is empty when no finder was used.
        return new NativePhysicalSchedulePlanResult(true, null,
            new NativePhysicalSchedulePlan(schedule.Id,
                definition.AuthoredSchedules.SourceSha256, train.TrainId, train.ConsistId,
                startBlockId, position.AnchorId, position.EstimatedForward, output.ToImmutable()))
        { FoundLegs = finder is null ? [] : foundOutput.ToImmutable() };
    }

    /// <summary>
    /// A refused result carries no plan, only the reason and the block it concerns.
    /// </summary>
    private static NativePhysicalSchedulePlanResult Refuse(string reason, Guid? block = null) =>
        new(false, reason, null) { BlockId = block };

    /// <summary>
    /// Finds the single span sequence from the cursor through the ordered blocks. It returns null
    /// with a reason when the search budget runs out, two walks succeed, any walk records an
    /// unresolved reason, or none reaches the last block.
    /// </summary>
    private ImmutableArray<NativePhysicalScheduleSpan>? ResolveLeg(Guid edgeId, double offset,
        bool along, Guid[] ordered, SignalRoutePlan? route, Guid? entranceNode,
        IReadOnlySet<Guid>? departures, out string? reason, out Guid? reasonBlock,
        IReadOnlySet<Guid>? onlyEdges = null)
    {
        var edge = edges[edgeId];
        // The exit offset is the end the train faces: the edge's length when travelling along it,
        // otherwise 0.
        var exit = along ? edge.LengthMm : 0;
        reason = null;
        reasonBlock = null;
        // Travelling against a one-way edge's direction is refused before any search.
        if (!along && !edge.IsBidirectional)
        {
            reason = "native_physical_schedule_direction_not_allowed";
            return null;
        }
        var oriented = along ? edge.TargetNodeId : edge.SourceNodeId;
        // The head edge is travelled when the train stands short of its exit,
        // or when it is unmeasured and leads elsewhere than the start block.
        var travelsHead = Math.Abs(exit - offset) > Epsilon ||
            !edge.IsMeasured && oriented != ordered[0];
        // Point requirements on the head edge are checked only when the head edge is actually
        // travelled; a geometry failure without its own reason becomes path-unresolved.
        if (!Geometry(edge, oriented, route, ordered[0],
                out reason, out reasonBlock, travelsHead))
        {
            reason ??= "native_physical_schedule_path_unresolved";
            return null;
        }
        var path = new List<NativePhysicalScheduleSpan>();
        // The head span runs from the current offset to the exit, e.g. 320 to 500 mm on a 500 mm
        // edge travelled along it.
        if (travelsHead) path.Add(Span(edge, offset, exit, along));
        // A head span leading into the start block is not counted as the
        // block's exit.
        var incomingRemainder = oriented == ordered[0] && path.Count == 1 ? 1 : 0;
        // Index of the next block in ordered to reach; ordered[0] is the origin, taken as reached.
        var next = 1;
        // If the head faces a block or the entrance other than the origin, it must be the next
        // expected block, which then counts as reached.
        if (blocks.Contains(oriented) || oriented == entranceNode)
        {
            if (oriented != ordered[0])
            {
                if (oriented != ordered[next])
                {
                    reason = "native_physical_schedule_direction_mismatch";
                    return null;
                }
                next++;
            }
        }
        // At most two solutions are kept: the second only proves ambiguity.
        var solutions = new List<ImmutableArray<NativePhysicalScheduleSpan>>(2);
        // The head edge is marked visited so walks never turn back over it.
        var visited = new HashSet<Guid> { edgeId };
        string? unresolved = null;
        Guid? unresolvedBlock = null;
        // A walk stops at a turnout that may only be passed on its trailing
        // point; if every walk did, the refusal says so.
        var designations = BlockDesignations.For(definition);
        var trailingRefused = false;
        // Depth-first walk with backtracking; path and visited hold the current walk, and next
        // counts blocks reached so far.
        void Search(Guid nodeId, Guid previousEdge, int next)
        {
            // Any further search stops once the budget is spent or a second solution is found.
            if (--remainingSearch < 0 || solutions.Count > 1) return;
            if (next == ordered.Length)
            {
                // Without a route, the leg must leave the start block by
                // exactly one edge beyond the head span.
                if (path.Count == 0 ||
                    route is null && path.Count - incomingRemainder != 1) return;
                solutions.Add(path.ToImmutableArray());
                return;
            }
            // A walk at the span limit records the path-limit reason, which refuses the leg.
            if (path.Count >= MaximumPathEdges)
            {
                unresolved = "native_physical_schedule_path_limit";
                return;
            }
            // Exit and bumper nodes end the network, so a walk never continues past them.
            if (nodes[nodeId].Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) return;
            foreach (var candidate in adjacency[nodeId])
            {
                if (--remainingSearch < 0 || solutions.Count > 1) return;
                // Skips the edge just used, edges already on this walk, wrong-way one-way edges,
                // edges outside onlyEdges, and entrance-node edges that are not the mast's
                // departures.
                if (candidate.Id == previousEdge || visited.Contains(candidate.Id) ||
                    !candidate.IsBidirectional && candidate.SourceNodeId != nodeId ||
                    onlyEdges is not null && !onlyEdges.Contains(candidate.Id) ||
                    nodeId == entranceNode && departures?.Contains(candidate.Id) != true)
                    continue;
                var entering = candidate.SourceNodeId == nodeId
                    ? candidate.TargetNodeId : candidate.SourceNodeId;
                // Entering any block or the entrance is allowed only if it is the next one
                // expected; plain track nodes between blocks are passed freely.
                if ((blocks.Contains(entering) || entering == entranceNode) &&
                    entering != ordered[next])
                    continue;
                // A failed edge check prunes the edge; the first non-null reason is kept and later
                // refuses the whole leg.
                if (!Geometry(candidate, entering, route, ordered[0], out var geometryReason,
                        out var geometryBlock))
                {
                    if (unresolved is null)
                    {
                        unresolved = geometryReason;
                        unresolvedBlock = geometryBlock;
                    }
                    continue;
                }
                // At a junction the edge pair must be admitted by the point plan.
                if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                    !JunctionTraversal.Admits(nodeId, edges.GetValueOrDefault(previousEdge),
                        candidate, TryPoint, JunctionTraversal.AdmittedOnPath))
                {
                    unresolved ??= "native_physical_schedule_point_plan_required";
                    continue;
                }
                // A trailing-point-only turnout forbids entering it on its toe.
                if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                    designations.TrailingPointOnly(nodeId) &&
                    JunctionTraversal.Facing(nodeId, edges.GetValueOrDefault(previousEdge), candidate, TryPoint))
                {
                    trailingRefused = true;
                    continue;
                }
                // Whole edges become spans from 0 to LengthMm or back, by travel direction.
                var forward = candidate.SourceNodeId == nodeId;
                path.Add(Span(candidate, forward ? 0 : candidate.LengthMm,
                    forward ? candidate.LengthMm : 0, forward));
                visited.Add(candidate.Id);
                // next advances only on entering a block or the entrance node.
                Search(entering, candidate.Id,
                    blocks.Contains(entering) || entering == entranceNode ? next + 1 : next);
                // Undo this step so sibling edges are tried from the same walk.
                visited.Remove(candidate.Id);
                path.RemoveAt(path.Count - 1);
            }
        }
        // The walk starts from the node the head faces, with the head edge as the previous edge.
        Search(oriented, edgeId, next);
        // Budget exhaustion is reported first, as it may have cut other walks short.
        if (remainingSearch < 0)
        {
            reason = "native_physical_schedule_path_limit";
            return null;
        }
        if (solutions.Count > 1)
        {
            reason = "native_physical_schedule_path_ambiguous";
            return null;
        }
        // Any recorded unresolved reason refuses the leg, even when one walk succeeded.
        if (unresolved != null)
        {
            reason = unresolved;
            reasonBlock = unresolvedBlock;
            return null;
        }
        if (solutions.Count == 0)
        {
            // A walk that stopped on a turnout trailing point is the more precise
            // account of why no path was found than generic unresolved geometry.
            reason = trailingRefused
                ? "turnout_trailing_point_only"
                : "native_physical_schedule_path_unresolved";
            return null;
        }
        return solutions[0];
    }

    // The head edge is accepted when either of its ends is the start block.
    // Otherwise, along a route, it must be reached from the start block
    // through track outside other blocks, in the train's direction, by
    // exactly one walk.
    private bool StartReachesHead(
        Guid origin, Guid headEdge, bool along, SignalRoutePlan? route, Guid? entrance,
        out string? reason, out Guid? reasonBlock)
    {
        var edge = edges[headEdge];
        reasonBlock = null;
        // The head's facing end being the origin covers a train at the origin's boundary, heading
        // along its edge.
        if ((along ? edge.TargetNodeId : edge.SourceNodeId) == origin)
        {
            reason = null;
            return true;
        }
        // The head's trailing end being the origin covers a train that has just left the origin
        // onto this edge.
        if ((along ? edge.SourceNodeId : edge.TargetNodeId) == origin)
        {
            reason = null;
            return true;
        }
        // Counts walks from the origin that meet the head edge travelling in the train's
        // direction; more than one makes the start ambiguous.
        var found = 0;
        var visited = new HashSet<Guid>();
        string? unresolved = null;
        Guid? unresolvedBlock = null;
        // Depth-first walk from the origin, with entering as the edge last used, for the junction
        // check.
        void Search(Guid node, RuntimeGraphEdge? entering, int depth)
        {
            if (--remainingSearch < 0 || found > 1) return;
            if (depth >= MaximumPathEdges)
            {
                unresolved = "native_physical_schedule_path_limit";
                return;
            }
            // Each outgoing candidate is checked for direction, geometry and junction admission
            // before it may count or extend the walk.
            foreach (var candidate in adjacency[node])
            {
                if (--remainingSearch < 0 || found > 1) return;
                if (visited.Contains(candidate.Id)) continue;
                if (!candidate.IsBidirectional && candidate.SourceNodeId != node) continue;
                if (!Geometry(candidate, candidate.SourceNodeId == node
                        ? candidate.TargetNodeId : candidate.SourceNodeId,
                        route, origin, out var geometryReason, out var geometryBlock))
                {
                    if (unresolved is null)
                    {
                        unresolved = geometryReason;
                        unresolvedBlock = geometryBlock;
                    }
                    continue;
                }
                if (nodes[node].Kind == RuntimeGraphNodeKind.Junction &&
                    !JunctionTraversal.Admits(node, entering, candidate, TryPoint,
                        JunctionTraversal.AdmittedOnPath))
                {
                    unresolved ??= "native_physical_schedule_point_plan_required";
                    continue;
                }
                var forward = candidate.SourceNodeId == node;
                // Meeting the head edge ends that walk; it counts only when the edge is travelled
                // the same way as the train.
                if (candidate.Id == headEdge)
                {
                    if (forward == along) found++;
                    continue;
                }
                var nextEntering = forward ? candidate.TargetNodeId : candidate.SourceNodeId;
                // Without a route only edges leaving the origin are tried; with one, walks never
                // re-enter the origin, the entrance or any block.
                if (route is null || nextEntering == origin ||
                    nextEntering == entrance ||
                    blocks.Contains(nextEntering)) continue;
                // A terminal departure is the network boundary, never a route option.
                if (nodes[nextEntering].Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) continue;
                visited.Add(candidate.Id);
                Search(nextEntering, candidate, depth + 1);
                visited.Remove(candidate.Id);
            }
        }
        // This walk spends the same instance budget as ResolveLeg.
        Search(origin, null, 0);
        // Budget exhaustion takes precedence, then ambiguity, then the first geometry or point
        // reason.
        reason = remainingSearch < 0 ? "native_physical_schedule_path_limit"
            : found > 1 ? "native_physical_schedule_path_ambiguous"
            : unresolved;
        // The block is reported only with a geometry reason, not with limit or ambiguity reasons.
        if (reason == unresolved) reasonBlock = unresolvedBlock;
        return reason == null && found == 1;
    }

    /// <summary>
    /// Checks whether an edge may be travelled into the node entering: not into a lengthless block,
    /// both ends known, no movable or unknown nodes, and any required points stated and, when
    /// planned, set the same way by the route.
    /// </summary>
    private bool Geometry(RuntimeGraphEdge edge, Guid entering, SignalRoutePlan? route,
        Guid origin, out string? reason, out Guid? lengthlessBlock, bool plannedPoints = true)
    {
        reason = null;
        lengthlessBlock = null;
        // The origin is passed so the geometry helper can judge entry relative to the start block.
        if (NativePhysicalBlockGeometry.LengthlessEntered(edge, entering, origin, lengthless)
            is { } entered)
        {
            // Never synthesize distance through a lengthless passage.
            reason = unusableLengths.Contains(entered)
                ? "schedule_block_length_unusable"
                : "schedule_block_length_required";
            lengthlessBlock = entered;
            return false;
        }
        // An edge whose endpoint is missing from the node table cannot be measured or walked.
        if (!nodes.TryGetValue(edge.SourceNodeId, out var source) ||
            !nodes.TryGetValue(edge.TargetNodeId, out var target))
        {
            reason = "native_physical_schedule_path_unresolved";
            return false;
        }
        // Curved track, turntables, transfers, lifts and unknown nodes need alignment that this
        // planner does not plan, so such edges are refused.
        if (new[] { source.Kind, target.Kind }.Any(kind =>
                kind is RuntimeGraphNodeKind.CurvedTrack or RuntimeGraphNodeKind.Turntable
                    or RuntimeGraphNodeKind.Transfer or RuntimeGraphNodeKind.Lift
                    or RuntimeGraphNodeKind.Unknown))
        {
            reason = "native_physical_schedule_movable_alignment_required";
            return false;
        }
        // Each required state names a turnout point that must resolve to a node in this graph.
        foreach (var constraint in edge.RequiredTurnoutStates)
        {
            if (!TryPoint(constraint.TurnoutCellId, out var point))
            {
                reason = "native_physical_schedule_point_plan_required";
                return false;
            }
            // State names are matched without regard to case; normal, closed or straight mean
            // Normal, and reverse, thrown or diverging mean Reverse.
            var expected = constraint.RequiredState.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => "Normal",
                "reverse" or "thrown" or "diverging" => "Reverse",
                _ => null
            };
            if (expected is null)
            {
                reason = "native_physical_schedule_point_plan_required";
                return false;
            }
            // Where points are planned, the route must name each required
            // point, and its planned state must match the edge's requirement.
            if (plannedPoints)
            {
                if (route is null || !route.Turnouts.TryGetValue(point, out var required))
                {
                    reason = "native_physical_schedule_point_plan_required";
                    return false;
                }
                // A route setting the point the other way returns false with no reason, so a walk
                // simply prunes this edge.
                if (expected != required) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parses a point identity and rebinds a cell id to its turnout node; it succeeds only if the
    /// resulting node is in the graph.
    /// </summary>
    private bool TryPoint(string? text, out TurnoutIdentity id)
    {
        if (!TurnoutIdentity.TryParse(text, out id)) return false;
        // An identity this definition declares by cell guid rebinds to the
        // declared node; any other already names a node directly.
        if (cellNodes.TryGetValue(id.NodeId, out var nodeId)) id = new TurnoutIdentity(nodeId, id.Points);
        return nodes.ContainsKey(id.NodeId);
    }

    /// <summary>
    /// Resolves the edges a train may take on leaving the entrance mast's node in its facing
    /// direction.
    /// </summary>
    private IReadOnlySet<Guid> EntranceDepartures(SignalMastDefinition mast)
    {
        // All nodes go into the topology, but only edges at the mast node do, so only first hops
        // from that node can be found.
        var topologyNodes = nodes.Values.ToDictionary(
            node => TopologyId(node.Id), node => new SignalTopologyNode(
                TopologyId(node.Id), node.Kind, node.GridX, node.GridY, null));
        var topologyEdges = adjacency[mast.NodeId].Select(edge => new SignalTopologyEdge(
            TopologyId(edge.Id), TopologyId(edge.SourceNodeId), TopologyId(edge.TargetNodeId),
            edge.SourcePortName, edge.TargetPortName, edge.RequiredTurnoutStates)).ToArray();
        // Edge ids come back in TopologyId form, which Guid.Parse reads back as the original Guid.
        return SignalMastFacingResolver.FirstHops(new SignalTopologyMast(
            TopologyId(mast.MastId), TopologyId(mast.NodeId), mast.FacingPort, mast.Role,
            mast.IsAdvance, mast.HeadCount), topologyEdges, topologyNodes)
            .Select(edge => Guid.Parse(edge.Id)).ToHashSet();
    }

    /// <summary>
    /// A span keeps the edge's endpoints and the from and to offsets in travel order, so from
    /// exceeds to when travelling against the edge.
    /// </summary>
    private static NativePhysicalScheduleSpan Span(RuntimeGraphEdge edge, double from,
        double to, bool along) => new(edge.Id, edge.SourceNodeId, edge.TargetNodeId, from, to)
        {
            // Only an unmeasured edge records the direction it was travelled.
            UnmeasuredAlong = edge.IsMeasured ? null : along
        };

    // Topology identities are upper-case hex without separators.
    internal static string TopologyId(Guid id) => id.ToString("N").ToUpperInvariant();
}

/*
 * Builds a fixed two-member schedule definition and a signal route plan for one direct Run-to
 * path. Both Build overloads that take a path go through the three-argument form. The stop-point
 * overload copies that result with a `with` expression to add DirectStopPoint. Plan builds its
 * route plan from the path's blocks and turnouts without using Build.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>A private two-member schedule for a direct Run-to path.</summary>
internal static class RunToDirectSchedule {
    /// <summary>
    /// Fixed ids shared by every built schedule, so the single leg can name its start and end
    /// members by id.
    /// </summary>
    internal static readonly Guid StartMember = Guid.Parse("5c1a0131-0000-4000-8000-000000000001");
    internal static readonly Guid EndMember = Guid.Parse("5c1a0131-0000-4000-8000-000000000002");
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement.Clone();

    internal static AuthoredScheduleDefinition Build(RunToPath path) => Build(path.StartBlockId, path.EndBlockId, path);

    /// <summary>
    /// The stop point is kept only when the path ends at the requested destination; a path whose
    /// end block differs from the destination gets null.
    /// </summary>
    internal static AuthoredScheduleDefinition Build(RunToPath path, RunToStopPoint stopPoint) =>
        Build(path) with { DirectStopPoint = path.EndBlockId == path.RequestedDestinationBlockId ? stopPoint : null };

    /// <summary>
    /// Start and end are passed separately from the path, so a caller can give other blocks while
    /// DirectPath still holds the whole path.
    /// </summary>
    internal static AuthoredScheduleDefinition Build(Guid start, Guid end, RunToPath path) {
        var values = ImmutableDictionary<string, string>.Empty;
        var members = ImmutableCollectionsMarshal.AsImmutableArray([
            new AuthoredScheduleMember(StartMember, start, true, false, false, false, true, false, false, 0, 0, null, values, Empty, null),
            new AuthoredScheduleMember(EndMember, end, false, false, true, false, true, false, false, 0, 0, null, values, Empty, null)]);
        // The members differ only in id, block and which flag arguments are true; the one leg runs
        // from StartMember to EndMember.
        return new AuthoredScheduleDefinition(ScheduleRunToProtocol.DirectPathScheduleId, "Run to", "none", 1, 0, null, null, null, members,
            ImmutableCollectionsMarshal.AsImmutableArray([new AuthoredScheduleLeg(StartMember, EndMember, null, Empty, null)]), 0, false, false,
            "atStopMarker", false, false, false, false, Empty, null) { DirectPath = path };
    }

    /// <summary>
    /// A frozen set keeps no order, so OrderedBlocks carries the path's block order; turnout
    /// positions are stored as their ToString text.
    /// </summary>
    internal static SignalRoutePlan Plan(RunToPath path) => new(path.StartBlockId, Guid.Empty, Guid.Empty,
        path.Blocks.ToFrozenSet(), path.Turnouts.ToFrozenDictionary(row => row.Item1, row => row.Item2.ToString()),
        FrozenSet<Guid>.Empty, null) { OrderedBlocks = path.Blocks };
}

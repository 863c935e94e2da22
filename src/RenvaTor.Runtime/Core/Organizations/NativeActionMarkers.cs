using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The block markers that automation rules wait on, bound to the physical railroad and to the
/// simulation, with the reason each marker that cannot fire on one of them never will.
/// </summary>
internal sealed class NativeActionMarkers
{
    /// <summary>No markers on either world.</summary>
    internal static NativeActionMarkers Empty { get; } = new(
        [],
        [],
        []);

    private NativeActionMarkers(
        ImmutableArray<Marker> physical,
        ImmutableArray<Marker> simulation,
        ImmutableArray<NotFired> notFired)
    {
        OnRailroad = physical;
        InSimulation = simulation;
        Unfired = notFired;
    }

    /// <summary>The markers that can fire on the physical railroad.</summary>
    internal ImmutableArray<Marker> OnRailroad { get; }

    /// <summary>The markers that can fire in the simulation.</summary>
    internal ImmutableArray<Marker> InSimulation { get; }

    /// <summary>The markers that never fire, one row per world.</summary>
    internal ImmutableArray<NotFired> Unfired { get; }

    internal sealed record Marker(
        Guid MarkerId,
        Guid BlockId,
        string BlockName,
        int? TravelEnd,
        Guid? SensorId,
        int? AnchorEnd,
        string Alignment,
        double DistanceMm)
    {
        /// <summary>The marker's type word, when the import carried one.</summary>
        internal string Type { get; init; } = "";

        /// <summary>Whether the marker's type is conditioned.</summary>
        internal bool Conditioned { get; init; }
    }

    internal sealed record NotFired(Guid MarkerId, string Railroad, string Why);

    /// <summary>The train, the entry and the travel direction a marker was last reached with.</summary>
    internal sealed record ReachMemory(Guid TrainId, (Guid Edge, Guid Block, bool At) Entry, bool Forward)
    {
        internal bool Same(Guid trainId, (Guid Edge, Guid Block, bool At)? entry, bool forward) =>
            trainId == TrainId && entry == Entry && forward == Forward;

        /// <summary>
        /// The memory is over once the train is out of control or out of the block, or enters
        /// differently or travels the other way; the train identity is not compared.
        /// </summary>
        internal bool Over(bool controlled, bool inBlock, (Guid Edge, Guid Block, bool At)? entry, bool forward) =>
            !controlled || !inBlock || entry != Entry || forward != Forward;
    }

    /// <summary>
    /// Binds every marker that an automation rule of the layout waits on.
    /// </summary>
    internal static NativeActionMarkers Bind(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Bind(definition, [.. definition.AutomationRules.Rules
            .Select(rule => rule.Trigger.MarkerReachedTrigger?.MarkerId)
            .OfType<Guid>()
            .Distinct()
            .Order()]);
    }

    /// <summary>
    /// Binds the named markers to the physical railroad and to the simulation, recording for
    /// each world why a marker that cannot fire there never will.
    /// </summary>
    internal static NativeActionMarkers Bind(LayoutRuntimeDefinition definition, IEnumerable<Guid> named)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(named);
        // Duplicates are dropped and the order fixed, so the rows come out in identity order
        // whatever order the caller gave.
        var wanted = named.Distinct().Order().ToArray();
        if (wanted.Length == 0)
        {
            return Empty;
        }

        // The named markers on the layout's blocks, each with the block it is on.
        Dictionary<Guid, (OrganizationBlockStopGeometryBlock, OrganizationBlockStopGeometrySourceMarker)> worn = [];
        foreach (var block in definition.BlockStopGeometry?.Blocks ?? [])
        {
            foreach (var marker in block.Sources.SelectMany(source => source.Markers))
            {
                if (marker.Id is { } id && wanted.Contains(id))
                {
                    // The first block found holding an identity wins; later duplicates are
                    // ignored.
                    worn.TryAdd(id, (block, marker));
                }
            }
        }

        // The sensors wired to the railroad.
        var satellites = definition.ContactAddresses().Keys
            .Concat(definition.Blocks.SelectMany(row => row.CompositionFlagmanIds))
            .ToHashSet();

        var physical = ImmutableArray.CreateBuilder<Marker>();
        var simulation = ImmutableArray.CreateBuilder<Marker>();
        var unfired = ImmutableArray.CreateBuilder<NotFired>();

        // A marker rejected before its worlds are judged gets the same reason once for each world,
        // keeping one row per world.
        void Both(Guid id, string why)
        {
            unfired.Add(new(id, Physical, why));
            unfired.Add(new(id, Simulation, why));
        }

        foreach (var id in wanted)
        {
            if (!worn.TryGetValue(id, out var at))
            {
                Both(id, "no block marker of the layout has this identity. Import the layout again from the file that saved the marker");
                continue;
            }

            var (block, marker) = at;

            string? problem;
            int? travelEnd;
            int? anchorEnd;
            Guid? sensor;
            switch (marker.Alignment)
            {
                case Head:
                case Middle:
                case Tail:
                case ContactSpot:
                    // An imported marker needs the end it applies from; a marker typed in the
                    // desktop applies only without a stated direction.
                    problem = marker.DistanceMm is not { } d || d < 0 || !double.IsFinite(d)
                        ? "its distance could not be read"
                        : marker.Imported
                            ? marker.TravelEnd is null ? "the import could not tell which way it applies" : null
                            : marker.Direction is 0 ? null : "it states a direction the desktop does not read";
                    // A desktop marker keeps no travel end, so it applies from either end.
                    travelEnd = marker.Imported ? marker.TravelEnd : null;
                    // A marker anchored at a block end is not measured from a sensor.
                    anchorEnd = marker.AnchorEnd;
                    // The sensor is taken only when there is no anchor end, so an anchored marker
                    // never carries a sensor and the physical check below rejects it by its anchor
                    // first.
                    sensor = anchorEnd is null ? marker.ParentIndicatorId : null;
                    break;
                default:
                    // Only the four alignment constants below are placed; any other word,
                    // including a different letter case, is rejected for both worlds.
                    problem = "its alignment '" + marker.Alignment + "' is not one the desktop can place on a train";
                    travelEnd = anchorEnd = null;
                    sensor = null;
                    break;
            }

            if (problem is not null)
            {
                Both(id, problem);
                continue;
            }

            var item = new Marker(
                id,
                block.BlockId,
                block.Name,
                travelEnd,
                sensor,
                anchorEnd,
                marker.Alignment,
                marker.DistanceMm!.Value)
            {
                Type = marker.Type,
                Conditioned = marker.Conditioned,
            };

            // The physical railroad: only a marker measured from a sensor wired to the
            // railroad can be reached there.
            if (item.AnchorEnd is not null)
            {
                unfired.Add(new(id, Physical, "it is anchored at a block end and names no sensor, so no sensor's report can say a train reached it"));
            }
            else if (item.SensorId is not { } physicalSensor || physicalSensor == Guid.Empty)
            {
                unfired.Add(new(id, Physical, "the import could not tell which sensor it is measured from"));
            }
            else if (!satellites.Contains(physicalSensor))
            {
                unfired.Add(new(id, Physical, "its sensor is not wired to the railroad, so no report of it can arrive"));
            }
            else
            {
                physical.Add(item);
            }

            // The simulation: only a marker anchored at a block end, not waiting for a contact,
            // and applying to trains entering at its anchor end can be reached there.
            if (item.AnchorEnd is null)
            {
                unfired.Add(new(id, Simulation, "it is measured from a sensor, and the simulation has no sensor positions"));
            }
            else if (item.Alignment == ContactSpot)
            {
                unfired.Add(new(id, Simulation, "it waits for the train's leading contact, and the simulation does not place a train's contacts"));
            }
            else if (item.TravelEnd is { } from && from != item.AnchorEnd)
            {
                unfired.Add(new(id, Simulation, "it is anchored at one end of its block but applies to trains entering at the other end"));
            }
            else
            {
                simulation.Add(item);
            }
        }

        return new(
            physical.ToImmutable(),
            simulation.ToImmutable(),
            unfired.ToImmutable());
    }

    /// <summary>Traces every marker that never fires on the given world.</summary>
    internal void LogUnfired(string railroad, LayoutRuntimeDefinition definition)
    {
        foreach (var row in Unfired.Where(row => row.Railroad == railroad))
        {
            RuntimeTrace.Write(
                $"marker_reached_not_fired railroad={railroad} marker={row.MarkerId:D} {Where(definition, row.MarkerId)}: "
                + $"a rule runs when a train reaches this marker, but {row.Why}, so on the {(railroad == Physical ? "railroad" : Simulation)} that rule never runs");
        }
    }

    /// <summary>The block a marker is on, for the trace.</summary>
    internal static string Where(LayoutRuntimeDefinition definition, Guid markerId)
    {
        var found = definition.BlockStopGeometry?.Blocks.FirstOrDefault(
            block => block.Sources.Any(source => source.Markers.Any(row => row.Id == markerId)));
        if (found is null)
        {
            return "block=unknown";
        }

        // The block name is bounded before it goes into the trace.
        return "block=\"" + RuntimeTrace.Bounded(found.Name) + "\"";
    }

    internal const string Head = "Head";
    internal const string Middle = "Middle";
    internal const string Tail = "Tail";
    internal const string ContactSpot = "ContactSpot";

    internal const string Physical = "physical";
    internal const string Simulation = "simulation";
    internal const string ContactSpotUnknown = "the train's contact positions are not set on its engines and cars";
    internal const string LengthUnknown = "the train's length is not known";
    internal const string Unreserved = "its block is reserved for no train. TrainController runs a marker's list for the train its block is reserved for (research MARKER-ACTIVATION-BLOCK-FALLBACK-AND-OPERATIONS), so drive the train under RenvaTor's control, by a route, a Run to or a schedule, for the marker to fire";
    internal const string ReservedForMore = "its block is reserved for more than one train, so which train reached it is not known";
    internal const string ReservedForOther = "its block is reserved for another train";
    internal const string PositionUnknown = "RenvaTor does not know where the train is";
    internal const string EntryUnknown = "RenvaTor does not know which way the train entered the marker's block";
    internal const string PositionLost = "RenvaTor lost the train's position before it reached the marker";
    internal const string Reversed = "the train reversed before it reached the marker";

    /// <summary>
    /// How far behind the train's lead the point that must reach this marker lies, by the
    /// marker's alignment.
    /// </summary>
    /// <param name="contactSpotMm">
    /// The contact spot measured from the lead, or null when the train's contact positions are
    /// not set.
    /// </param>
    internal static double? AlignedBehindLeadMm(Marker marker, double? contactSpotMm, double? trainLengthMm, out string? why)
    {
        ArgumentNullException.ThrowIfNull(marker);
        why = null;
        switch (marker.Alignment)
        {
            case Head:
                return 0;
            case ContactSpot:
                if (contactSpotMm is { } spot)
                {
                    return spot;
                }

                why = ContactSpotUnknown;
                return null;
            default:
                // Head and contact spot markers never need the length; Middle and Tail reject a
                // missing, infinite, zero or negative length.
                if (trainLengthMm is not { } length || !double.IsFinite(length) || length <= 0)
                {
                    why = LengthUnknown;
                    return null;
                }

                // A tail marker lies the train's whole length behind the lead, any other one
                // half of it.
                return marker.Alignment == Tail ? length : length / 2;
        }
    }

    /// <summary>
    /// The distance to run first before the marker is reached, or null with the reason when it
    /// cannot be worked out.
    /// </summary>
    internal static double? RunFirstMm(Marker marker, double? contactSpotMm, double? trainLengthMm, out string? why)
    {
        if (AlignedBehindLeadMm(marker, contactSpotMm, trainLengthMm, out why) is not { } behindLead)
        {
            return null;
        }

        // Example: a marker 120 mm out with a tail alignment on a 300 mm train gives a body end
        // 420 mm from the measuring point.
        var bodyEndMm = marker.DistanceMm + behindLead;
        // A body end at or before the measuring point needs no run first, whatever the contact
        // spot, so a missing contact spot only matters past it.
        if (bodyEndMm <= 0)
        {
            return 0;
        }

        if (contactSpotMm is not { } spot)
        {
            why = ContactSpotUnknown;
            return null;
        }

        return NativePhysicalPositionEstimator
            .MarkerResidual(bodyEndMm, spot, sourceFactor: 1)
            .RunFirstMm;
    }

    /// <summary>
    /// The block end the train is running in from, given the end it entered at and whether
    /// its travel direction changed since.
    /// </summary>
    internal static int RunningInFrom(int enteredEnd, bool enteredForward, bool forwardNow)
    {
        if (enteredForward != forwardNow)
        {
            // A reversed train runs in from the other end.
            return 3 - enteredEnd;
        }

        return enteredEnd;
    }

    /// <summary>
    /// Whether a marker applies to trains entering its block at the given end.
    /// </summary>
    internal static bool AppliesFrom(Marker marker, int from)
    {
        ArgumentNullException.ThrowIfNull(marker);
        return marker.TravelEnd is not { } at || at == from;
    }

    /// <summary>
    /// Whether the point of the train's body the given distance behind its lead stands on the
    /// given edge, travelling along it in the given sense, at or past the given offset.
    /// </summary>
    internal static bool AtOrPast(
        Guid edgeId,
        bool alongEdge,
        double offsetMm,
        IReadOnlyList<NativeSimulationTrackSpan> body,
        double behindLeadMm)
    {
        ArgumentNullException.ThrowIfNull(body);
        var left = behindLeadMm;
        for (var index = body.Count - 1; index >= 0; index--)
        {
            var span = body[index];
            var spanLength = Math.Abs(span.ToMm - span.FromMm);
            // Walks from the lead span back toward the tail, using up the distance behind the
            // lead; the last span left always takes the remainder, so a distance longer than the
            // body lands on its rear span.
            if (left > spanLength + 1e-6 && index > 0)
            {
                left -= spanLength;
                continue;
            }

            var along = span.ToMm > span.FromMm;
            // The point lies the remaining distance back from the span's far end, clamped to the
            // span, so a body shorter than the distance places it at the tail span's start.
            var mile = span.ToMm - (along ? 1 : -1) * Math.Min(left, spanLength);
            if (span.EdgeId != edgeId || along != alongEdge)
            {
                return false;
            }

            // The small tolerance lets a point sitting on the offset, give or take rounding, count
            // as at it in either sense of travel.
            return along ? mile >= offsetMm - 1e-6 : mile <= offsetMm + 1e-6;
        }

        return false;
    }

    /// <summary>
    /// Whether a marker was reached just now: it is reached now and was known not to be before.
    /// </summary>
    /// <param name="was">Whether the marker was reached at the last look, if known.</param>
    /// <param name="now">Whether the marker is reached now.</param>
    internal static bool Reached(bool? was, bool now) =>
        now && was == false;

    /// <summary>
    /// Whether the marker's block is reserved for exactly the given train, and if not, why.
    /// </summary>
    internal static bool ReservedFor(IReadOnlyCollection<Guid>? holders, Guid trainId, out string? why)
    {
        // Null and empty holders both read as unreserved; a single holder must be exactly this
        // train.
        why = holders is not { Count: > 0 }
            ? Unreserved
            : holders.Count > 1
                ? ReservedForMore
                : holders.Single() != trainId
                    ? ReservedForOther
                    : null;
        return why is null;
    }

    /// <summary>One step of a train's approach to a marker.</summary>
    internal enum ReachStep
    {
        /// <summary>Not reached yet.</summary>
        Waiting,

        /// <summary>Reached: fire the marker's rules once.</summary>
        Reached,

        /// <summary>The train's position is not known any more: retire unfired.</summary>
        Lost,

        /// <summary>The train changed its travel direction: retire unfired.</summary>
        Reversed,
    }

    /// <summary>
    /// A train's approach to one marker: the distance it has left to run, measured from the
    /// train's own position.
    /// </summary>
    internal sealed class Reach(
        Marker marker,
        Guid trainId,
        bool forward,
        double remainingMm,
        Guid anchorId,
        double lastDistanceMm)
    {
        internal Marker Marker { get; } = marker;

        /// <summary>The train approaching the marker.</summary>
        internal Guid TrainId { get; } = trainId;

        /// <summary>The travel direction the remaining distance is measured along.</summary>
        internal bool Forward { get; } = forward;

        internal double RemainingMm { get; } = remainingMm;

        /// <summary>The train's travel since the approach began, in millimetres.</summary>
        internal double TravelledMm { get; private set; }

        internal double LeftMm => RemainingMm - TravelledMm;

        private Guid anchor = anchorId;
        private double last = lastDistanceMm;

        internal ReachStep Advance(bool positionKnown, bool forwardNow, Guid anchorId, double distanceSinceAnchorMm)
        {
            // Loss of position is checked before reversal, so a train that both lost its position
            // and turned round is retired as lost.
            if (!positionKnown)
            {
                return ReachStep.Lost;
            }

            if (forwardNow != Forward)
            {
                return ReachStep.Reversed;
            }

            if (anchorId == anchor)
            {
                // Travel only counts while the anchor is unchanged, and a shrinking distance adds
                // nothing, so the total never goes down. On a new anchor the first report only
                // sets the baseline: 40 mm since the old anchor, then 15 mm since a new one, adds
                // nothing.
                TravelledMm += Math.Max(0, distanceSinceAnchorMm - last);
            }

            anchor = anchorId;
            last = distanceSinceAnchorMm;
            // Reached once the travel comes within a micrometre of the remaining distance; with a
            // remaining distance of zero or less the first call that keeps the direction reports
            // Reached.
            return TravelledMm + 1e-6 < RemainingMm ? ReachStep.Waiting : ReachStep.Reached;
        }
    }
}

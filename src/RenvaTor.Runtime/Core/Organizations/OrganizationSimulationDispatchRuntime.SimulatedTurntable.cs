/*
 * Simulates a turntable's rotation over time and declares two records that tie a schedule run,
 * schedule and train to directional route permissions. Start records the move plan and start time.
 * PositionAt and MovingAt read progress against a supplied time, and Arrive commits the target as
 * the resting Position. A zero-duration plan arrives at once, and interpolated positions wrap
 * modulo the number of positions.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    private sealed record ScheduleRouteOwner(Guid RunId, Guid ScheduleId, Guid TrainId);

    private sealed record ScheduleDirectionalPermission(
        SignalRouteViewKey View,
        ScheduleRouteOwner Owner,
        long Trip,
        string GeometrySha256,
        NativeSimulationSchedulePathPlan Plan);

    private sealed class SimulatedTurntable
    {
        private ImmutableDictionary<int, int> modelToWire;
        private decimal from;
        private int way;
        private decimal positions;
        private DateTimeOffset startAt;

        public SimulatedTurntable(
            Guid nodeId,
            MovableDeviceDescriptor descriptor,
            ImmutableDictionary<int, int> modelToWire,
            int? position)
        {
            this.modelToWire = modelToWire;
            NodeId = nodeId;
            Descriptor = descriptor;
            Position = position;
            StoppedAt = DateTimeOffset.MinValue;
        }

        internal Guid NodeId { get; }
        internal MovableDeviceDescriptor Descriptor { get; }
        internal ImmutableArray<MovableExitMapping>? ExitMap => Descriptor.ExitMap;
        internal int Count => Descriptor.Positions.Length;
        internal int? Position { get; private set; }
        internal int? Target { get; private set; }
        internal DateTimeOffset StoppedAt { get; private set; }
        /// <summary>
        /// Yields null when the model index has no wire mapping.
        /// </summary>
        internal int? Wire(int model) => modelToWire.TryGetValue(model, out var wire) ? wire : null;
        /// <summary>
        /// Turns false once now reaches StoppedAt, even if Arrive has not yet cleared Target.
        /// </summary>
        internal bool MovingAt(DateTimeOffset now) => Target.HasValue && now < StoppedAt;

        internal decimal PositionAt(DateTimeOffset now)
        {
            if (Target is not { } target)
            {
                // A table at rest with no known position reports 0.
                return Position ?? 0;
            }

            if (now >= StoppedAt)
            {
                return target;
            }

            var duration = (decimal)(StoppedAt - startAt).TotalMilliseconds;
            // A zero or negative duration counts as finished, which avoids division by zero.
            var progress = duration <= 0m
                ? 1m
                : (decimal)(now - startAt).TotalMilliseconds / duration;

            // Adding Count before the second modulo keeps backward moves in range: from 1, way -1,
            // positions 3 and Count 8 at full progress give -2, then 6.
            return ((from + way * positions * Math.Clamp(progress, 0m, 1m))
                % Count + Count) % Count;
        }

        internal void Start(
            decimal start,
            int target,
            TurntableMovePlan plan,
            DateTimeOffset now)
        {
            from = start;
            way = plan.Way;
            positions = plan.Positions;
            startAt = now;
            Target = target;
            StoppedAt = now.AddMilliseconds((double)plan.DurationMs);

            if (plan.DurationMs == 0)
            {
                Arrive();
            }
        }

        internal void Arrive()
        {
            // Without a pending target, Arrive leaves Position unchanged.
            if (Target is { } target)
            {
                Position = target;
            }

            Target = null;
        }
    }
}

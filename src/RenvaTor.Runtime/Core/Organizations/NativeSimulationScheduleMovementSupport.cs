/*
 * Holds a schedule traversal's position and the result of advancing it. The state records a start
 * point on an edge and a head position by leg, span and offset, with optional marker, cycle and
 * shuttle parts. Occurrence counters resolve shuttle first, then cycle, then the marker or head
 * leg. Progress pairs a state with remaining distance and arrival, pause and brake flags.
 */
using System;
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed record NativeSimulationScheduleTraversalProgress(
    NativeSimulationScheduleTraversalState State,
    double RemainingDistanceMm,
    bool Arrived,
    bool Paused,
    bool BrakeReached)
    {
        /// <summary>
        /// With no marker, the objective is taken to be the head leg itself.
        /// </summary>
        internal int ObjectiveLegIndex => State.Marker?.ObjectiveLegIndex
            ?? State.HeadLegIndex;
        internal long ObjectiveOccurrence => State.ObjectiveOccurrence;
    }

    internal sealed record NativeSimulationScheduleTraversalState(
        Guid StartEdgeId,
        double StartOffsetMm,
        bool StartAlongEdge,
        Guid StartBlockId,
        bool Forward,
        int HeadLegIndex,
        int HeadSpanIndex,
        double HeadOffsetMm)
    {
        /// <summary>
        /// Null parts are left out when written to JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public NativeSimulationScheduleMarkerState? Marker { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public NativeSimulationScheduleCycleMovement? Cycle { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public NativeSimulationScheduleShuttleMovement? Shuttle { get; init; }
        /// <summary>
        /// A shuttle wins even if a cycle is also set; with neither, head leg 3 yields occurrence
        /// 3.
        /// </summary>
        internal long HeadOccurrence
        {
            get
            {
                if (Shuttle is not null)
                {
                    return Shuttle.HeadOccurrence;
                }

                return Cycle?.HeadOccurrence ?? HeadLegIndex;
            }
        }
        /// <summary>
        /// The marker's leg index counts only when neither shuttle nor cycle is present.
        /// </summary>
        internal long ObjectiveOccurrence
        {
            get
            {
                if (Shuttle is not null)
                {
                    return Shuttle.ObjectiveOccurrence;
                }

                return Cycle?.ObjectiveOccurrence ?? Marker?.ObjectiveLegIndex ?? HeadLegIndex;
            }
        }
    }

    // NativeSimulationScheduleShuttlePlan stands in NativeSimulationScheduleShuttlePlan.cs, so the traversal state builds without route views.
}

/*
 * Holds the per-train state that the train engine keeps between ticks: passenger reservations,
 * restricted-signal encounters gathered per tick, schedule objectives that track where a train's
 * head sits along a leg path plan, prepared turnbacks and pending composition steps. A prepared
 * turnback is stored in the owner's turnbacks table, keyed by its candidate.
 * ScheduleTurnbackCommit installs that prepared body and objective on the train and then removes
 * the entry. Disposing the commit exits the monitor on the owner's gate, so that lock must already
 * be held by the disposing thread.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private sealed record PassengerReservation(
        Guid EngineerJobId,
        Guid ConductorJobId,
        Guid TrainId,
        bool Live,
        bool Secured,
        bool HandlingOpen,
        bool CargoHandlingOpen);

    private sealed class RestrictedEncounter
    {
        internal required NativeSimulationRestrictedCheckpoint Saved;

        /// <summary>
        /// Starting from Empty rather than a default ImmutableArray lets callers enumerate or count
        /// requirements before any have been assigned, since a default ImmutableArray throws on
        /// those operations.
        /// </summary>
        internal ImmutableArray<NativeRestrictedRequirement> Requirements = ImmutableArray<NativeRestrictedRequirement>.Empty;
        internal bool StopCompleted;

        internal bool SawApproachMovement;
        internal bool HistoricalStop;
        internal bool ObservationRenewalRequired;
        internal double? VisibleDistanceMm;
        internal Guid? Reporter;
        internal ImmutableArray<string> Missing = ImmutableArray<string>.Empty;
        internal double DistanceMm;
        internal bool Seen;
        internal bool PassageAdmitted;

        /// <summary>
        /// Makes a shallow copy, so the clone shares Saved and both immutable arrays with the
        /// original, while the flags and distances can then change independently.
        /// </summary>
        internal RestrictedEncounter Copy()
        {
            return (RestrictedEncounter)MemberwiseClone();
        }
    }

    private sealed class RestrictedTick
    {
        internal string? Refusal;

        internal readonly List<RestrictedEncounter> Encounters = [];
    }

    private sealed class ScheduleObjective
    {
        /// <summary>
        /// Wraps a single leg path in a one-leg plan that starts at leg 0 and span 0, with the head
        /// at the first span's FromMm and the permission limit at leg 0. The path must therefore
        /// have at least one span, or indexing Spans[0] throws.
        /// </summary>
        internal ScheduleObjective(
            Guid runId,
            NativeSimulationScheduleLegPath path,
            int step)
            : this(
                runId,
                new NativeSimulationSchedulePathPlan(
                    ImmutableCollectionsMarshal.AsImmutableArray([path])),
                step,
                0,
                0,
                path.Spans[0].FromMm,
                0)
        {
        }

        internal HashSet<int> HumanDepartures { get; } = [];

        internal ScheduleObjective(
            Guid runId,
            NativeSimulationSchedulePathPlan plan,
            int step,
            long legIndex,
            int spanIndex,
            double offsetMm,
            long permittedThroughLegIndex)
        {
            RunId = runId;
            Plan = plan;
            Step = step;
            LegIndex = legIndex;
            SpanIndex = spanIndex;
            HeadOffsetMm = offsetMm;
            PermittedThroughLegIndex = permittedThroughLegIndex;
            // When the plan carries a traversal state, its objective occurrence is used as the
            // target leg; otherwise the target is the starting leg.
            ObjectiveLegIndex = plan.TraversalState?.ObjectiveOccurrence ?? legIndex;
        }

        internal bool HumanItinerary { get; init; }

        internal bool ConductorReturn { get; init; }

        internal Guid RunId { get; }

        internal NativeSimulationSchedulePathPlan Plan { get; set; }

        /// <summary>
        /// Resolves the current leg from the plan each time it is read, so any change to Plan or
        /// LegIndex takes effect here at once.
        /// </summary>
        internal NativeSimulationScheduleLegPath Path => Plan.At(LegIndex);

        internal int Step { get; }

        internal long LegIndex { get; set; }

        internal long ObjectiveLegIndex { get; set; }

        internal int SpanIndex { get; set; }

        internal double HeadOffsetMm { get; set; }

        internal long PermittedThroughLegIndex { get; set; }

        internal bool Arrived { get; set; }

        internal bool Paused { get; set; }
    }

    private sealed record PreparedTurnback(
        object Control,
        List<NativeSimulationTrackSpan> Body,
        ScheduleObjective Objective);

    internal sealed class ScheduleTurnbackCommit : IDisposable
    {
        private OrganizationSimulationTrainEngine owner;
        private NativeSimulationScheduleTurnbackCandidate candidate;
        private readonly Train train;
        private readonly PreparedTurnback prepared;
        private bool disposed;

        public ScheduleTurnbackCommit(
            OrganizationSimulationTrainEngine owner,
            NativeSimulationScheduleTurnbackCandidate candidate)
        {
            this.owner = owner;
            this.candidate = candidate;
            train = this.owner.trains[candidate.TrainId];
            // The fallback callback throws, so building a commit for a candidate that has no
            // prepared turnback fails with InvalidOperationException.
            prepared = this.owner.turnbacks.GetValue(
                candidate,
                _ => throw new InvalidOperationException());
        }

        internal void Commit(
            long permittedThrough,
            OrganizationSimulationDispatchMovement movement)
        {
            // The permission limit is written into the objective before that objective becomes the
            // train's schedule, so the train never runs under the prepared objective without that
            // limit.
            prepared.Objective.PermittedThroughLegIndex = permittedThrough;
            train.Footprint = prepared.Body;
            train.Forward = train.RequestedForward = candidate.After.Forward;
            train.CurrentBlockId = candidate.After.Shuttle.EntryBlockId;
            train.Schedule = prepared.Objective;
            // The effective step is reset to 0, so the train starts the new direction stopped. It
            // then asks for the objective's step, or for 0 when the objective has already arrived.
            train.EffectiveStep = 0;
            train.HoldReason = null;
            owner.dispatchMovement = movement;
            train.RequestedStep = prepared.Objective.Arrived
                ? 0
                : prepared.Objective.Step;
            // Removing the entry means that any later commit built for the same candidate throws
            // in its constructor.
            owner.turnbacks.Remove(candidate);
        }

        public void Dispose()
        {
            // The flag keeps a second Dispose from exiting the monitor again, which would throw
            // once this thread no longer holds the lock.
            if (!disposed)
            {
                disposed = true;
                Monitor.Exit(owner.gate);
            }
        }
    }

    private sealed class PendingStep
    {
        public PendingStep(
            Guid id,
            string kind,
            Guid trainId,
            DateTimeOffset since)
        {
            Id = id;
            Kind = kind;
            TrainId = trainId;
            Since = since;
            // Vehicles is set to an empty array rather than left as default, so it stays safe to
            // enumerate when no initializer provides it.
            Vehicles = [];
        }

        internal Guid Id { get; }

        internal string Kind { get; }

        internal Guid TrainId { get; }

        internal DateTimeOffset Since { get; }

        internal Guid? PartnerId { get; init; }

        internal int? SeparateAt { get; init; }

        internal ImmutableArray<Guid> Vehicles { get; init; }

        internal StepConfirmationObservation? Observation { get; set; }

        internal string? Ending { get; set; }

        internal TrainCompositionOutcome? Outcome { get; set; }

        internal bool Auto { get; init; }
    }
}

/*
 * Nested scope classes for NativePhysicalStartupOwner: each one holds values that the owner sets
 * in its public fields, then passes its methods on as filters, selectors or deferred async actions
 * over runs, jobs, restricted encounters, turnouts and blocks. Several scopes reach shared state
 * through an `outer` or `owner` field, such as RouteWindowScope through RouteAheadScope or
 * BlockClaimScope through OccupancyTickScope, so every field a method reads must be set before the
 * method runs. The parameterless constructors assign nothing. Most methods only compare fields.
 * Work is sent back to owner methods such as EvaluateControl, CaptureRestrictedEncounter or the
 * schedule step tasks.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private sealed partial class TrainJobScope
    {
        /// <summary>
        /// A row counts only when its TrainId has a value equal to this scope's train; a row with
        /// no TrainId never matches, whatever the scope holds.
        /// </summary>
        internal bool IsContestedForTrain(
            PhysicalCabContestedUnit row
        )
        {
            Guid? rowTrainId = row.TrainId;
            Guid trainId = this.trainId;
            return rowTrainId.HasValue && rowTrainId.GetValueOrDefault() == trainId;
        }

        /// <summary>
        /// Compares the assignment's TrainId with the train this scope was built for.
        /// </summary>
        internal bool IsAssignedToTrain(
            PhysicalCabAssignment assignment
        ) => assignment.TrainId == this.trainId;

        /// <summary>
        /// Matches jobs planned for this train whose stage JobTerminal does not report as terminal,
        /// so finished jobs for the same train are left out.
        /// </summary>
        internal bool IsActiveJobForTrain(
            NativePhysicalStartupOwner.PhysicalEngineerJob work
        ) => work.State.Plan.TrainId == this.trainId
            && !NativePhysicalStartupOwner.JobTerminal(work.State.Stage);

        /// <summary>
        /// Matches crew tenure rows that put an engineer at rest on this scope's job in the owner's
        /// current operating session. When the owner has no operating session, nothing matches, so
        /// no tenure can count as resting outside a session.
        /// </summary>
        internal bool IsRestingEngineerTenure(
            OrganizationCrewDutyTenureState row
        )
        {
            Guid sessionId = row.SessionId;
            Guid? operatingSessionId = this.outer.owner.operatingSessionId;
            if (!operatingSessionId.HasValue)
            {
                return false;
            }

            return sessionId == operatingSessionId.GetValueOrDefault()
                && row.TargetId == this.job.State.JobId
                && row.Role == "Engineer"
                && row.Status == "Rest";
        }

        /// <summary>
        /// A run is live when it is planned for this train and not marked terminal.
        /// </summary>
        internal bool IsLiveRunForTrain(
            NativePhysicalStartupOwner.PhysicalAutomaticRun run
        ) => run.Plan.TrainId == this.trainId && !run.Terminal;

        /// <summary>
        /// Picks runs for this train that are still open, have no engineer job attached and wait in
        /// "waiting-route" only because branches are blocked. IsConditionWaitingRun uses the same
        /// first four tests and differs only in the reason it accepts.
        /// </summary>
        internal bool IsBranchBlockedRun(
            NativePhysicalStartupOwner.PhysicalAutomaticRun run
        ) => run.Plan.TrainId == this.trainId
            && !run.Terminal
            && !run.EngineerJobId.HasValue
            && run.Status == "waiting-route"
            && run.Reason == NativePhysicalStartupOwner.PhysicalBranchesBlocked;

        /// <summary>
        /// Same as IsBranchBlockedRun, except the wait reason must be a member condition that is
        /// false or unknown, or a reason that BlockConditionProtocol.IsWaiting accepts.
        /// </summary>
        internal bool IsConditionWaitingRun(
            NativePhysicalStartupOwner.PhysicalAutomaticRun run
        ) => run.Plan.TrainId == this.trainId
            && !run.Terminal
            && !run.EngineerJobId.HasValue
            && run.Status == "waiting-route"
            && (
                run.Reason == NativePhysicalStartupOwner.PhysicalMemberConditionFalse
                    || run.Reason == NativePhysicalStartupOwner.PhysicalMemberConditionUnknown
                    || BlockConditionProtocol.IsWaiting(run.Reason)
            );

        /// <summary>
        /// An occurrence matches only when it is for this train and its status is exactly "active".
        /// </summary>
        internal bool IsActiveOccurrence(
            RuleNotificationOccurrence occurrence
        ) => occurrence.TrainId == this.trainId && occurrence.Status == "active";
    }

    /// <summary>
    /// Holds a signal node, a points node and a train id, so manual signal checks can filter rows
    /// against them.
    /// </summary>
    private sealed class ManualSignalScope
    {
        public Guid at;
        public Guid points;
        public Guid trainId;

        public ManualSignalScope()
        {
        }

        internal bool IsSignalAt(
            NativePhysicalManualSignal row
        ) => row.NodeId == this.at;

        /// <summary>
        /// Matches the powered turnout position at the points node only while it is unconfirmed and
        /// the recorded reason is a missing position report. Confirmed rows, or rows with any other
        /// reason, do not match.
        /// </summary>
        internal bool IsUnconfirmedPoints(
            PoweredTurnoutPosition row
        ) => row.Id.NodeId == this.points
            && !row.Confirmed
            && row.Reason == "turnout_position_report_missing";

        /// <summary>
        /// True for every owner id except this scope's train, so the train's own claims are
        /// skipped.
        /// </summary>
        internal bool IsOtherOwner(
            Guid owner
        ) => owner != this.trainId;
    }

    /// <summary>
    /// Links one automatic run to its brake progress so the owner can check the departure and then
    /// stop or drive the train.
    /// </summary>
    private sealed class BrakeProgressScope
    {
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;
        public NativePhysicalScheduleBrakeProgress progress;
        public NativePhysicalStartupOwner owner;

        public BrakeProgressScope()
        {
        }

        /// <summary>
        /// Matches a "departed" engineer job event whose LegIndex equals the run's Index.
        /// </summary>
        internal bool IsDepartedLeg(
            SimulationEngineerJobEvent row
        ) => row.Kind == "departed"
            && row.LegIndex == this.run.Index;

        internal Task StopAsync() => this.owner.StopScheduleTrainAsync(
            this.run
        );

        /// <summary>
        /// Drives the run at the DesiredSpeedStep read from progress at call time, so setting
        /// progress later changes the step used.
        /// </summary>
        internal Task DriveAsync() => this.owner.DriveScheduleTrainAsync(
            this.run,
            this.progress.DesiredSpeedStep
        );
    }

    /// <summary>
    /// Scopes checks to the train and schedule named in an operations command. `current` is the job
    /// in progress, used for the current-schedule lookup.
    /// </summary>
    private sealed class OperationsCommandScope
    {
        public SimulationOperationsCommand command;
        public NativePhysicalStartupOwner.PhysicalEngineerJob current;

        public OperationsCommandScope()
        {
        }

        /// <summary>
        /// A job matches when it is not terminal and is planned for the command's train.
        /// </summary>
        internal bool IsActiveJobForCommand(
            NativePhysicalStartupOwner.PhysicalEngineerJob row
        ) => !NativePhysicalStartupOwner.JobTerminal(row.State.Stage)
            && row.State.Plan.TrainId == this.command.TrainId;

        internal bool IsLiveRunForCommand(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => !row.Terminal && row.Plan.TrainId == this.command.TrainId;

        internal bool IsCommandSchedule(
            AuthoredScheduleDefinition row
        ) => row.Id == this.command.ScheduleId;

        /// <summary>
        /// Reads `current.State.Plan.ScheduleId`, so `current` must be set before this runs.
        /// </summary>
        internal bool IsCurrentSchedule(
            AuthoredScheduleDefinition row
        ) => row.Id == this.current.State.Plan.ScheduleId;
    }

    /// <summary>
    /// Tests whether a train's position lies on a schedule span. It reads the plan direction from
    /// the command scope's current job.
    /// </summary>
    private sealed class TrainSpanScope
    {
        public NativePhysicalStartupOwner.PhysicalTrainControl train;
        public NativePhysicalStartupOwner.OperationsCommandScope command;

        public TrainSpanScope()
        {
        }

        /// <summary>
        /// Min and Max make the bounds inclusive whichever way the span is stored: FromMm 500 and
        /// ToMm 200 give 200..500, so offset 300 matches. Because == groups from the left, the last
        /// test reads (train forward along edge == plan forward) == span.AlongEdge. For example,
        /// train forward true and plan forward false give false, which matches a span whose
        /// AlongEdge is false.
        /// </summary>
        internal bool ContainsTrain(
            NativePhysicalScheduleSpan span
        ) => span.EdgeId == this.train.Position.EdgeId
            && this.train.Position.OffsetMm >= Math.Min(span.FromMm, span.ToMm)
            && this.train.Position.OffsetMm <= Math.Max(span.FromMm, span.ToMm)
            && this.train.Position.ForwardAlongEdge == this.command.current.State.Plan.Forward == span.AlongEdge;
    }

    /// <summary>
    /// Gathers rolling stock ids into the caller's set. Duplicates collapse in the HashSet and
    /// Guid.Empty is never added. `ids` must be assigned before any Add call.
    /// </summary>
    private sealed class RollingStockIdScope
    {
        public HashSet<Guid> ids;

        public RollingStockIdScope()
        {
        }

        /// <summary>
        /// Default and empty arrays are both skipped. Without the IsDefaultOrEmpty check,
        /// enumerating a default ImmutableArray would throw.
        /// </summary>
        internal void AddEquipment(
            ImmutableArray<SimulationConductorEquipment> rows
        )
        {
            if (rows.IsDefaultOrEmpty)
            {
                return;
            }

            foreach (var row in rows)
            {
                if (row.RollingStockId != Guid.Empty)
                {
                    this.ids.Add(row.RollingStockId);
                }
            }
        }

        /// <summary>
        /// Same rules as AddEquipment, but for plain ids: empty or default input adds nothing, and
        /// Guid.Empty entries are dropped.
        /// </summary>
        internal void AddIds(
            ImmutableArray<Guid> rows
        )
        {
            if (rows.IsDefaultOrEmpty)
            {
                return;
            }

            foreach (var id in rows)
            {
                if (id != Guid.Empty)
                {
                    this.ids.Add(id);
                }
            }
        }

        /// <summary>
        /// Membership check against the gathered set, so only stock added earlier by AddEquipment
        /// or AddIds counts.
        /// </summary>
        internal bool IsListed(
            RuntimeRollingStock item
        ) => this.ids.Contains(item.Id);
    }

    /// <summary>
    /// Keeps a connection id for filtering manual unit commands, plus a slot for a delegate with
    /// the same signature.
    /// </summary>
    private sealed class ConnectionScope
    {
        public Guid connectionId;
        public Func<NativeManualUnitCommand, bool> connectionFilter;

        public ConnectionScope()
        {
        }

        internal bool IsForConnection(
            NativeManualUnitCommand row
        ) => row.ConnectionId == this.connectionId;
    }

    /// <summary>
    /// Decides which schedule legs count as found. The completePath flag acts as a master switch.
    /// </summary>
    private sealed class FoundPathScope
    {
        public bool completePath;
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;
        public Func<NativePhysicalScheduleLeg, bool> foundLegFilter;

        public FoundPathScope()
        {
        }

        /// <summary>
        /// When completePath is false no leg matches. Otherwise the leg must be one that IsFoundLeg
        /// reports for the run at the leg's Index.
        /// </summary>
        internal bool IsFoundOnCompletePath(
            NativePhysicalScheduleLeg leg
        ) => this.completePath
            && NativePhysicalStartupOwner.IsFoundLeg(this.run, leg.Index);
    }

    /// <summary>
    /// Shares the run and owner with RouteWindowScope and AheadRouteScope, which reach them through
    /// their `outer` field.
    /// </summary>
    private sealed class RouteAheadScope
    {
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;
        public NativePhysicalStartupOwner owner;

        public RouteAheadScope()
        {
        }

        /// <summary>
        /// Indexes straight into the plan's Legs, so the caller must pass an index within that
        /// sequence.
        /// </summary>
        internal NativePhysicalScheduleLeg LegAt(
            int index
        ) => this.run.Plan.Legs[index];

        /// <summary>
        /// A leg counts when it already has an authored RouteId or when IsFoundLeg reports it as
        /// found for this run.
        /// </summary>
        internal bool IsRoutedOrFound(
            NativePhysicalScheduleLeg leg
        ) => leg.RouteId is not null
            || NativePhysicalStartupOwner.IsFoundLeg(
                this.run,
                leg.Index
            );
    }

    /// <summary>
    /// Limits look-ahead to a window of legs that starts at `from`. `source` is the schedule
    /// definition used for entry checks.
    /// </summary>
    private sealed class RouteWindowScope
    {
        public int from;
        public int window;
        public AuthoredScheduleDefinition source;
        public NativePhysicalStartupOwner.RouteAheadScope outer;

        public RouteWindowScope()
        {
        }

        /// <summary>
        /// With from 3 and window 2, indices 3 and 4 fall inside. Index 5 is included only if
        /// PassesThrough holds for leg 4, so the window stretches while the previous leg passes
        /// through. An index below `from` gives a negative difference and always counts.
        /// </summary>
        internal bool IsInWindow(
            int index
        ) => index - this.from < this.window
            || NativePhysicalStartupOwner.PassesThrough(
                this.outer.run.Plan,
                index - 1
            );

        /// <summary>
        /// A leg is enterable when PhysicalEntryRefusal returns no refusal (null) for its
        /// destination block under the source schedule.
        /// </summary>
        internal bool IsEnterable(
            NativePhysicalScheduleLeg leg
        ) => this.outer.owner.PhysicalEntryRefusal(
                this.source,
                leg.DestinationBlockId
            ) is null;
    }

    private sealed class AheadRouteScope
    {
        public Guid route;
        public NativePhysicalStartupOwner.RouteAheadScope outer;

        public AheadRouteScope()
        {
        }

        /// <summary>
        /// Reserves one route ahead for the shared run. The string result comes straight from
        /// ReserveAheadRouteAsync, and the scope does not read it.
        /// </summary>
        internal Task<string?> ReserveAsync() => this.outer.owner.ReserveAheadRouteAsync(
            this.outer.run,
            this.route
        );
    }

    /// <summary>
    /// Gathers what CaptureRestrictedEncounter needs for one train: direction, world snapshot, the
    /// visits and the capture time. It also holds the nearest visit paired with its signal.
    /// </summary>
    private sealed class RestrictedCaptureScope
    {
        public NativePhysicalStartupOwner owner;
        public NativePhysicalStartupOwner.PhysicalTrainControl train;
        public (
            NativePhysicalRestrictedVisit Visit,
            NativePhysicalManualSignal? Signal
        ) nearest;
        public bool forward;
        public NativePhysicalWorldSnapshot worldState;
        public ImmutableArray<NativePhysicalRestrictedVisit> visits;
        public DateTimeOffset at;

        public RestrictedCaptureScope()
        {
        }

        /// <summary>
        /// Pairs a visit with the signal that DirectedRestrictedSignal picks for it under the
        /// owner's control signal limits. The signal may be null.
        /// </summary>
        internal (
            NativePhysicalRestrictedVisit Visit,
            NativePhysicalManualSignal? Signal
        ) WithSignal(
            NativePhysicalRestrictedVisit visit
        ) => (
            visit,
            NativePhysicalStartupOwner.DirectedRestrictedSignal(
                visit,
                this.owner.controlSignalLimits
            )
        );

        /// <summary>
        /// Matches encounters for this train still at "approach" that were triggered by a signal
        /// aspect change.
        /// </summary>
        internal bool IsAspectApproach(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => row.State.TrainId == this.train.Definition.TrainId
            && row.State.Stage == "approach"
            && row.State.TriggerType == "SignalAspectChanged";

        /// <summary>
        /// Uses the visit type's != operator against the nearest visit, so every visit but that one
        /// passes.
        /// </summary>
        internal bool IsNotNearest(
            NativePhysicalRestrictedVisit row
        ) => row != this.nearest.Visit;

        /// <summary>
        /// Scans all layout blocks on each call and matches visits whose node is a block.
        /// </summary>
        internal bool IsBlock(
            NativePhysicalRestrictedVisit row
        ) => this.owner.input.Definition.Blocks.Any(
            block => block.BlockId == row.NodeId
        );

        /// <summary>
        /// Compares the train by reference, so only runs holding this exact control object match.
        /// The run must also be open and have a stop target on its current leg.
        /// </summary>
        internal bool IsStoppingRun(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => ReferenceEquals(row.Train, this.train)
            && !row.Terminal
            && row.Leg.StopTarget is not null;

        /// <summary>
        /// The `is "approach" or "passed"` pattern binds tighter than &amp;&amp;, so this means:
        /// same train, and stage is approach or passed. Retired or other stages do not match.
        /// </summary>
        internal bool IsOpenEncounter(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => row.State.TrainId == this.train.Definition.TrainId
            && row.State.Stage is "approach" or "passed";

        /// <summary>
        /// Captures one encounter with the scope's train, direction, world state, visits and
        /// timestamp. All must be set first.
        /// </summary>
        internal NativePhysicalRestrictedAdmission Capture(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => this.owner.CaptureRestrictedEncounter(
            this.train,
            this.forward,
            this.worldState,
            row,
            this.visits,
            this.at
        );
    }

    /// <summary>
    /// Evaluates restricted speed rules for one encounter's source state and also helps pick the
    /// next signal among visits.
    /// </summary>
    private sealed class RestrictedEvaluationScope
    {
        public NativeRestrictedSpeedRules rules;
        public NativePhysicalRestrictedState sourceState;
        public NativeRuleScope scope;
        public NativePhysicalStartupOwner.PhysicalRestrictedEncounter current;
        public NativePhysicalStartupOwner owner;
        public NativePhysicalManualSignal? nextSignal;

        public RestrictedEvaluationScope()
        {
        }

        /// <summary>
        /// Builds facts from sourceState at `now` and copies the stored rule scope, except that the
        /// date is taken from `now` in UTC. ElementClasses is passed only when ElementClassesKnown
        /// is true and null otherwise. ActiveRestrictedDecision then turns the raw result into the
        /// decision returned, which may be null.
        /// </summary>
        internal NativeRestrictedSpeedDecision? Evaluate(
            DateTimeOffset now
        )
        {
            var result = this.rules.Evaluate(
                NativePhysicalStartupOwner.RestrictedFactsFor(
                    this.sourceState,
                    now
                ),
                now,
                new NativeRuleScope(
                    this.scope.OrganizationId,
                    this.scope.LayoutId,
                    DateOnly.FromDateTime(now.UtcDateTime),
                    this.scope.DivisionId,
                    this.scope.SubdivisionId,
                    this.scope.DistrictId,
                    this.scope.CellId,
                    this.scope.ElementInstanceId,
                    this.scope.ElementClassesKnown
                        ? this.scope.ElementClasses
                        : null,
                    this.scope.DivisionKnown,
                    this.scope.SubdivisionKnown
                ),
                null
            );
            return NativePhysicalStartupOwner.ActiveRestrictedDecision(
                result,
                this.sourceState
            );
        }

        /// <summary>
        /// Drops the visit at the current encounter's signal, leaving the other signals for the
        /// next-signal search.
        /// </summary>
        internal bool IsOtherSignal(
            NativePhysicalRestrictedVisit row
        ) => row.NodeId != this.current.State.SignalId;

        internal NativePhysicalManualSignal? SignalFor(
            NativePhysicalRestrictedVisit row
        ) => NativePhysicalStartupOwner.DirectedRestrictedSignal(
            row,
            this.owner.controlSignalLimits
        );

        /// <summary>
        /// Compares with nextSignal's NodeId through the null-conditional operator, so nextSignal
        /// may be null when this runs.
        /// </summary>
        internal bool IsNextSignal(
            NativePhysicalRestrictedVisit row
        ) => row.NodeId == this.nextSignal?.NodeId;
    }

    /// <summary>
    /// Strips restricted-operation permissions from a train snapshot for an actor who may not use
    /// them.
    /// </summary>
    private sealed class ControlRedactionScope
    {
        public Guid? actor;
        public NativePhysicalStartupOwner owner;

        public ControlRedactionScope()
        {
        }

        /// <summary>
        /// Permission starts false and becomes true only if an actor is given, the train has a
        /// control entry, and RestrictedObserver allows that actor. A null Restricted stays null.
        /// Every encounter snapshot goes through the same Apply, so one decision covers the whole
        /// train.
        /// </summary>
        internal PhysicalControlTrain Redact(
            PhysicalControlTrain row
        )
        {
            var value = new RestrictedPermissionScope();
            value.permitted = false;
            if (this.actor is Guid actor
                && this.owner.controls.TryGetValue(
                    row.TrainId,
                    out var train
                ))
            {
                value.permitted = this.owner.RestrictedObserver(
                    train,
                    actor
                );
            }

            return row with
            {
                Restricted = row.Restricted is null ? null : value.Apply(row.Restricted),
                RestrictedEncounters = row.RestrictedEncounters.Select(
                    value.Apply
                ).ToImmutableArray(),
            };
        }
    }

    /// <summary>
    /// Holds one permitted flag that masks capability flags on restricted snapshots.
    /// </summary>
    private sealed class RestrictedPermissionScope
    {
        public bool permitted;

        public RestrictedPermissionScope()
        {
        }

        /// <summary>
        /// Each capability is ANDed with permitted, so this can only turn flags off. With permitted
        /// false all four become false; with true they keep their values.
        /// </summary>
        internal PhysicalRestrictedSnapshot Apply(
            PhysicalRestrictedSnapshot value
        ) => value with
        {
            CanReportStop = this.permitted && value.CanReportStop,
            CanReportVisibility = this.permitted && value.CanReportVisibility,
            CanRevoke = this.permitted && value.CanRevoke,
            CanRenewPassedStop = this.permitted && value.CanRenewPassedStop,
        };
    }

    /// <summary>
    /// Binds a restricted report to its encounter and to a proposed new state, so the collection
    /// can be checked as if the proposal were already applied.
    /// </summary>
    private sealed class RestrictedReportScope
    {
        public PhysicalRestrictedReport report;
        public NativePhysicalStartupOwner.PhysicalRestrictedEncounter current;
        public NativePhysicalRestrictedState proposed;

        public RestrictedReportScope()
        {
        }

        internal bool IsReportedEncounter(
            PhysicalRestrictedSnapshot row
        ) => row.EncounterId == this.report.EncounterId;

        /// <summary>
        /// Uses reference equality: only the exact current encounter gets the proposed state, and
        /// every other row keeps its own state.
        /// </summary>
        internal NativePhysicalRestrictedState StateFor(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => ReferenceEquals(row, this.current)
            ? this.proposed
            : row.State;
    }

    /// <summary>
    /// Works out what changes when a train leaves a block: which encounters are released, which
    /// edges are tracked, and which edge each visit came in on.
    /// </summary>
    private sealed class BlockExitScope
    {
        public NativePhysicalStartupOwner.PhysicalTrainControl train;
        public Guid blockId;
        public NativePhysicalWorldSnapshot state;
        public HashSet<Guid> edgeIds;
        public NativePhysicalStartupOwner owner;
        public Func<NativePhysicalStartupOwner.PhysicalRestrictedEncounter, bool> releasedOnExitFilter;
        public Func<RuntimeGraphEdge, bool> trackedEdgeFilter;
        public Func<NativePhysicalRestrictedVisit, (NativePhysicalRestrictedVisit Visit, RuntimeGraphEdge? Edge)> visitEdgeSelector;

        public BlockExitScope()
        {
        }

        /// <summary>
        /// An encounter is released only if all hold: it is this train's, triggered by entering a
        /// block, not tied to the block being exited, not retired, the snapshot still has a tick
        /// for this train whose placement no longer covers the encounter's block, and some
        /// requirement releases at "BlockExit". With no tick for the train, the property pattern
        /// fails and nothing is released.
        /// </summary>
        internal bool IsReleasedOnExit(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => row.State.TrainId == this.train.Definition.TrainId
            && row.State.TriggerType == "TrainEnteredBlock"
            && row.State.SignalId != this.blockId
            && row.State.Stage != "retired"
            && this.state.Trains.GetValueOrDefault(
                this.train.Definition.TrainId
            ) is { } tick
            && !tick.Placement.OccupiedBlockIds.Contains(row.State.SignalId)
            && row.Decision.Requirements.Any(
                requirement => requirement.Parameters.ReleaseAt == "BlockExit"
            );

        internal bool IsBlockNode(
            RuntimeGraphNode row
        ) => row.Id == this.blockId;

        internal bool IsTrackedEdge(
            RuntimeGraphEdge row
        ) => this.edgeIds.Contains(row.Id);

        /// <summary>
        /// Pairs a visit with the layout edge it arrived on, found by a linear search over all
        /// edges. The edge is null when no edge has that id.
        /// </summary>
        internal (
            NativePhysicalRestrictedVisit Visit,
            RuntimeGraphEdge? Edge
        ) WithEdge(
            NativePhysicalRestrictedVisit visit
        ) => (
            visit,
            this.owner.input.Definition.Edges.FirstOrDefault(
                row => row.Id == visit.IncomingEdgeId
            )
        );
    }

    /// <summary>
    /// Checks whether a visit's incoming edge needs the same turnout cell as `required`. It reads
    /// the block exit context through `outer`.
    /// </summary>
    private sealed class TurnoutRequirementScope
    {
        public RuntimeTurnoutConstraint required;
        public NativePhysicalStartupOwner.BlockExitScope outer;
        public Func<RuntimeTurnoutConstraint, bool> sameCellFilter;

        public TurnoutRequirementScope()
        {
        }

        /// <summary>
        /// Creates the IsSameCell delegate on first use and caches it in sameCellFilter. A visit
        /// with no edge gives null, and `== true` turns that into false.
        /// </summary>
        internal bool CrossesTurnout(
            (
                NativePhysicalRestrictedVisit Visit,
                RuntimeGraphEdge? Edge
            ) row
        ) => row.Edge?.RequiredTurnoutStates.Any(
                this.sameCellFilter ?? (this.sameCellFilter = this.IsSameCell)
            ) == true;

        internal bool IsSameCell(
            RuntimeTurnoutConstraint item
        ) => item.TurnoutCellId == this.required.TurnoutCellId;
    }

    /// <summary>
    /// Ties one turnout identity to the turnout requirement and block exit scopes, for lookups and
    /// traversal records.
    /// </summary>
    private sealed class TurnoutIdentityScope
    {
        public TurnoutIdentity identity;
        public NativePhysicalStartupOwner.TurnoutRequirementScope outer;

        public TurnoutIdentityScope()
        {
        }

        /// <summary>
        /// A turnout matches either by cell id equal to the identity's NodeId or by full identity
        /// equality.
        /// </summary>
        internal bool IsTurnout(
            RuntimeTurnoutDefinition row
        ) => row.CellId == this.identity.NodeId
            || row.Id == this.identity;

        /// <summary>
        /// Reaches the train through two `outer` hops. Matches this train's unretired encounters
        /// triggered by a turnout position change at this turnout's node.
        /// </summary>
        internal bool IsOpenTurnoutEncounter(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => row.State.TrainId == this.outer.outer.train.Definition.TrainId
            && row.State.TriggerType == "TurnoutPositionChanged"
            && row.State.SignalId == this.identity.NodeId
            && row.State.Stage != "retired";

        /// <summary>
        /// Requires a non-null Edge, which rows passing CrossesTurnout always have. The direction
        /// flag is true when the edge's target node is the visited node.
        /// </summary>
        internal NativeSignalTurnoutTraversal Traversal(
            (
                NativePhysicalRestrictedVisit Visit,
                RuntimeGraphEdge? Edge
            ) row
        ) => new(
            this.identity.ToString(),
            row.Edge!.Id,
            row.Edge.TargetNodeId == row.Visit.NodeId,
            this.outer.required.RequiredState
        );
    }

    /// <summary>
    /// Finds an open encounter that matches a train, a fact set and a context phase.
    /// </summary>
    private sealed class RestrictedFactsScope
    {
        public NativePhysicalStartupOwner.PhysicalTrainControl train;
        public NativeRestrictedRuleFacts facts;
        public string phase;

        public RestrictedFactsScope()
        {
        }

        /// <summary>
        /// All five must match: train, trigger type, phase, the facts' target as SignalId, and a
        /// stage other than retired.
        /// </summary>
        internal bool IsOpenEncounter(
            NativePhysicalStartupOwner.PhysicalRestrictedEncounter row
        ) => row.State.TrainId == this.train.Definition.TrainId
            && row.State.TriggerType == this.facts.TriggerType
            && row.State.ContextPhase == this.phase
            && row.State.SignalId == this.facts.TargetId
            && row.State.Stage != "retired";
    }

    /// <summary>
    /// Keeps the set of live keys. Any key not in it is stale.
    /// </summary>
    private sealed class LiveKeyScope
    {
        public HashSet<Guid> live;
        public Func<Guid, bool> staleFilter;

        public LiveKeyScope()
        {
        }

        /// <summary>
        /// With live holding {A, B}, key C is stale and A is not.
        /// </summary>
        internal bool IsStale(
            Guid key
        ) => !this.live.Contains(key);
    }

    /// <summary>
    /// Carries the actor and triage request for checking notification triage against a fresh
    /// snapshot.
    /// </summary>
    private sealed class NotificationTriageScope
    {
        public NativePhysicalStartupOwner owner;
        public Guid actor;
        public RuleNotificationTriageRequest request;

        public NotificationTriageScope()
        {
        }

        /// <summary>
        /// Takes a snapshot for the owner's mount and organization as seen by this actor.
        /// </summary>
        internal RuleNotificationSnapshot Capture() => this.owner.Notifications.Capture(
            this.owner.Scope.MountId,
            this.owner.Scope.OrganizationId,
            this.actor
        );

        /// <summary>
        /// A triage row matches only when both occurrence id and action equal the request's.
        /// </summary>
        internal bool IsRequestedTriage(
            RuleNotificationTriage row
        ) => row.OccurrenceId == this.request.OccurrenceId
            && row.Action == this.request.Action;
    }

    /// <summary>
    /// Checks the turnout settings of one path against shared turnout machines and reported
    /// positions.
    /// </summary>
    private sealed class RunToPathScope
    {
        public RunToPath path;
        public SharedTurnoutMachines machines;
        public NativePhysicalStartupOwner owner;

        public RunToPathScope()
        {
        }

        /// <summary>
        /// An entry conflicts when another path entry drives the same machine, as judged by
        /// machines.Same, but wants a different position. For example, two identities on one
        /// machine asking for normal and reverse both conflict. An entry checked against itself
        /// never conflicts, since the positions are equal.
        /// </summary>
        internal bool Conflicts(
            (TurnoutIdentity Identity, TurnoutPosition Position) row
        ) => this.path.Turnouts.Any(
            other => this.machines.Same(
                    row.Identity,
                    other.Identity
                ) && other.Position != row.Position
        );

        /// <summary>
        /// True when the owner has not recorded this turnout as reporting the wanted position.
        /// </summary>
        internal bool IsUnreported(
            (TurnoutIdentity Identity, TurnoutPosition Position) row
        ) => !this.owner.PointReported(
            row.Identity,
            row.Position
        );
    }

    private sealed class DestinationScope
    {
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;

        public DestinationScope()
        {
        }

        /// <summary>
        /// True for every block except the destination of the run's current leg.
        /// </summary>
        internal bool IsNotDestination(
            Guid block
        ) => block != this.run.Leg.DestinationBlockId;
    }

    /// <summary>
    /// Shares the owner and one occupancy tick with BlockClaimScope, so every control evaluation in
    /// a claim check uses the same tick.
    /// </summary>
    private sealed class OccupancyTickScope
    {
        public NativePhysicalStartupOwner owner;
        public BlockOccupancyTick tick;

        public OccupancyTickScope()
        {
        }
    }

    /// <summary>
    /// Decides which run or train may claim one block, using reservations, the world snapshot and
    /// the shared tick.
    /// </summary>
    private sealed class BlockClaimScope
    {
        public Guid own;
        public Dictionary<Guid, HashSet<Guid>> reservations;
        public Guid block;
        public NativePhysicalWorldSnapshot state;
        public NativePhysicalStartupOwner.PhysicalTrainControl train;
        public NativePhysicalStartupOwner.OccupancyTickScope outer;

        public BlockClaimScope()
        {
        }

        /// <summary>
        /// Matches runs of the own train whose status is "moving" or "arriving". The pattern binds
        /// before &amp;&amp;.
        /// </summary>
        internal bool IsOwnMovingRun(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => row.Plan.TrainId == this.own
            && row.Status is "moving" or "arriving";

        /// <summary>
        /// True unless ReservedForOther reports that the block is held for a train other than the
        /// run's.
        /// </summary>
        internal bool IsNotReservedForOther(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => !NativePhysicalStartupOwner.ReservedForOther(
            this.reservations,
            this.block,
            row.Plan.TrainId
        );

        /// <summary>
        /// Excludes runs whose train already had this block foreign at start.
        /// </summary>
        internal bool IsNotForeignAtStart(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => !row.Train.ForeignAtStart.Contains(this.block);

        internal bool IsNextBlock(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => this.outer.owner.NextScheduleBlock(
            row,
            this.state
        ) == this.block;

        /// <summary>
        /// The Applied &gt; 1 test comes first, so trains at or below that value are never
        /// considered to have reached the block and EvaluateControl is skipped. Otherwise the
        /// directed path from the current applied step, direction and shared tick is checked with
        /// PlausiblyReached.
        /// </summary>
        internal bool HasReached(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        ) => row.Train.Applied > 1
            && this.outer.owner.PlausiblyReached(
                row.Train,
                this.block,
                this.outer.owner.EvaluateControl(
                    row.Train,
                    row.Train.Applied,
                    row.Train.Forward,
                    this.outer.tick,
                    false,
                    NativePhysicalMovementRead.DirectedPath,
                    default(long?),
                    0d,
                    null
                ).Path
            );

        /// <summary>
        /// Excludes the scope's own train by reference and keeps only trains whose Applied value
        /// exceeds 1.
        /// </summary>
        internal bool IsOtherMovingTrain(
            NativePhysicalStartupOwner.PhysicalTrainControl row
        ) => !ReferenceEquals(row, this.train)
            && row.Applied > 1;

        /// <summary>
        /// Evaluates the train's directed path and takes the first segment ending at a known block
        /// that the train does not occupy. It matches when that block is the claimed one. A path
        /// with no such segment gives null, which never equals the block.
        /// </summary>
        internal bool IsNextFreeBlock(
            NativePhysicalStartupOwner.PhysicalTrainControl row
        ) => this.outer.owner.EvaluateControl(
            row,
            row.Applied,
            row.Forward,
            this.outer.tick,
            false,
            NativePhysicalMovementRead.DirectedPath,
            default(long?),
            0d,
            null
        ).Path.FirstOrDefault(
            part => part.EndNodeId is Guid end
                && this.state.Blocks.ContainsKey(end)
                && !this.state.Trains[row.Definition.TrainId]
                    .Placement.OccupiedBlockIds.Contains(end)
        )?.EndNodeId == this.block;

        /// <summary>
        /// Matches spans whose end node is the claimed block.
        /// </summary>
        internal bool EndsAtBlock(
            NativePhysicalScheduleSpan row
        ) => row.EndNodeId == this.block;
    }

    /// <summary>
    /// Holds the same free-block test as IsNextFreeBlock for one train, as a reusable segment
    /// filter.
    /// </summary>
    private sealed class FreeBlockScope
    {
        public NativePhysicalStartupOwner.PhysicalTrainControl row;
        public NativePhysicalStartupOwner.BlockClaimScope outer;

        public FreeBlockScope()
        {
        }

        /// <summary>
        /// A segment qualifies when it ends at a block in the snapshot that the train does not
        /// occupy. Segments with no end node never qualify.
        /// </summary>
        internal bool IsFreeBlock(
            NativePhysicalManualPathSegment part
        ) => part.EndNodeId is Guid end
            && this.outer.state.Blocks.ContainsKey(end)
            && !this.outer.state.Trains[this.row.Definition.TrainId]
                .Placement.OccupiedBlockIds.Contains(end);
    }

    /// <summary>
    /// Turns each step of a scheduled run into a parameterless task for the owner to invoke. Each
    /// method forwards only the run.
    /// </summary>
    private sealed class ScheduleStepScope
    {
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;
        public NativePhysicalStartupOwner owner;

        public ScheduleStepScope()
        {
        }

        internal Task AlignAsync() => this.owner.AlignDirectPathAsync(
            this.run
        );

        internal Task ReserveStartAsync() => this.owner.ReservePhysicalStartAsync(
            this.run
        );

        internal Task TakeFoundLegAsync() => this.owner.TakeFoundLegAsync(
            this.run
        );

        internal Task AcquireRouteAsync() => this.owner.AcquireScheduleRouteAsync(
            this.run
        );

        internal Task ReserveAheadAsync() => this.owner.ReservePhysicalAheadAsync(
            this.run
        );

        internal Task FinishLegAsync() => this.owner.FinishScheduleLegAsync(
            this.run
        );

        /// <summary>
        /// The three stop methods and the two finish-leg methods make identical calls, so each step
        /// can have its own delegate.
        /// </summary>
        internal Task StopFirstAsync() => this.owner.StopScheduleTrainAsync(
            this.run
        );

        internal Task StopSecondAsync() => this.owner.StopScheduleTrainAsync(
            this.run
        );

        internal Task StopThirdAsync() => this.owner.StopScheduleTrainAsync(
            this.run
        );

        internal Task FinishLegAgainAsync() => this.owner.FinishScheduleLegAsync(
            this.run
        );
    }

    /// <summary>
    /// Keeps the speed step used when the outer run is driven.
    /// </summary>
    private sealed class DriveStepScope
    {
        public int desired;
        public NativePhysicalStartupOwner.ScheduleStepScope outer;

        public DriveStepScope()
        {
        }

        /// <summary>
        /// Reads `desired` when invoked, not when the delegate is made.
        /// </summary>
        internal Task DriveAsync() => this.outer.owner.DriveScheduleTrainAsync(
            this.outer.run,
            this.desired
        );
    }

    /// <summary>
    /// Keeps an async action together with the owner and run it belongs to, so both travel with the
    /// action as one unit.
    /// </summary>
    private sealed class TransientRetryScope
    {
        public Func<Task> action;
        public NativePhysicalStartupOwner owner;
        public NativePhysicalStartupOwner.PhysicalAutomaticRun run;

        public TransientRetryScope()
        {
        }
    }
}

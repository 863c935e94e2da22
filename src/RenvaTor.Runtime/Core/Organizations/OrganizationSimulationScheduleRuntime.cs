/*
 * Tracks the schedule runs of one layout inside one simulation scope, with a single lock object
 * guarding its mutable state. Construction indexes the authored schedules by id, builds an
 * id-ordered observation catalogue and, when a saved history is given, validates it, checks its
 * size and restores its runs, queued starts and gate retries. PrepareProtection runs once per tick
 * sequence and moves the held window of each moving run whose schedule has a direct path or found
 * legs. HistoryFits sets every variable-width field of a history to its largest value, serializes
 * the result to JSON and compares the byte count with MaximumStateBytes. CanRetain applies the
 * same test to the current runs plus one prospective run.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using AccountProtocol = RenvaTor.Runtime.Contracts.AccountProtocol;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    private static readonly string ReservedReason;
    private static readonly ImmutableArray<int> ReservedPath;
    private static readonly OrganizationSimulationScheduleSuccessorState ReservedSuccessor;
    internal static readonly string DirectPathSource;
    internal static readonly int MaximumRetryTicks;
    /// <summary>
    /// PrepareProtection takes this lock before it reads or changes runs, protectionTick or
    /// protectionGeneration.
    /// </summary>
    private readonly object gate=new();
    private readonly LayoutRuntimeDefinition definition;
    private readonly OrganizationSimulationTrainEngine trains;
    private readonly OrganizationSimulationDispatchRuntime dispatch;
    private readonly SimulationExecutionScope scope;
    /// <summary>
    /// Keyed by RunId. A restored history fills this map with Dictionary.Add, which throws on a
    /// repeated RunId.
    /// </summary>
    private readonly Dictionary<Guid,Run> runs=new();
    private readonly List<OrganizationSimulationScheduleQueuedStart> queued=[];
    private readonly Dictionary<Guid,AuthoredScheduleDefinition> schedules;
    private readonly ImmutableArray<SimulationScheduleObservation> catalog;
    private readonly HashSet<Guid> darkTailSchedules=[];
    private readonly HashSet<string> darkTailSlices=new(StringComparer.Ordinal);
    private readonly List<OrganizationSimulationScheduleGateRetry> gateRetries=[];
    private readonly Dictionary<Guid,ScheduleStartRefusal> startRefusals=new();
    private readonly Dictionary<Guid,NativeSchedulePolicyResolution> policies=new();
    private long revision=1;
    private long tick, schedulingGeneration;
    private bool paused, retired;
    private NativeSchedulePolicyRules policyRules;
    private Func<DateTimeOffset> policyTime;
    private Func<Guid,bool> externallyOwned;
    private int queueCountdown;
    private ScheduleStartRandom startRandom=ScheduleStartRandom.Shared;
    private Random successorRandom=new();
    private string retryGeometrySha256;
    private NativeTrainReversalRules reversalRules;
    private RuleConditionContext conditionFacts;
    private RunToPathFinder pathFinder;
    /// <summary>
    /// Holds the last tick sequence that PrepareProtection handled. A sequence equal to or below it
    /// is ignored, which keeps the work to one pass per tick.
    /// </summary>
    private long protectionTick;
    private long protectionGeneration;
    private readonly Dictionary<Guid,(AuthoredScheduleDefinition Raw,AuthoredScheduleDefinition Effective)> effective=new();
    private readonly Dictionary<Guid,AuthoredScheduleDefinition> directPaths=new();
    private readonly Dictionary<Guid,ImmutableArray<ImmutableArray<(TurnoutIdentity Identity,TurnoutPosition Position)>>> directSegments=new();
    private readonly Dictionary<(Guid,int,int,bool),AuthoredScheduleDefinition> slices=new();
    private readonly Dictionary<string,AuthoredScheduleDefinition> graphSlices=new(StringComparer.Ordinal);
    /// <summary>
    /// 131,072 bytes is 128 KiB. HistoryFits compares the serialized JSON length of the worst-case
    /// history with this value.
    /// </summary>
    internal const int MaximumStateBytes=131_072;

    internal const string MemberConditionFalse="simulation_schedule_member_condition_false";
    internal const string MemberConditionUnknown="simulation_schedule_member_condition_unknown";
    private const double Reach=1d;
    internal const string NoWaitingStart="simulation_schedule_no_waiting_start";
    internal const string BranchesBlocked="simulation_schedule_branches_blocked";
    private const int MaximumStartRefusals=256;
    internal const string ReleaseUnsupported="schedule_release_unsupported";
    internal const string DestinationUnavailable="simulation_schedule_destination_unavailable";
    internal const string CompletePathUnavailable="simulation_schedule_complete_path_unavailable";
    private const int LookAheadRetryTicks=10;
    internal const int MaximumQueuedStarts=64;
    internal const string NoTrainAvailable="simulation_schedule_no_train_available";
    internal const string StartTrainUnavailable="simulation_schedule_start_train_unavailable";
    internal const string StartQueued="simulation_schedule_start_queued";
    private const string StartQueueFull="simulation_schedule_start_queue_full";
    internal const string TrainDescriptionMismatch="simulation_schedule_train_description_mismatch";
    internal const string NotInStartBlock="simulation_schedule_not_in_start_block";
    internal const string ConditionFalse="simulation_schedule_condition_false";
    internal const string ConditionUnknown="simulation_schedule_condition_unknown";
    private const int QueueCadence=10;
    /// <summary>
    /// Equals int.MaxValue (2,147,483,647) times 1000, written as a long so the value does not
    /// overflow int.
    /// </summary>
    internal const long MaximumStartWindowMs=2_147_483_647_000L;
    private const int LegacyStartRetryCadence=10;
    private const string StartWindowExpired="simulation_schedule_start_window_expired";
    internal const string SuccessorSpent="simulation_schedule_successor_spent";
    internal const string SuccessorConditionFalse="simulation_schedule_successor_condition_false";
    internal const string SuccessorConditionUnknown="simulation_schedule_successor_condition_unknown";
    internal const string SuccessorStartBlockMismatch="simulation_schedule_successor_start_block_mismatch";
    internal const string SuccessorUnknown="simulation_schedule_successor_unknown";
    internal const string SuccessorCancelled="simulation_schedule_successor_cancelled";
    internal const string SuccessorTrainDescriptionMismatch="simulation_schedule_successor_train_description_mismatch";

    /// <summary>
    /// The widest values a saved field can take, used to measure a history at its worst case: a
    /// 120-character reason of characters that escape to six bytes each, a path of the most links at
    /// the largest index, a successor at its widest, the longest retry wait. Direct-path runs carry
    /// an all-zero source digest, which no authored catalogue can produce.
    /// </summary>
    static OrganizationSimulationScheduleRuntime()
    {
        ReservedReason = new string('\u0001', 120);
        // Holds MaximumQueuedStarts (64) entries, each int.MaxValue. Every path is measured as if
        // it had 64 links, each at the widest int.
        ReservedPath = ImmutableArray.CreateRange(Enumerable.Repeat(int.MaxValue, MaximumQueuedStarts));
        var widest = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
        ReservedSuccessor = new OrganizationSimulationScheduleSuccessorState("waiting", widest, widest, widest,
            int.MaxValue, ReservedReason);
        DirectPathSource = new string('0', 64);
        // Derived from the largest retry delay in the start rules. HistoryFits uses it as the
        // worst-case remaining retry wait.
        MaximumRetryTicks = RetryTicks(NativeScheduleStartRules.MaximumRetryDelayMs);
    }

    /// <summary>
    /// Builds the schedule runtime over the authored catalogue. A saved history is validated
    /// before anything is taken from it; its unfinished runs come back waiting for an explicit
    /// resume, and its queued starts and gate retries are kept.
    /// </summary>
    internal OrganizationSimulationScheduleRuntime(
        LayoutRuntimeDefinition definition,
        OrganizationSimulationTrainEngine trains,
        OrganizationSimulationDispatchRuntime dispatch,
        SimulationExecutionScope scope,
        OrganizationSimulationScheduleState? history)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(trains);
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(scope);
        // The scope must be valid and must belong to the same layout as the definition. Otherwise
        // nothing is built.
        if (!scope.IsValid || scope.LayoutId != definition.LayoutId)
            throw new InvalidDataException("simulation_schedule_scope_invalid");
        this.definition = definition;
        this.trains = trains;
        this.dispatch = dispatch;
        this.scope = scope;
        schedules = new Dictionary<Guid, AuthoredScheduleDefinition>();
        // A repeated schedule id throws, so each id maps to exactly one authored definition.
        foreach (var schedule in definition.AuthoredSchedules.Schedules)
            if (!schedules.TryAdd(schedule.Id, schedule))
                throw new InvalidDataException("simulation_schedule_definition_invalid");
        // Ordering by Id gives the catalogue a fixed order whatever the authored order is. A
        // default Legs array counts as zero legs.
        catalog = [.. definition.AuthoredSchedules.Schedules.OrderBy(row => row.Id).Select(row =>
            new SimulationScheduleObservation(row.Id, row.Name, row.Legs.IsDefault ? 0 : row.Legs.Length,
                DefinitionReason(row))
            {
                Pattern = new SimulationSchedulePatternObservation(row.Type, row.RepeatCount)
            })];
        if (history is null) return;
        // Validation and the capacity check both come before any run is added, so a rejected
        // history leaves no partial state. The capacity check passes no chains function, so only
        // terminal runs with a pending or waiting successor are measured with the widest
        // successor.
        ValidateHistory(history, definition.LayoutId);
        RequireHistoryCapacity(history);
        foreach (var state in history.Runs)
            runs.Add(state.RunId, new Run(state) { ResumeRequired = !Terminal(state.Stage) });
        // Default arrays from the saved history are skipped rather than added.
        if (!history.Queued.IsDefault) queued.AddRange(history.Queued);
        if (!history.Retrying.IsDefault) gateRetries.AddRange(history.Retrying);
    }

    /// <summary>
    /// Before occupancy is judged on a tick, every moving run that protects a direct path or found
    /// legs brings its held window up to where its train stands, so blocks it left are freed and
    /// the look-ahead is held in the same tick. Runs at most once per tick.
    /// </summary>
    internal void PrepareProtection(SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (gate)
        {
            // Returns without work when the runtime is retired or paused, when the context belongs
            // to another scope, when it has no tick sequence, or when this sequence was already
            // handled.
            if (retired || paused || context.ExecutionScope != scope || context.TickSequence is not { } sequence
                || sequence <= protectionTick) return;
            // The sequence is recorded before the loop. A later call with the same sequence
            // returns early even if this pass skipped some runs.
            protectionTick = sequence;
            protectionGeneration = context.SchedulingGeneration;
            // Only moving runs that are not awaiting resume take part. Ordering by RunId fixes the
            // processing order, and ToArray takes a snapshot before the window helpers run.
            foreach (var run in runs.Values.Where(row => !row.ResumeRequired && row.State.Stage == "moving")
                         .OrderBy(row => row.State.RunId).ToArray())
            {
                if (!TryScheduleOf(run.State, out var schedule)) continue;
                // When a schedule has a direct path, that path wins over found legs. For found
                // legs the window is only shrunk here, not extended.
                if (schedule.DirectPath is { } direct)
                {
                    ShrinkDirect(run, direct);
                    ExtendDirect(run, direct);
                }
                else if (!schedule.FoundLegs.IsDefaultOrEmpty)
                {
                    ShrinkFoundLegs(run);
                }
            }
        }
    }

    internal static void RequireHistoryCapacity(OrganizationSimulationScheduleState history)
    {
        // Throws with a fixed reason code when the worst-case size test fails.
        if(!HistoryFits(history))throw new InvalidDataException("simulation_schedule_history_capacity");
    }

    private bool CanRetain(Run prospective)
    {
        // Combines every current run state with the prospective one, plus the queued starts and
        // gate retries. Empty lists become default arrays, matching how a saved history stores
        // them.
        var state=new OrganizationSimulationScheduleState(15,definition.LayoutId,
            [..runs.Values.Select(run=>run.State),prospective.State])
        {
            Queued=queued.Count==0?default:[..queued],
            Retrying=gateRetries.Count==0?default:[..gateRetries],
        };
        // Passing Chains lets non-terminal runs of chaining schedules be measured with the widest
        // successor.
        return HistoryFits(state,Chains);
    }

    private static bool HistoryFits(
        OrganizationSimulationScheduleState history,
        Func<Guid,bool> chains=null)
    {
        // More than 128 runs fails at once, before any serialization.
        if(history.Runs.Length>128)return false;
        var inflated=history with{};
        // Each gate retry is measured with its largest window, attempt count, retry wait, refusal
        // reason and speed step.
        inflated=inflated with{Retrying=history.Retrying.IsDefault?default:[..history.Retrying.Select(row=>row with
        {
            WindowMs=MaximumStartWindowMs,
            RemainingWindowMs=MaximumStartWindowMs,
            Attempts=long.MaxValue,
            RemainingRetryTicks=MaximumRetryTicks,
            LastRefusal=ReservedReason,
            SpeedStep=128,
        })]};
        inflated=inflated with{Runs=[.. history.Runs.Select(row=>
        {
            // A terminal run is measured as stored. The only exception is a pending or waiting
            // successor, which is replaced by the widest successor.
            if(Terminal(row.Stage))
            {
                var terminalSuccessor=row.Successor?.Stage is "pending" or "waiting";
                return terminalSuccessor?row with{Successor=ReservedSuccessor}:row;
            }
            var json = AccountProtocol.Json;
            // Keeps the real reason only if its serialized form is longer than ReservedReason's;
            // otherwise the reserved one is used. Either way the larger of the two is measured. A
            // short plain reason therefore gives way to ReservedReason.
            var reason = JsonSerializer.SerializeToUtf8Bytes(row.Reason, json).Length > JsonSerializer.SerializeToUtf8Bytes(ReservedReason, json).Length
                ? row.Reason
                : ReservedReason;
            // A non-terminal run is measured at its largest leg index and count, in the
            // departure-delay stage, with the longest delay and the top speed step.
            var result = row with
            {
                LegIndex=4095,
                LegCount=4096,
                Stage="departure-delay",
                RemainingDelayMs=int.MaxValue,
                SpeedStep=128,
                Reason=reason,
            };
            // With no chains function, as in the check on a restored history, the run keeps its
            // stored successor.
            result=result with{Successor=chains?.Invoke(row.ScheduleId)==true
                ? ReservedSuccessor
                : row.Successor};
            var cycle=row.Cycle;
            // int.MaxValue+1L is computed in long as 2,147,483,648, so these counters are measured
            // above the int range without overflow.
            result=result with{Cycle=cycle is null?null:cycle with
            {
                PlannedLaps=int.MaxValue+1L,
                CurrentLap=int.MaxValue+1L,
                CompletedLaps=int.MaxValue+1L,
                RemainingRestarts=int.MaxValue,
                FirstRetainedOccurrence=long.MaxValue,
                RestartCooldownTicks=10,
            }};
            var path=row.Path;
            // The stored link indexes are replaced by ReservedPath, the 64-entry worst case.
            result=result with{Path=path is null?null:path with
            {
                LinkIndexes=ReservedPath,
            }};
            var shuttle=row.Shuttle;
            result=result with{Shuttle=shuttle is null?null:shuttle with
            {
                PlannedTrips=int.MaxValue+1L,
                CompletedTrips=int.MaxValue+1L,
                CurrentTrip=int.MaxValue+1L,
                RemainingRestarts=int.MaxValue,
                Reversed=false,
                FirstRetainedOccurrence=long.MaxValue,
                RestartCooldownTicks=10,
            }};
            var retry=row.StartRetry;
            // Start retries are widened the same way as gate retries, apart from the speed step.
            result=result with{StartRetry=retry is null?null:retry with
            {
                WindowMs=MaximumStartWindowMs,
                RemainingWindowMs=MaximumStartWindowMs,
                Attempts=long.MaxValue,
                RemainingRetryTicks=MaximumRetryTicks,
                LastRefusal=ReservedReason,
            }};
            var traversal=row.Traversal;
            // Booleans are set to false because "false" takes five JSON characters and "true"
            // four. Offsets become double.MaxValue and indexes become 63.
            result=result with{Traversal=traversal is null?null:traversal with
            {
                FirstRetainedLegIndex=63,
                Movement=traversal.Movement with
                {
                    StartOffsetMm=double.MaxValue,
                    HeadOffsetMm=double.MaxValue,
                    HeadLegIndex=63,
                    HeadSpanIndex=63,
                    StartAlongEdge=false,
                    Forward=false,
                    Cycle=traversal.Movement.Cycle is null?null:traversal.Movement.Cycle with
                    {
                        HeadOccurrence=long.MaxValue,
                        ObjectiveOccurrence=long.MaxValue,
                    },
                    Shuttle=traversal.Movement.Shuttle is null?null:traversal.Movement.Shuttle with
                    {
                        CurrentTrip=int.MaxValue+1L,
                        Reversed=false,
                        InitialForward=false,
                        EntryOffsetMm=double.MaxValue,
                        EntryAlongEdge=false,
                        EntryTravelIndex=63,
                        EntrySpanIndex=63,
                        HeadOccurrence=long.MaxValue,
                        ObjectiveOccurrence=long.MaxValue,
                    },
                    Marker=traversal.Movement.Marker is null?null:traversal.Movement.Marker with
                    {
                        ObjectiveLegIndex=63,
                        TargetBindingId=new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff"),
                    },
                },
            }};
            return result;
        })]};
        // Serializes with the same options used for the account protocol and accepts the history
        // only if the bytes stay within MaximumStateBytes.
        return JsonSerializer.SerializeToUtf8Bytes(inflated,AccountProtocol.Json).Length<=MaximumStateBytes;
    }
}

/*
 * Drives a simulation fast clock kept in an AutomationStateRuntime, under one lock, through
 * operator commands, scheduled ticks, physical time and episode binding. Each accepted change goes
 * through the prepare, validate and commit steps inside UseGuard. A local revision number lets
 * callers detect that the clock changed since they last read it. When an episode is bound, times
 * are mapped through NativeEpisodeCatalog.OperatingTime, and again whenever advancing moves the
 * date off the episode's historical date. The clock state is copied out to SavedOperationalState
 * through ApplyTo.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations; internal sealed class OrganizationSimulationClockRuntime { private readonly AutomationStateRuntime clock; private readonly SimulationExecutionScope scope; private long lastFrame,lastSchedulingGeneration; private bool retired; private EpisodeContextSnapshot? episode; private DateTimeOffset? earliestSetSinceSample; private readonly object gate=new(); private long revision=1;
internal OrganizationSimulationClockRuntime(AutomationDefinitions authored,SavedOperationalState? restored,SimulationExecutionScope scope,Guid epoch,DateTimeOffset now){ArgumentNullException.ThrowIfNull(authored);ArgumentNullException.ThrowIfNull(scope);if(!scope.IsValid||epoch==Guid.Empty||!Valid(now))throw new InvalidDataException("simulation_clock_identity_invalid");
 if(restored is not null && (restored.LayoutId!=scope.LayoutId||!Valid(restored.FastClockTime)||!Ratio(restored.FastClockRatio)))throw new InvalidDataException("simulation_clock_state_invalid");
 // The definitions are stripped of objects, counters and flagmen so the runtime holds only the
 // clock. Restored state replaces the clock time and ratio and always starts it stopped, while the
 // lineage records the fresh-session time and the authored ratio.
 this.scope=scope; var a=authored with{ObjectsPresence=AutomationDefinitions.Presence.Absent,Counters=System.Collections.Immutable.ImmutableArray<AutomationDefinitions.Counter>.Empty,Flagmen=System.Collections.Immutable.ImmutableArray<AutomationDefinitions.Flagman>.Empty,SkippedCount=0};var seed=AutomationStateRuntime.FreshSession(a,now); if(restored is not null)seed=seed with{Clock=new AutomationStateRuntime.ClockState(restored.FastClockTime,restored.FastClockRatio,false)};var lineage=new AutomationLineage(scope.SessionId,1,Guid.NewGuid(),AutomationLineage.Policy.Fresh,AutomationStateRuntime.FreshSession(a,now).Clock.Time,a.InitialClockRatio,null,null);clock=AutomationStateRuntime.Create(a,epoch,scope,lineage,seed,false);}
/// <summary>
/// Attaches to an existing runtime instead of creating one; the scope must equal the scope in that
/// runtime's captured stamp.
/// </summary>
internal OrganizationSimulationClockRuntime(AutomationStateRuntime shared,SimulationExecutionScope scope){ArgumentNullException.ThrowIfNull(shared);ArgumentNullException.ThrowIfNull(scope);if(!scope.IsValid||shared.Capture().Stamp.Scope!=scope)throw new InvalidDataException("simulation_clock_identity_invalid");this.scope=scope;clock=shared;}
/// <summary>
/// Moves the current time into the bound episode's operating time and bumps the revision, so a
/// command built against the old revision is then rejected.
/// </summary>
internal void BindEpisode(EpisodeContextSnapshot next){ lock(gate){if(retired)throw new InvalidOperationException("simulation_clock_retired");if(revision==long.MaxValue)throw new InvalidOperationException("simulation_clock_revision_exhausted");clock.UseGuard(()=>{var current=clock.Capture();var prepared=clock.PrepareCommand(current.Stamp,new AutomationStateRuntime.SetClock(current.Clock with{Time=NativeEpisodeCatalog.OperatingTime(next,current.Clock.Time)}));clock.ValidatePrepared(prepared);clock.CommitPrepared(prepared);episode=next;revision++;return true;});}}
internal SimulationClockSnapshot Capture(bool advancing){lock(gate){var c=clock.Capture().Clock;var running=!retired&&c.Running;return new SimulationClockSnapshot(revision,c.Time,c.Ratio,running,running&&c.Ratio>0&&advancing);}}
/// <summary>
/// Returns null on success or an error code, checked in order: session, retired, revision,
/// exhaustion, then shape. A "set" needs both time and ratio, while "start" and "stop" take
/// neither.
/// </summary>
internal string? Command(SimulationClockCommand command){ArgumentNullException.ThrowIfNull(command);lock(gate){if(command.SessionId!=scope.SessionId)return "simulation_session_changed";if(retired)return "simulation_clock_retired";if(command.ExpectedRevision!=revision)return "simulation_clock_changed";if(revision==long.MaxValue)return "simulation_clock_revision_exhausted";if(command.Action=="set"&&(command.Time is null||command.Ratio is null))return "simulation_clock_command_invalid";if(command.Action!="set"&&((command.Action!="start"&&command.Action!="stop")||command.Time is not null||command.Ratio is not null))return "simulation_clock_command_invalid";
 if(command.Action=="set"&&!Valid(command.Time!.Value))return "simulation_clock_time_invalid";if(command.Action=="set"&&!Ratio(command.Ratio!.Value))return "simulation_clock_ratio_invalid";
 clock.UseGuard<bool>(()=>{
  // An action that is neither "set" nor "start" can only be "stop" here, because the checks above
  // reject any other action.
  var current=clock.Capture();var next=command.Action switch{"set"=>current.Clock with{Time=episode is null?command.Time!.Value:NativeEpisodeCatalog.OperatingTime(episode,command.Time!.Value),Ratio=command.Ratio!.Value},"start"=>current.Clock with{Running=true},_=>current.Clock with{Running=false}};
  var prepared=clock.PrepareCommand(current.Stamp,new AutomationStateRuntime.SetClock(next));clock.ValidatePrepared(prepared);clock.CommitPrepared(prepared);
  // Tracks the smallest time set since the last TakeEarliestSet, storing the time after episode
  // mapping.
  if(command.Action=="set" && (earliestSetSinceSample is not {} earliest || next.Time<earliest))earliestSetSinceSample=next.Time;
  revision++;return true;});return null;}}
/// <summary>
/// The staleness check runs once before the lock and again after it is taken, since the scheduling
/// state may change while this call waits. Frames must strictly increase, and the generation must
/// be positive and must not decrease.
/// </summary>
internal void Execute(SimulationTickContext context){ArgumentNullException.ThrowIfNull(context);context.ThrowIfSchedulingStale();lock(gate){context.ThrowIfSchedulingStale();if(retired||context.ExecutionScope!=scope||context.TickSequence is not null||context.FrameSequence<=lastFrame||context.SchedulingGeneration<=0||context.SchedulingGeneration<lastSchedulingGeneration)throw new InvalidOperationException("simulation_clock_stale");
 clock.UseGuard(()=>{
  // Staleness and cancellation are checked between prepare and commit, so an aborted tick throws
  // before the clock is committed.
  var prepared=clock.PrepareClock(clock.Capture().Stamp,context.Delta);context.ThrowIfSchedulingStale();context.CancellationToken.ThrowIfCancellationRequested();clock.ValidatePrepared(prepared);clock.CommitPrepared(prepared);
  // Leaving the historical date maps the time back through the episode. The revision only
  // saturates here and does not fail, so a tick is never refused for exhaustion.
  if(episode is not null && clock.Capture().Clock.Time.Date!=episode.Context.Episode.HistoricalDate.Date){var reset=clock.Capture();var wrapped=clock.PrepareCommand(reset.Stamp,new AutomationStateRuntime.SetClock(reset.Clock with{Time=NativeEpisodeCatalog.OperatingTime(episode,reset.Clock.Time)}));clock.ValidatePrepared(wrapped);clock.CommitPrepared(wrapped);if(revision<long.MaxValue)revision++;}
  // The frame and generation are recorded only after a successful commit, so a failed tick can be
  // retried with the same frame.
  lastFrame=context.FrameSequence;lastSchedulingGeneration=context.SchedulingGeneration;return true;});}}
/// <summary>
/// Advances by wall-clock elapsed time with no scheduling or frame checks, using the same date wrap
/// as Execute.
/// </summary>
internal void AdvancePhysical(TimeSpan elapsed){lock(gate){if(retired)throw new InvalidOperationException("simulation_clock_retired");clock.UseGuard(()=>{
 var prepared=clock.PrepareClock(clock.Capture().Stamp,elapsed);clock.ValidatePrepared(prepared);clock.CommitPrepared(prepared);if(episode is not null && clock.Capture().Clock.Time.Date!=episode.Context.Episode.HistoricalDate.Date){var reset=clock.Capture();var wrapped=clock.PrepareCommand(reset.Stamp,new AutomationStateRuntime.SetClock(reset.Clock with{Time=NativeEpisodeCatalog.OperatingTime(episode,reset.Clock.Time)}));clock.ValidatePrepared(wrapped);clock.CommitPrepared(wrapped);if(revision<long.MaxValue)revision++;}return true;});}}
/// <summary>
/// Returns the earliest set time and clears it, so each set is reported at most once.
/// </summary>
internal DateTimeOffset? TakeEarliestSet(){lock(gate){var value=earliestSetSinceSample;earliestSetSinceSample=null;return value;}}
/// <summary>
/// Repeated calls do nothing. The revision is bumped before retirement is committed, so pending
/// commands fail. A revision overflow from the runtime is swallowed, and the object stays retired.
/// </summary>
internal void Retire(){lock(gate){if(retired)return;retired=true;if(revision<long.MaxValue)revision++;try{clock.UseGuard(()=>{var current=clock.Capture();var prepared=clock.PrepareRetirement(current.Stamp);clock.ValidatePrepared(prepared);clock.CommitPrepared(prepared);return true;});}catch(InvalidOperationException e) when(e.Message=="automation_revision_overflow"){}}}
/// <summary>
/// A retired clock is always saved as not running, whatever the runtime's Running flag says.
/// </summary>
internal SavedOperationalState ApplyTo(SavedOperationalState state){ArgumentNullException.ThrowIfNull(state);lock(gate){if(state.LayoutId!=scope.LayoutId)throw new InvalidDataException("simulation_clock_state_invalid");var c=clock.Capture().Clock;return state with{FastClockTime=c.Time,FastClockRatio=c.Ratio,FastClockRunning=!retired&&c.Running};}}
/// <summary>
/// A time must be UTC, not MinValue, and a whole millisecond: 10,005,000 ticks leaves 5,000 after
/// the modulus and is rejected. The ratio must lie in 0 to 60, and a ratio of 0 never reports the
/// clock as advancing.
/// </summary>
static bool Valid(DateTimeOffset value)=>value!=DateTimeOffset.MinValue && value.Offset==TimeSpan.Zero && value.UtcTicks%TimeSpan.TicksPerMillisecond==0;static bool Ratio(float value)=>float.IsFinite(value)&&value>=0 && value<=60;}

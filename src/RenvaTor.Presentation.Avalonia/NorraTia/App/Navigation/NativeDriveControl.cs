/*
 * Sends train and signal drive commands to whichever runtime is running, either a simulation
 * session or a live physical layout, and reads their state back as DriveBoard and DriveSignal
 * values. Every public method except the static sentence helpers first awaits ResolveAsync. It
 * prefers a running or paused simulation session, then an active physical dispatch board freshly
 * observed from the server, and otherwise returns an Arm carrying only a refusal code. Simulation
 * commands go through the session client and are followed by a simulation drain. Physical commands
 * go through the account client viewed as dispatch, control or schedule interfaces, and those
 * drains run in finally blocks. Outcomes become DriveCommandResult.Sent or a Refused result that
 * pairs the raw code with a sentence from the helper methods.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

public sealed class NativeDriveControl : IDriveControl
{
    /// <summary>
    /// The constructor always sets this; it is nullable, so uses carry the null-forgiving operator.
    /// </summary>
    private readonly ISimulationSessionClient? sessionClient;
    private readonly IUserAccountClient? accountClient;
    /// <summary>
    /// The account client viewed as a physical dispatch client, or null when it does not implement
    /// that interface, in which case hold, aspect and live-board reads never take the physical
    /// branch.
    /// </summary>
    private readonly IPhysicalDispatchClient? physical;
    /// <summary>
    /// The account client viewed as a physical control client; when null, throttle, function, stop,
    /// claim and lap commands fall through to NotRunning even if a live board is resolved.
    /// </summary>
    private readonly IPhysicalControlClient? control;

    public NativeDriveControl(ISimulationSessionClient simulation, IUserAccountClient account)
    {
        sessionClient = simulation;
        accountClient = account;
        // The as casts yield null rather than throwing, so one account client can serve any subset
        // of the physical interfaces.
        physical = accountClient as IPhysicalDispatchClient;
        control = accountClient as IPhysicalControlClient;
    }

    /// <summary>
    /// Builds the board from whichever runtime ResolveAsync picks for this layout, so a session or
    /// board for another layout is ignored here.
    /// </summary>
    public async Task<DriveBoard> ReadAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        Arm arm = await ResolveAsync(layoutId, cancellationToken).ConfigureAwait(false);
        SimulationSessionSnapshot? simulation = arm.Simulation;
        if (simulation is not null)
        {
            // A missing occupancy view becomes an empty array, which leaves BlockId null for every
            // simulation train.
            ImmutableArray<SimulationBlockObservation> blocks = simulation.Occupancy?.Blocks ?? [];
            // Simulation trains carry no owner, so every placed train counts as controlled. A train
            // stands in the block whose occupancy lists it, and is placed once it is on an edge.
            ImmutableArray<DriveTrain> trains = simulation.Trains
                .Select(row => new DriveTrain(
                    TrainId: row.TrainId,
                    Name: row.Name,
                    BlockId: blocks.FirstOrDefault(block => block.TrainIds.Contains(row.TrainId))?.BlockId,
                    Placed: row.EdgeId is not null,
                    RequestedStep: row.RequestedStep,
                    AppliedStep: row.EffectiveStep,
                    Forward: row.Forward,
                    SpeedMmPerSecond: row.SpeedMmPerSecond,
                    Controlled: true,
                    HoldReason: row.HoldReason ?? row.DriveRefusal ?? "")
                {
                    Lap = row.Lap
                })
                .ToImmutableArray();
            // A simulation board carries no measured blocks and no catalog reason.
            return new DriveBoard(CtcDriveKind.Simulation, trains, false, [], null);
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null)
        {
            // The current user id is read here because a live train counts as controlled only when
            // this user controls it. A train nobody controls, or someone else does, is not.
            Guid? me = accountClient!.Current.Snapshot.UserId;
            ImmutableArray<DriveTrain> trains = board.Control.Trains
                .Select(row => new DriveTrain(
                    TrainId: row.TrainId,
                    Name: row.Name,
                    BlockId: row.CurrentBlockId ?? row.Position?.BlockId,
                    Placed: row.CurrentBlockId is not null || row.Position is not null,
                    RequestedStep: row.RequestedSpeedStep,
                    AppliedStep: row.AppliedSpeedStep,
                    Forward: row.Forward,
                    // The live board measures no speed; moving is read from the applied step.
                    SpeedMmPerSecond: 0d,
                    Controlled: row.ControllerUserId is { } owner && owner == me,
                    HoldReason: row.LastDispatchReason ?? "")
                {
                    KnownPosition = row.KnownPosition,
                    Lap = row.Lap,
                    MacroFunctions = row.FunctionMacros ?? ImmutableArray<PhysicalControlFunctionMacro>.Empty
                })
                .ToImmutableArray();
            // The physical board passes the measured blocks and catalog reason from the control
            // snapshot.
            return new DriveBoard(
                CtcDriveKind.Physical,
                trains,
                true,
                board.Control.MeasuredBlocks,
                board.Control.CatalogReason);
        }

        // Neither runtime resolved, so the board carries only the refusal code.
        return DriveBoard.None(arm.Refusal);
    }

    public async Task<DriveCommandResult> ThrottleAsync(
        Guid trainId,
        int speedStep,
        bool forward,
        CancellationToken cancellationToken = default)
    {
        // Step 0 passes as a stop, while 1 and anything outside 2 to 128 are refused; for example
        // 1 and 129 are refused, and 0, 2 and 128 are sent.
        if (speedStep != 0 && (speedStep < 2 || speedStep > 128))
        {
            return DriveCommandResult.Refused("drive_speed_invalid", "That speed is outside the throttle's range.");
        }

        // Passing default for the Guid? parameter gives null, so ResolveAsync applies no layout
        // filter and any running session or active board is used.
        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        SimulationSessionSnapshot? simulation = arm.Simulation;
        if (simulation is not null)
        {
            return await SimulationAsync(new SimulationSessionCommand(
                simulation.SessionId, "throttle", trainId, Forward: forward, SpeedStep: speedStep), cancellationToken).ConfigureAwait(false);
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        // A resolved live board is not enough; the control interface must exist too, or the
        // command falls to NotRunning.
        if (board is not null && control is not null)
        {
            // ControlAsync drains the control client even when this call throws.
            return await ControlAsync(() => control.DrivePhysicalTrainAsync(
                new PhysicalControlRequest(Scope(board), trainId, speedStep, null, forward),
                cancellationToken)).ConfigureAwait(false);
        }

        // Reached when no runtime resolved, or a live board resolved without the control
        // interface.
        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> FunctionAsync(
        Guid trainId,
        int function,
        bool on,
        CancellationToken cancellationToken = default)
    {
        // Accepts F0 to F28 inclusive, so -1 and 29 are refused before any runtime is read.
        if (function is < 0 or > 28)
        {
            return DriveCommandResult.Refused("drive_function_invalid", "That function is outside F0 to F28.");
        }

        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        // The function is refused in a simulation before anything is sent, even though the number
        // was valid.
        if (arm.Simulation is not null)
        {
            return DriveCommandResult.Refused("drive_function_simulation", "A simulation has no decoder, so functions work when you drive the real railroad.");
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && control is not null)
        {
            return await ControlAsync(() => control.SetPhysicalTrainFunctionAsync(
                new PhysicalControlRequest(Scope(board), trainId, Function: function, FunctionOn: on),
                cancellationToken)).ConfigureAwait(false);
        }

        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> MacroFunctionAsync(
        Guid trainId,
        string? role,
        bool on,
        CancellationToken cancellationToken = default)
    {
        // The role is checked before the runtime is read, so an invalid role is refused even when
        // nothing is running.
        if (!PhysicalControlProtocol.ValidFunctionRole(role))
        {
            return DriveCommandResult.Refused(
                "drive_function_invalid",
                "That function has no name RenvaTor can send.");
        }

        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is not null)
        {
            return DriveCommandResult.Refused(
                "drive_function_simulation",
                "A simulation has no decoder, so functions work when you drive the real railroad.");
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && control is not null)
        {
            // No function number is given; the request names the function only by role.
            return await ControlAsync(() => control.SetPhysicalTrainFunctionAsync(
                new PhysicalControlRequest(Scope(board), trainId, FunctionOn: on) { FunctionRole = role },
                cancellationToken)).ConfigureAwait(false);
        }

        return NotRunning(arm);
    }

    /// <summary>
    /// A stop sends no step, unlike a throttle to step 0, and it does not check the step range.
    /// </summary>
    public async Task<DriveCommandResult> StopAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        SimulationSessionSnapshot? simulation = arm.Simulation;
        if (simulation is not null)
        {
            return await SimulationAsync(new SimulationSessionCommand(simulation.SessionId, "stop", trainId), cancellationToken).ConfigureAwait(false);
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && control is not null)
        {
            return await ControlAsync(() => control.StopPhysicalTrainAsync(
                new PhysicalControlRequest(Scope(board), trainId),
                cancellationToken)).ConfigureAwait(false);
        }

        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> TakeControlAsync(
        Guid trainId,
        Guid blockId,
        Guid entryEdgeId,
        double offsetMm,
        bool facingIncreasing = true,
        CancellationToken cancellationToken = default)
    {
        // NaN, infinities and negative offsets are refused; 0 is allowed and means the train's
        // front stands at the edge of the block.
        if (!double.IsFinite(offsetMm) || offsetMm < 0d)
        {
            return DriveCommandResult.Refused(
                "drive_offset_invalid",
                "Enter how far in the front of the train is, in millimetres.");
        }

        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        PhysicalDispatchSnapshot? board = arm.Physical;
        // Only a live board with the control interface sends a claim, carrying the block, entry
        // edge, offset and facing.
        if (board is not null && control is not null)
        {
            return await ControlAsync(() => control.ClaimPhysicalTrainAsync(
                new PhysicalControlRequest(Scope(board), trainId)
                {
                    BlockId = blockId,
                    BlockEntryEdgeId = entryEdgeId,
                    OffsetMm = offsetMm,
                    FacingIncreasing = facingIncreasing
                },
                cancellationToken)).ConfigureAwait(false);
        }

        // In a simulation nothing is sent and Sent is returned; ReadAsync already marks every
        // simulation train as controlled.
        return arm.Simulation is not null
            ? DriveCommandResult.Sent
            : NotRunning(arm);
    }

    public async Task<DriveSignal?> ReadSignalAsync(
        Guid layoutId,
        Guid signalNodeId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the commands, this read passes the layout id, so a runtime for another layout
        // yields null.
        Arm arm = await ResolveAsync(layoutId, cancellationToken).ConfigureAwait(false);
        // A session without a dispatch view skips the simulation lookup; because the same Arm then
        // holds no physical board, the method returns null.
        SimulationDispatchSnapshot? simulation = arm.Simulation?.Dispatch;
        if (simulation is not null)
        {
            SimulationSignalObservation? signal = simulation.Signals
                .FirstOrDefault(row => row.SignalNodeId == signalNodeId);
            if (signal is not null)
            {
                // An active route entered at this signal decides the route and automation states;
                // null means the signal has no live route.
                SimulationRouteObservation? route = simulation.Routes
                    .FirstOrDefault(row => row.EntranceSignalId == signalNodeId && Active(row.Phase));
                // Worked cases: held by this operator gives held-by-you; not held with rule
                // control gives rule; not held, manual control and no route gives manual; any
                // active route gives automation when it has a rule id, else route. Once a route
                // exists, the route and manual aspect controls are no longer consulted.
                string state = signal.IsHeld
                    ? signal.OperatorHeld ? "held-by-you" : "held"
                    : signal.AspectControl == "rule"
                        ? "rule"
                        : route is null
                            ? signal.AspectControl == "route" ? "route"
                                : signal.AspectControl == "manual" ? "manual" : "rules"
                            : route.AutomationRuleId.HasValue ? "automation" : "route";
                // The controller name is shown only in the rule state, otherwise the route's name
                // (null with no route); hold is offered when not held, and release when held by
                // this operator.
                return new DriveSignal(
                    signalNodeId,
                    signal.Name,
                    signal.AspectName ?? signal.Aspect,
                    state,
                    state == "rule" ? signal.AspectController : route?.Name,
                    !signal.IsHeld,
                    signal.OperatorHeld,
                    signal.Reason)
                {
                    AspectChoices = signal.AspectChoices.IsDefault
                        ? []
                        : signal.AspectChoices
                };
            }
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null)
        {
            PhysicalDispatchSignal? signal = board.Signals
                .FirstOrDefault(row => row.SignalNodeId == signalNodeId);
            if (signal is not null)
            {
                // The same active-phase test as the simulation branch picks the route entered at
                // this signal.
                PhysicalDispatchRoute? route = board.Routes
                    .FirstOrDefault(row => row.EntranceSignalId == signalNodeId && Active(row.Phase));
                // A null user id never equals an owner id, so every held signal then reads as held
                // rather than held-by-you.
                Guid? me = accountClient!.Current.Snapshot.UserId;
                // The live board has no automation state; an active route always reads as route.
                string state = signal.IsHeld
                    ? signal.HoldOwnerOperatorId is { } owner && owner == me ? "held-by-you" : "held"
                    : signal.AspectControl == "rule"
                        ? "rule"
                        : route is null
                            ? signal.AspectControl == "route" ? "route"
                                : signal.AspectControl == "manual" ? "manual" : "rules"
                            : "route";
                // Hold and release permissions come from the server's own flags rather than being
                // derived from the hold state.
                return new DriveSignal(
                    signalNodeId,
                    signal.Name,
                    signal.AspectName ?? signal.Aspect,
                    state,
                    state == "rule" ? signal.AspectController : route?.Name,
                    signal.CanHold,
                    signal.CanRelease,
                    signal.Reason)
                {
                    AspectChoices = signal.AspectChoices.IsDefault
                        ? []
                        : signal.AspectChoices
                };
            }
        }

        // Null means the signal is not in the resolved runtime, or nothing is running.
        return null;
    }

    public async Task<DriveCommandResult> HoldSignalAsync(
        Guid signalNodeId,
        bool hold,
        CancellationToken cancellationToken = default)
    {
        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        // The same action names serve the simulation command; the physical branch picks its
        // endpoint from hold instead.
        string action = hold ? "hold-signal" : "release-signal";
        SimulationSessionSnapshot? simulationSession = arm.Simulation;
        SimulationDispatchSnapshot? simulation;
        // The simulation branch needs both a session and its dispatch view; a session with no
        // dispatch view falls through and ends in NotRunning, since that Arm holds no board.
        if (simulationSession is not null && (simulation = simulationSession.Dispatch) is not null)
        {
            // The dispatch revision read during resolution is sent with the command.
            SimulationSessionResult result = await sessionClient!.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                    simulationSession.SessionId,
                    simulation.Revision,
                    action,
                    signalNodeId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            // The drain runs after the send completes and before the result is turned into a
            // DriveCommandResult.
            await sessionClient.DrainSimulationAsync(false).ConfigureAwait(false);
            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(result.ErrorMessage, SimulationSentence(result.ErrorMessage));
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && physical is not null)
        {
            PhysicalDispatchResult result;
            try
            {
                // The board's revision goes with the request, and the signal id is formatted in
                // the D form with hyphens.
                result = await physical.SendPhysicalDispatchAsync(
                    hold
                        ? "/api/v1/organization-files/physical-dispatch/hold-signal"
                        : "/api/v1/organization-files/physical-dispatch/release-signal",
                    new PhysicalDispatchRequest(Scope(board), board.Revision, signalNodeId.ToString("D")),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Draining in finally runs even when the send throws; the exception still
                // propagates to the caller.
                await physical.DrainPhysicalDispatchAsync().ConfigureAwait(false);
            }

            // Physical refusals are worded by the dispatch reason helper rather than the
            // simulation one.
            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(
                    result.ErrorMessage,
                    UserAccountViewModel.DispatchReason(result.ErrorMessage));
        }

        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> SetSignalAspectAsync(
        Guid signalNodeId,
        string aspect,
        CancellationToken cancellationToken = default)
    {
        // An invalid aspect is refused before any runtime is read, and it is worded the same way
        // as a server refusal.
        if (!SignalAspectProtocol.ValidAspect(aspect))
        {
            return DriveCommandResult.Refused(
                "signal_aspect_invalid",
                SignalAspectText.Refused("The signal", "signal_aspect_invalid"));
        }

        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);
        SimulationSessionSnapshot? simulationSession = arm.Simulation;
        SimulationDispatchSnapshot? simulation;
        if (simulationSession is not null && (simulation = simulationSession.Dispatch) is not null)
        {
            // The aspect travels in the Position field of the dispatch command.
            SimulationSessionResult result = await sessionClient!.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                    simulationSession.SessionId,
                    simulation.Revision,
                    "signal-aspect",
                    signalNodeId.ToString("D"),
                    Position: aspect),
                cancellationToken).ConfigureAwait(false);
            await sessionClient.DrainSimulationAsync(false).ConfigureAwait(false);
            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(
                    result.ErrorMessage,
                    SignalAspectText.Refused("The signal", result.ErrorMessage));
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && physical is not null)
        {
            PhysicalDispatchResult result;
            try
            {
                // The physical request also carries the aspect as Position, alongside the board
                // revision.
                result = await physical.SendPhysicalDispatchAsync(
                    "/api/v1/organization-files/physical-dispatch/signal-aspect",
                    new PhysicalDispatchRequest(
                        Scope(board),
                        board.Revision,
                        signalNodeId.ToString("D"),
                        Position: aspect),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Drains in finally so an exception from the send still drains before it
                // propagates.
                await physical.DrainPhysicalDispatchAsync().ConfigureAwait(false);
            }

            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(
                    result.ErrorMessage,
                    SignalAspectText.Refused("The signal", result.ErrorMessage));
        }

        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> RunToAsync(
        Guid trainId,
        Guid destinationBlockId,
        CancellationToken cancellationToken = default)
    {
        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);

        SimulationSessionSnapshot? simulation = arm.Simulation;
        if (simulation is not null)
        {
            // A missing schedules view sends revision 0.
            SimulationSessionResult result = await sessionClient!.SendSimulationScheduleAsync(
                new SimulationScheduleCommand(
                    simulation.SessionId,
                    simulation.Schedules?.Revision ?? 0,
                    "run-to",
                    TrainId: trainId)
                {
                    DestinationBlockId = destinationBlockId
                },
                cancellationToken).ConfigureAwait(false);
            await sessionClient.DrainSimulationAsync(false).ConfigureAwait(false);

            if (!result.Success)
            {
                return DriveCommandResult.Refused(result.ErrorMessage, RunToSentence(result.ErrorMessage));
            }

            // Takes the newest run for this train and destination that is not in a finished state;
            // if none matches, StopsAtBlockId stays null.
            SimulationScheduleRunObservation? run = result.Session?.Schedules?.Runs
                .LastOrDefault(row => row.TrainId == trainId && row.DestinationBlockId == destinationBlockId
                    && row.Status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired"));
            return DriveCommandResult.Sent with { StopsAtBlockId = run?.StopsAtBlockId };
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        // The schedule client is the account client tested by pattern here; without that interface
        // a live board still ends in NotRunning.
        if (board is not null && accountClient is IPhysicalScheduleClient physicalSchedule)
        {
            PhysicalScheduleResult result;
            try
            {
                // The schedules are read first with revision 0 only to learn the current revision
                // that the run-to must carry.
                PhysicalScheduleResult read = await physicalSchedule.ReadPhysicalScheduleAsync(
                    new PhysicalScheduleRequest(Scope(board), 0L),
                    cancellationToken).ConfigureAwait(false);
                // Returning here still runs the finally drain below.
                if (!read.Success || read.Schedules is null)
                {
                    return DriveCommandResult.Refused(read.ErrorMessage, RunToSentence(read.ErrorMessage));
                }

                result = await physicalSchedule.SendPhysicalScheduleAsync(
                    "/api/v1/organization-files/physical-schedules/run-to",
                    // The backend runs the train at the step it is sent and refuses a run-to without one; Drive names no
                    // speed, so it asks for the default a schedule starts at, as the simulation's run-to takes it.
                    new PhysicalScheduleRequest(
                        Scope(board),
                        read.Schedules.Revision,
                        TrainId: trainId,
                        SpeedStep: global::RenvaTor.Runtime.Core.Organizations.ScheduleStartSpeed.Default)
                    {
                        DestinationBlockId = destinationBlockId
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs after the read and the send, including on early return or exception.
                await physicalSchedule.DrainPhysicalScheduleAsync().ConfigureAwait(false);
            }

            if (!result.Success)
            {
                // A physical refusal also carries the block id the server reports.
                return DriveCommandResult.Refused(result.ErrorMessage, RunToSentence(result.ErrorMessage))
                    with { BlockId = result.BlockId };
            }

            // Only completed and cancelled count as finished here, a shorter list than the
            // simulation branch uses.
            PhysicalScheduleRun? run = result.Schedules?.Runs
                .LastOrDefault(row => row.TrainId == trainId && row.RunToDestinationBlockId == destinationBlockId
                    && row.Status is not ("completed" or "cancelled"));
            // StopsAtBlockId is set only when the run stops short: a target X that differs from
            // destination D gives X, and a target equal to D gives null.
            return DriveCommandResult.Sent with { StopsAtBlockId = run?.TargetBlockId == destinationBlockId ? null : run?.TargetBlockId };
        }

        return NotRunning(arm);
    }

    public async Task<DriveCommandResult> LapsAsync(
        Guid trainId,
        string? action,
        CancellationToken cancellationToken = default)
    {
        // The lap action is validated before resolution, so an unknown action is refused even when
        // nothing is running.
        if (!TrainLapProtocol.IsAction(action))
        {
            return DriveCommandResult.Refused("drive_lap_action_invalid", "RenvaTor does not know that lap action.");
        }

        Arm arm = await ResolveAsync(default, cancellationToken).ConfigureAwait(false);

        SimulationSessionSnapshot? simulation = arm.Simulation;
        if (simulation is not null)
        {
            // In a simulation the lap action string itself is sent as the session command name.
            SimulationSessionResult result = await sessionClient!.SendSimulationCommandAsync(new SimulationSessionCommand(
                    simulation.SessionId, action, trainId),
                cancellationToken).ConfigureAwait(false);
            await sessionClient.DrainSimulationAsync(false).ConfigureAwait(false);
            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(result.ErrorMessage, LapSentence(result.ErrorMessage));
        }

        PhysicalDispatchSnapshot? board = arm.Physical;
        if (board is not null && control is not null)
        {
            PhysicalControlResult result;
            try
            {
                // The live endpoint is derived from the action, so each valid action maps to its
                // own path.
                result = await control.CountPhysicalLapsAsync(
                    TrainLapProtocol.PhysicalPathOf(action),
                    new PhysicalControlRequest(Scope(board), trainId),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await control.DrainPhysicalControlAsync().ConfigureAwait(false);
            }

            return result.Success
                ? DriveCommandResult.Sent
                : DriveCommandResult.Refused(result.ErrorMessage, LapSentence(result.ErrorMessage));
        }

        return NotRunning(arm);
    }

    /// <summary>
    /// What a failed lap request should say.
    /// </summary>
    public static string LapSentence(string? reason) => reason switch
    {
        "lap_train_not_in_block" => "The train is not standing in a block, so there is no block to count laps in. Assign it to the block it stands in, then choose Count laps here.",
        "lap_not_counting" => "RenvaTor is not counting laps for this train. Choose Count laps here to start.",
        "lap_train_unknown" => "That train is not on this layout's roster, so RenvaTor cannot count its laps.",
        not null when reason.StartsWith("native_physical", StringComparison.Ordinal)
            || reason.StartsWith("physical_", StringComparison.Ordinal) => UserAccountViewModel.ControlReason(reason),
        _ => SimulationSentence(reason),
    };

    /// <summary>
    /// Arms are tried top to bottom, so a specific native_physical code must stay above the generic
    /// native_physical prefix arm, and a null reason falls to SimulationSentence.
    /// </summary>
    internal static string RunToSentence(string? reason) => reason switch
    {
        "simulation_schedule_run_to_no_path" or "native_physical_schedule_run_to_no_path"
            => "RenvaTor found no track the train could run along from its block to that block. Choose a block the track joins to the train's block.",
        "simulation_schedule_run_to_already_there" or "native_physical_schedule_run_to_already_there"
            => "The train is already in that block.",
        "native_physical_schedule_start_train_unavailable"
            => "The train is not free for a new run: it is moving, on a throttle, busy with other work, or its last run is not over yet. Let it stand with its run over, then choose Run to again.",
        "simulation_schedule_run_to_train_not_placed" or "native_physical_schedule_run_to_train_not_placed"
            => "The train is not standing in a block, so it has nowhere to start from. Assign it to the block it stands in first.",
        "simulation_schedule_run_to_reverse_required" or "native_physical_schedule_run_to_reverse_required"
            => "The train faces away from that block, and Run to never reverses a train by itself. Choose Turn on its block, then Run to again.",
        not null when TrainReversalText.Sentence(reason) is { } turn => turn,
        "native_physical_schedule_run_to_dark_boundary" or "simulation_schedule_run_to_dark_boundary"
            => "That block is dark track with no detection beyond it, so RenvaTor cannot run a train into it by itself. Drive the train in by hand.",
        not null when RunToRefusalText.BlockLengthRefusal(reason, null, _ => null) is { } block => block,
        "simulation_schedule_run_to_turnout_trailing_point_only" or "native_physical_schedule_run_to_turnout_trailing_point_only"
            => "The only way to that block runs through a switch from its points' side, and that switch allows trailing-point moves only, so Run to plans no path over it. Choose another block, or change the switch's restrictions in the Layout Editor.",
        "native_physical_schedule_dark_rear_unproven"
            => "The train has stopped in dark track, where nothing reports it. RenvaTor counts it as there once the block it came from reads clear behind it.",
        "native_physical_schedule_dark_rear_stalled"
            => "RenvaTor stopped the train: the block it came from into dark track still reports it, well after its whole length should have passed. Check the train on the layout, then resume or cancel the run.",
        "native_physical_schedule_detector_required"
            => "A block on the way has no detector, so RenvaTor cannot follow the train through it on the real railroad. Drive the train there by hand, or give the block a detector in Hardware Setup.",
        not null when reason.StartsWith("native_physical", StringComparison.Ordinal) => UserAccountViewModel.ControlReason(reason),
        _ => SimulationSentence(reason),
    };

    /// <summary>
    /// The route phases that count as holding a signal's route; any other phase, or null, does not.
    /// </summary>
    private static bool Active(string? phase) =>
        phase is "Locked" or "Active" or "Requesting" or "HeldPendingManual";

    /// <summary>
    /// Shared by throttle and stop in the simulation: sends, drains, then maps failure through
    /// SimulationSentence.
    /// </summary>
    private async Task<DriveCommandResult> SimulationAsync(
        SimulationSessionCommand command,
        CancellationToken cancellationToken)
    {
        // Unlike the physical paths, the drain is not in a finally, so it runs only when the send
        // returns.
        SimulationSessionResult result = await sessionClient!.SendSimulationCommandAsync(command, cancellationToken).ConfigureAwait(false);
        await sessionClient.DrainSimulationAsync(false).ConfigureAwait(false);
        return result.Success
            ? DriveCommandResult.Sent
            : DriveCommandResult.Refused(result.ErrorMessage, SimulationSentence(result.ErrorMessage));
    }

    /// <summary>
    /// Runs one control call, drains in finally, and words a failure with the control reason
    /// helper.
    /// </summary>
    private async Task<DriveCommandResult> ControlAsync(Func<Task<PhysicalControlResult>> call)
    {
        PhysicalControlResult result;
        try
        {
            result = await call().ConfigureAwait(false);
        }
        finally
        {
            // Callers invoke this only after checking that control is not null.
            await control!.DrainPhysicalControlAsync().ConfigureAwait(false);
        }

        return result.Success
            ? DriveCommandResult.Sent
            : DriveCommandResult.Refused(result.ErrorMessage, UserAccountViewModel.ControlReason(result.ErrorMessage));
    }

    /// <summary>
    /// Uses the session view model's explanation, and when it is empty falls back to quoting the
    /// raw code; a null code gives "(no reason given)".
    /// </summary>
    private static string SimulationSentence(string? reason)
    {
        string text = SimulationSessionViewModel.Explain(reason);
        return text.Length > 0 ? text : "The simulation did not take that (" + (reason ?? "no reason given") + ").";
    }

    /// <summary>
    /// ResolveAsync sets at most one of Simulation and Physical, and sets Refusal only when neither
    /// is set.
    /// </summary>
    private readonly record struct Arm(
        SimulationSessionSnapshot? Simulation,
        PhysicalDispatchSnapshot? Physical,
        string? Refusal);

    /// <summary>
    /// Keeps the resolver's refusal code when there is one; otherwise it uses drive_not_running,
    /// with the same sentence either way.
    /// </summary>
    private static DriveCommandResult NotRunning(Arm arm) =>
        DriveCommandResult.Refused(arm.Refusal ?? "drive_not_running", "Your layout is not running. Choose Run to start it.");

    /// <summary>
    /// Identifies the live mount, layout, revisions, runtime and session; every physical request is
    /// built on this scope.
    /// </summary>
    private static PhysicalStartupRequest Scope(PhysicalDispatchSnapshot board) =>
        new(
            board.Control.MountId,
            board.Control.LayoutId,
            board.Control.CatalogRevision,
            board.Control.DefinitionRevision,
            board.Control.RuntimeId,
            board.Control.SessionId);

    /// <summary>
    /// Decides which runtime this workstation answers to, from the layout sent.
    /// </summary>
    /// <returns>
    /// Simulation, then live state, then nothing, with the reason when nothing is running.
    /// </returns>
    private async Task<Arm> ResolveAsync(Guid? layoutId, CancellationToken cancellationToken)
    {
        // Holds the reason to report if neither runtime resolves; the physical branch overwrites
        // it when it fails too.
        string? refusal = null;
        try
        {
            // The simulation is always asked first, so a running simulation wins even while a live
            // board is active.
            SimulationSessionResult result = await sessionClient!.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false);
            SimulationSessionSnapshot? session = result.Session;
            // Only a running or paused session counts, and only for the given layout unless no
            // layout is given.
            if (session is not null && session.Status is "running" or "paused"
                && (layoutId is null || session.LayoutId == layoutId.Value))
            {
                return new Arm(session, null, null);
            }

            // A successful read with no running session leaves the refusal null, so the default
            // code is used later.
            if (!result.Success)
            {
                refusal = result.ErrorMessage;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being turned into a refusal.
            throw;
        }
        catch (Exception)
        {
            // Any other failure reading the simulation is recorded, and the live board is still
            // tried.
            refusal = "live_state_read_failed";
        }

        // The client's last known board is checked for an active control session before going to
        // the server.
        PhysicalDispatchSnapshot? board = physical?.CurrentPhysicalDispatch;
        if (board is not null && board.Control?.Active == true)
        {
            // A board for another layout is skipped, and the earlier refusal or the default code
            // is returned.
            if (layoutId is null || board.Control.LayoutId == layoutId.Value)
            {
                try
                {
                    // Re-observes the board so commands use its fresh revision rather than the
                    // cached snapshot.
                    PhysicalDispatchResult live = await physical!.ObservePhysicalDispatchAsync(
                        new PhysicalDispatchRequest(Scope(board)),
                        cancellationToken).ConfigureAwait(false);
                    PhysicalDispatchSnapshot? read = live.Dispatch;
                    // Returns the fresh read, not the cached board, and only when it is still
                    // active.
                    if (live is { Success: true, Dispatch: not null } && read?.Control?.Active == true)
                    {
                        return new Arm(null, read, null);
                    }

                    // An inactive or failed fresh read replaces any simulation refusal with the
                    // server's code or a generic one.
                    refusal = live.ErrorMessage ?? "live_state_read_failed";
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    refusal = "live_state_read_failed";
                }
            }
        }

        // Falls back to native_ctc_no_live_runtime when nothing recorded a refusal.
        return new Arm(null, null, refusal ?? "native_ctc_no_live_runtime");
    }
}

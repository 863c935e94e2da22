/*
 * Runs the physical-layout jobs end to end against SeededPhysical, a seeded layout that each test
 * starts and disposes with await using. Requests are built from the startup snapshot and sent
 * through the head's account client. The dispatch test wraps its commands in a local Send helper,
 * and the crew test wraps some of its commands in one. Each Send retries up to six times while the
 * backend answers that the revision moved, taking a fresh revision before the next send. The last
 * test calls NativeInspectionWorkOwner directly, with no backend. Row and Signal pick one train or
 * one signal out of a snapshot and throw unless exactly one matches.
 */
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The physical jobs on the seeded layout, run on its SIMULATOR connection through the head's account client.
public sealed class PhysicalOperationsTests
{
    [Fact]
    public async Task TheStartupAdoptsTheRosterOnTheSimulatorAndPlacesBothTrains()
    {
        // xUnit's test token cancels every request and delay below if the run is cancelled.
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);

        // The startup read is taken before any control begins, so it reports the prepared phase
        // and one connection, named Simulator.
        var read = await physical.Client.ReadPhysicalStartupAsync(physical.Startup, token);
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal("prepared", read.Startup.Phase);
        Assert.Equal(["Simulator"], read.Startup.Connections.Select(row => row.Name));
        Assert.All(read.Startup.Roster, row => Assert.Equal((false, "native_physical_locomotive_assigned"), (row.Available, row.Reason)));
        // Trains are ordered by name so the comparison does not depend on the backend's order. The
        // GP9 stands on Return and the SW1500 on Siding.
        Assert.Equal([("GP9 1751", SeededPhysical.Return), ("SW1500 22", SeededPhysical.Siding)],
            read.Startup.Trains.OrderBy(row => row.Name).Select(row => (row.Name, row.CurrentBlockId)));
        Assert.Equal(0, read.Startup.UnconfirmedManualTurnouts);
        // Before control begins no turnout has been commanded: the board shows both with an unknown position.
        var board = await physical.Client.ReadPhysicalDispatchAsync(new PhysicalDispatchRequest(physical.Startup), token);
        Assert.Equal([("Unknown", "unknown"), ("Unknown", "unknown")], board.Dispatch!.Turnouts.Select(row => (row.Position, row.PositionSource)));
        // The GP9, turned on Return to face one end and then the other, reads back facing each as it was turned.
        foreach (var towardEnd in new[] { true, false })
        {
            // Each turn is a placement on the same block, Return, changing only
            // FacingTowardBlockEnd. The answer's board must show the facing just requested, true
            // and then false.
            var turned = await physical.Client.TurnTrainPlacementAsync(new TrainPlacementRequest(physical.Layout.LayoutId, SeededPhysical.Return)
                { TrainId = SeededPhysical.Gp9, FacingTowardBlockEnd = towardEnd }, token);
            Assert.True(turned.Success, turned.ErrorMessage);
            Assert.Equal(towardEnd, turned.Board!.Trains.Single(row => row.TrainId == SeededPhysical.Gp9).FacingTowardBlockEnd);
        }
    }

    [Fact]
    public async Task TwoTrainsAreClaimedDrivenStoppedAndTheSessionEndsWithItsReport()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        // The base control request. Every later request is a copy made with "with", so it keeps
        // the startup's identifiers and adds only the train, position or command fields it needs.
        var control = new PhysicalControlRequest(physical.Startup);
        // The control board is read before anything is claimed.
        Assert.True((await client.ReadPhysicalControlAsync(control, token)).Success);
        var gp9 = control with { TrainId = SeededPhysical.Gp9 };
        // The claim places the GP9 300 mm along the Return-to-West-signal edge, facing increasing
        // offset. The later check that the offset exceeds 300 relies on this start.
        var claimGp9 = gp9 with { EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true };
        foreach (var claim in new[] { claimGp9, control with
                 {
                     TrainId = SeededPhysical.Sw1500, EdgeId = SeededPhysical.WestToSiding, OffsetMm = 300, FacingIncreasing = true,
                 } })
            Assert.True((await client.ClaimPhysicalTrainAsync(claim, token)).Success);

        // Driving goes through SeededPhysical's DriveAsync, not straight through the client. The
        // answer must show step 20 both requested and applied.
        var driven = await physical.DriveAsync(gp9 with { SpeedStep = 20 }, token);
        Assert.True(driven.Success, driven.ErrorMessage);
        // "is var row" always matches, so the tuple is always built from the row. The default
        // branch only satisfies the conditional's syntax.
        Assert.Equal((20, 20), Row(driven.Control!, SeededPhysical.Gp9) is var row ? (row.RequestedSpeedStep, row.AppliedSpeedStep) : default);
        Assert.True((await client.SetPhysicalTrainFunctionAsync(gp9 with { Function = 0, FunctionOn = true }, token)).Success);
        // Waiting 1.5 seconds at step 20 gives the simulator time to move the train past its
        // claimed offset of 300 mm.
        await Task.Delay(1500, token);
        var moving = await client.ReadPhysicalControlAsync(control, token);
        Assert.True(Row(moving.Control!, SeededPhysical.Gp9).Position.OffsetMm > 300);
        // A train that is moving is not claimed a second time.
        Assert.Equal("native_physical_stop_confirmation_required", (await client.ClaimPhysicalTrainAsync(claimGp9, token)).ErrorMessage);

        // Starting the lap counter anchors it on the block the train is on, Return, with 0 laps. A
        // reset succeeds, and stopping clears the counter to null.
        var lap = await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalStartPath, gp9, token);
        Assert.Equal((SeededPhysical.Return, 0), Row(lap.Control!, SeededPhysical.Gp9).Lap is { } counter ? (counter.BlockId, counter.Laps) : default);
        Assert.True((await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalResetPath, gp9, token)).Success);
        Assert.Null(Row((await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalStopPath, gp9, token)).Control!, SeededPhysical.Gp9).Lap);
        // CurrentPhysicalControl is the client's last control snapshot. It supplies the mount,
        // organization, layout and session ids and the rule notification revision for the triage.
        var board = client.CurrentPhysicalControl;
        // A fresh GUID names no notification on the board, so the acknowledge is refused with
        // rule_notification_occurrence_changed.
        var triage = await client.TriagePhysicalRuleNotificationAsync(new RuleNotificationTriageRequest(board.MountId,
            board.OrganizationId, board.LayoutId, board.SessionId, board.RuleNotifications.Revision, Guid.NewGuid(), "acknowledge"), token);
        Assert.Equal("rule_notification_occurrence_changed", triage.ErrorMessage);

        // Stopping one train records "stop-train" as the last command and leaves the GP9's applied
        // step at 1.
        var stopped = await client.StopPhysicalTrainAsync(gp9, token);
        Assert.Equal(("stop-train", 1), (stopped.Control!.LastCommand.Action, Row(stopped.Control, SeededPhysical.Gp9).AppliedSpeedStep));
        // The GP9 is driven again so that stop-all has a moving train to stop.
        Assert.True((await physical.DriveAsync(gp9 with { SpeedStep = 20 }, token)).Success);
        // Stop-all must hold the output and leave every train's applied step at 1 or below.
        var all = await client.StopAllPhysicalTrainsAsync(control, token);
        Assert.True(all.Success, all.ErrorMessage);
        Assert.True(all.Control!.OutputHeld);
        Assert.All(all.Control.Trains, train => Assert.True(train.AppliedSpeedStep <= 1));

        // The end's final save waits for a save already in flight, which refuses it until that one is taken.
        var ended = await client.EndPhysicalControlAsync(control, token);
        // Retries up to 20 times, 250 ms apart (about five seconds), but only while the answer is
        // native_physical_checkpoint_pending. Any other error ends the loop and fails the
        // assertion below.
        for (var attempt = 0; attempt < 20 && ended.ErrorMessage == "native_physical_checkpoint_pending"; attempt++)
        {
            await Task.Delay(250, token);
            ended = await client.EndPhysicalControlAsync(control, token);
        }
        Assert.True(ended.Success, ended.ErrorMessage);
        Assert.False(ended.Control!.Active);
        // The end report must show every train stopped and none left unreleased, and every train
        // loses its controller.
        Assert.Equal((true, 0), (ended.Control.EndReport!.AllStopped, ended.Control.EndReport.NotReleased.Length));
        Assert.All(ended.Control.Trains, train => Assert.Null(train.ControllerUserId));
    }

    [Fact]
    public async Task TheDispatcherSetsARouteForATrainAndRefusesItsTurnoutUnderIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        var control = new PhysicalControlRequest(physical.Startup);
        // The control board is read before the claim, as in the previous test. Its result is not
        // checked here.
        await client.ReadPhysicalControlAsync(control, token);
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        // The base dispatch request. Each action below copies it with its own resource, position
        // or train.
        var dispatch = new PhysicalDispatchRequest(physical.Startup);
        // The board's revision moves with the simulator's occupancy reports, so a command sent on a stale read is sent again.
        async Task<PhysicalDispatchResult> Send(string action, PhysicalDispatchRequest request)
        {
            // Only physical_dispatch_revision_changed and direct_turnout_rule_owner_busy are
            // retried. Any other answer, success included, is returned at once, and the sixth
            // answer (attempt 5) is returned whatever it is.
            for (var attempt = 0; ; attempt++)
            {
                // Each attempt reads the board first, so ExpectedRevision is always the latest
                // revision seen, never the one from the previous attempt.
                var read = await client.ReadPhysicalDispatchAsync(dispatch, token);
                Assert.True(read.Success, read.ErrorMessage);
                // The action name is appended to the dispatch path, so one helper serves every
                // dispatch command.
                var sent = await client.SendPhysicalDispatchAsync("/api/v1/organization-files/physical-dispatch/" + action,
                    request with { ExpectedRevision = read.Dispatch!.Revision }, token);
                if (attempt == 5 || sent.ErrorMessage is not ("physical_dispatch_revision_changed" or "direct_turnout_rule_owner_busy"))
                    return sent;
            }
        }

        // Dispatch is begun before any route, signal or turnout command is sent.
        var begun = await Send("begin", dispatch);
        Assert.True(begun.Success, begun.ErrorMessage);
        // Setting the route by the main for the GP9 locks it with the GP9 as its train, and every
        // turnout on the board reads Normal.
        var routed = await Send("route", dispatch with { ResourceId = SeededPhysical.RouteByTheMain, TrainId = SeededPhysical.Gp9 });
        Assert.True(routed.Success, routed.ErrorMessage);
        var route = Assert.Single(routed.Dispatch!.Routes, row => row.RouteId == Guid.Parse(SeededPhysical.RouteByTheMain));
        Assert.Equal(("Locked", SeededPhysical.Gp9), (route.Phase, route.TrainId));
        Assert.All(routed.Dispatch.Turnouts, row => Assert.Equal("Normal", row.Position));
        // The West turnout lies under the locked route, so throwing it to Reverse is refused with
        // native_physical_turnout_route_claimed.
        Assert.Equal("native_physical_turnout_route_claimed", (await Send("turnout", dispatch with
        {
            ResourceId = SeededPhysical.WestTurnout.ToString(), Position = "Reverse",
        })).ErrorMessage);

        var west = SeededPhysical.WestSignal.ToString();
        // The West signal is held, which the answer's signal row shows, and then released. The
        // East signal is given a Clear aspect.
        Assert.True(Signal(await Send("hold-signal", dispatch with { ResourceId = west }), SeededPhysical.WestSignal).IsHeld);
        Assert.True((await Send("release-signal", dispatch with { ResourceId = west })).Success);
        Assert.True((await Send("signal-aspect", dispatch with { ResourceId = SeededPhysical.EastSignal.ToString(), Position = "Clear" })).Success);
        // The train symbol is set through dispatch, with the GP9 id in "D" format. It then shows
        // on the GP9's row in the control snapshot.
        Assert.True((await Send("train-symbol", dispatch with { ResourceId = SeededPhysical.Gp9.ToString("D"), Symbol = "X101" })).Success);
        Assert.Equal("X101", Row((await client.ReadPhysicalControlAsync(control, token)).Control!, SeededPhysical.Gp9).Symbol);
        var main = SeededPhysical.Main.ToString();
        // A block-end lock names the end and direction as "End1:Entry" and carries a reason. The
        // unlock names only the same end.
        Assert.True((await Send("block-end-lock", dispatch with { ResourceId = main, Position = "End1:Entry", Reason = "track gang" })).Success);
        Assert.True((await Send("block-end-unlock", dispatch with { ResourceId = main, Position = "End1:Entry" })).Success);
        // Releasing the route leaves every route on the board Idle.
        var released = await Send("release-route", dispatch with { ResourceId = SeededPhysical.RouteByTheMain });
        Assert.True(released.Success, released.ErrorMessage);
        Assert.All(released.Dispatch!.Routes, row => Assert.Equal("Idle", row.Phase));

        // A clearance from the West signal to the East one takes the route by the main, and is released again.
        var cleared = await Send("clearance", dispatch with { ResourceId = west, Position = SeededPhysical.EastSignal.ToString() });
        var clearance = Assert.Single(cleared.Dispatch!.Clearances);
        // The one clearance must be of kind "routes" and hold exactly one route id, the route by
        // the main.
        Assert.Equal(("routes", Guid.Parse(SeededPhysical.RouteByTheMain)), (clearance.Kind, Assert.Single(clearance.RouteIds)));
        // The clearance is released by its own id, leaving the clearance list empty.
        Assert.Empty((await Send("release-clearance", dispatch with { ResourceId = clearance.ClearanceId.ToString() })).Dispatch!.Clearances);
        // The seed's turnouts are powered, its blocks detected, and it has no flagman or automation control.
        Assert.Equal(["native_physical_manual_not_manual", "automation_control_unknown", "dark_block_clear_not_dark", "automation_flagman_unknown"], [
            (await Send("attest-turnout", dispatch with
            {
                ResourceId = SeededPhysical.EastTurnout.ToString(), Position = "Normal",
                ManualReport = new PhysicalManualSwitchReportIntent("seen on the layout", Guid.NewGuid()),
            })).ErrorMessage!,
            (await Send("control", dispatch with { ResourceId = main, Position = "On" })).ErrorMessage!,
            (await Send("dark-block-clear", dispatch with { ResourceId = main })).ErrorMessage!,
            (await Send("flagman-reset", dispatch with { ResourceId = main })).ErrorMessage!]);
        // A restricted-speed report names an encounter the GP9 never met.
        Assert.Equal("physical_restricted_report_changed", (await client.ReportPhysicalRestrictedAsync(control with
        {
            TrainId = SeededPhysical.Gp9, RestrictedReport = new PhysicalRestrictedReport(Guid.NewGuid(), 1, "clear"),
        }, token)).ErrorMessage);
    }

    [Fact]
    public async Task TheCrewJobsReadTheStartupAndEachTakesACommand()
    {
        var token = TestContext.Current.CancellationToken;
        // The seed is started with yard: true, the variant the boxcar and the yard and crew jobs
        // below run on.
        await using var physical = await SeededPhysical.StartAsync(token, yard: true);
        var client = physical.Client;
        var startup = physical.Startup;
        // The startup's expected session id is the session that the industry, track work, mechanic
        // and industry-advance commands name.
        var session = startup.ExpectedSessionId!.Value;
        var gp9 = SeededPhysical.Gp9;
        // The GP9's formation is saved as the locomotive with the yard's free boxcar behind it before it is claimed (a claimed train's formation is not edited).
        var formation = await client.ReadPhysicalFormationAsync(new PhysicalFormationRequest(startup, gp9), token);
        // Before the claim the formation can be edited and measures 180 mm.
        Assert.Equal((true, 180.0), (formation.Formation!.CanEdit, formation.Formation.LengthMm));
        // The change is based on the revision just read. The save must advance it by exactly one,
        // as SavedRevision shows.
        var formed = await client.SavePhysicalFormationAsync(new PhysicalFormationRequest(startup, gp9,
            Change: new SimulationFormationRequest(formation.Formation.Revision, [SeededPhysical.Boxcar], 300)), token);
        Assert.True(formed.Success, formed.ErrorMessage);
        Assert.Equal(formation.Formation.Revision + 1, formed.Formation!.SavedRevision);
        var control = new PhysicalControlRequest(startup);
        await client.ReadPhysicalControlAsync(control, token);
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);

        // Operations start inactive with no profile. A start at the read revision with the
        // "OperatingSession" profile makes them active.
        var operations = await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token);
        Assert.Equal(("inactive", null), (operations.Operations!.Status, operations.Operations.Profile));
        var started = await client.SendPhysicalOperationsAsync(PhysicalOperationsProtocol.StartPath,
            new PhysicalOperationsRequest(startup, operations.Operations.Revision, "OperatingSession"), token);
        Assert.Equal(("active", "OperatingSession"), (started.Operations!.Status, started.Operations.Profile));

        // An engineer job on the yard's schedule "Return to Main" is created for the GP9 and claimed on the command path;
        // a second job for the same train is refused.
        var job = Guid.NewGuid();
        // The seed's schedule id. Command attaches it only when a train is given, so a claim and
        // other train-less commands carry no schedule.
        var schedule = Guid.Parse("5eed0000-0000-4000-8000-000000000c01");
        // Command sends once, with no retry. It takes the operating session id and revision from
        // the snapshot passed in and puts the revision both on the request and on the command.
        Task<PhysicalOperationsResult> Command(PhysicalOperationsSnapshot last, string action, Guid id, Guid? train = null, string? text = null) =>
            client.SendPhysicalOperationsAsync(PhysicalOperationsProtocol.CommandPath, new PhysicalOperationsRequest(startup, last.Revision,
                Command: new SimulationOperationsCommand(last.OperatingSessionId!.Value, last.Revision, action, id,
                    train is null ? null : schedule, train, text)), token);
        var created = await Command(started.Operations, "create", job, gp9, "Local to Main");
        Assert.True(created.Success, created.ErrorMessage);
        // A second create for the GP9, while the first job holds it, is refused with
        // simulation_operations_train_owned.
        Assert.Equal("simulation_operations_train_owned", (await Command(created.Operations!, "create", Guid.NewGuid(), gp9, "Again")).ErrorMessage);
        // A yardmaster job is made for the trip and claimed before the engineer's claim (a claimed job departs about a second
        // after its claim, and a yardmaster job is made only before departure): the read that follows offers its holder the actions
        // the claim's answer did.
        // The snapshot's revision moves with the trains' control, so a command sent on a stale one is sent again on a read.
        async Task<PhysicalOperationsResult> Send(PhysicalOperationsSnapshot last, SimulationOperationsCommand command)
        {
            // On every attempt SessionId and ExpectedRevision are set from the latest snapshot,
            // whatever the caller's command held. The request carries the outer snapshot's
            // Revision, and the command carries the inner Operations revision.
            for (var attempt = 0; ; attempt++)
            {
                var sent = await client.SendPhysicalOperationsAsync(PhysicalOperationsProtocol.CommandPath, new PhysicalOperationsRequest(startup, last.Revision,
                    Command: command with { SessionId = last.OperatingSessionId!.Value, ExpectedRevision = last.Operations!.Revision }), token);
                // Only physical_operations_revision_changed is retried. After it the snapshot is
                // read again, and the sixth answer is returned whatever it is.
                if (attempt == 5 || sent.ErrorMessage != "physical_operations_revision_changed") return sent;
                last = (await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token)).Operations!;
            }
        }
        var yard = Guid.NewGuid();
        // The yardmaster job plans the boxcar and is created under the engineer job's id. It is
        // then claimed at assignment generation 0.
        var yardCreated = await Send(created.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, SimulationYardmasterProtocol.Create, job)
        {
            YardmasterJobId = yard, YardmasterPlan = new SimulationYardmasterPlan([SeededPhysical.Boxcar], 300),
        });
        Assert.True(yardCreated.Success, yardCreated.ErrorMessage);
        var yardClaimed = await Send(yardCreated.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, SimulationYardmasterProtocol.Claim, job)
        {
            YardmasterJobId = yard, YardmasterAssignmentGeneration = 0,
        });
        Assert.True(yardClaimed.Success, yardClaimed.ErrorMessage);
        // The claim's answer must offer Release among the yardmaster job's actions. A fresh read
        // must offer exactly the same list.
        var offered = Assert.Single(yardClaimed.Operations!.Operations.YardmasterJobs).AllowedActions;
        Assert.Contains(SimulationYardmasterProtocol.Release, offered);
        var reread = await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token);
        Assert.Equal(offered, Assert.Single(reread.Operations!.Operations!.YardmasterJobs).AllowedActions);
        // The engineer job is claimed after the yardmaster claim. Its schedule reads "Return to
        // Main" and its assignment generation moves to 1.
        var claimed = await Send(reread.Operations, new SimulationOperationsCommand(Guid.Empty, 0, "claim", job));
        Assert.True(claimed.Success, claimed.ErrorMessage);
        var engineer = Assert.Single(claimed.Operations!.Operations.Jobs);
        Assert.Equal(("Return to Main", 1L), (engineer.ScheduleName, engineer.AssignmentGeneration));
        // The job is cancelled: an open job holds the GP9, which the freight read and the run-to below need free.
        var cancelled = await Send(claimed.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, "cancel", job));
        Assert.True(cancelled.Success, cancelled.ErrorMessage);

        // The seed has one industry site, the Feed mill. A confirmed advance produces one cycle,
        // with sequence 1.
        var industry = await client.ReadPhysicalIndustryAsync(new PhysicalIndustryRequest(startup), token);
        Assert.Equal("Feed mill", Assert.Single(industry.Industry!.Industry.Sites).Name);
        var advanced = await client.ChangePhysicalIndustryAsync(new PhysicalIndustryRequest(startup,
            new SimulationIndustryCommand(session, industry.Industry.Industry.Revision, "advance", Confirmed: true)), token);
        Assert.Equal(1, Assert.Single(advanced.Industry!.Industry.Cycles).Sequence);

        var trackWork = await client.ReadPhysicalTrackWorkAsync(new PhysicalTrackWorkRequest(startup), token);
        // Requesting track work on Main leaves one work item in "requested" status, whose only
        // allowed action is claim.
        var requested = await client.ChangePhysicalTrackWorkAsync(new PhysicalTrackWorkRequest(startup, new SimulationTrackWorkCommand(session,
            trackWork.TrackWork!.TrackWork.Revision, "request", Guid.NewGuid(), BlockIds: [SeededPhysical.Main], Text: "ballast")), token);
        var work = Assert.Single(requested.TrackWork!.TrackWork.Work);
        Assert.Equal(("requested", "claim"), (work.Status, Assert.Single(work.AllowedActions)));

        // The SW1500's fan is reported, which holds the Yard Switcher.
        var switcher = SeededPhysical.YardSwitcher;
        // A corrective report on the SW1500 under the Yard Switcher must leave one condition held
        // and a movement refusal of simulation_mechanic_held.
        var mechanic = await client.ReadPhysicalMechanicAsync(new PhysicalMechanicRequest(startup, switcher), token);
        var reported = await client.CommandPhysicalMechanicAsync(new PhysicalMechanicRequest(startup, switcher, new SimulationMechanicCommand(session,
            mechanic.Mechanic!.Mechanic.Revision, "create", switcher, Guid.NewGuid(), LocomotiveId: SeededPhysical.Sw1500, WorkKind: "corrective",
            SystemArea: "General", Text: "noisy fan", Confirmed: true)), token);
        Assert.Equal(("held", "simulation_mechanic_held"), (Assert.Single(reported.Mechanic!.Mechanic.Conditions).Status,
            reported.Mechanic.Mechanic.MovementRefusal));

        // The GP9 runs with the boxcar: it has a car to inspect, and no cut stands to couple to.
        var inspection = await client.ReadPhysicalInspectionAsync(new PhysicalInspectionRequest(startup, gp9), token);
        // With the boxcar in its saved formation the GP9 can start an inspection, with no refusal
        // reason.
        Assert.Equal((true, null), (inspection.Inspection!.Inspection.CanCreate, inspection.Inspection.Inspection.CreateReason));
        var freight = await client.ReadPhysicalFreightAsync(new PhysicalFreightRequest(startup, gp9), token);
        // Freight members are listed locomotive first, then the boxcar, and coupling is reported
        // as required.
        Assert.Equal(("GP9 1751, Boxcar 3101", "native_physical_freight_coupling_required"), (string.Join(", ", freight.Freight!.Freight.Members.Select(row => row.Name)), freight.Freight.CouplingReason));
        // A decline-step with a fresh confirmation id matches no pending step and is refused with
        // automation_step_confirmation_unknown.
        var step = await client.AnswerPhysicalStepAsync(new PhysicalCompositionRequest(startup, gp9, "decline-step",
            new TrainCompositionRequest(0, 0, 0, true) { ConfirmationId = Guid.NewGuid() }), token);
        Assert.Equal("automation_step_confirmation_unknown", step.ErrorMessage);

        // No hosted cab has joined, so a grant names a client that is not there.
        var hosted = await client.ReadPhysicalHostedTurnoutsAsync(new PhysicalHostedTurnoutRequest(startup, 0), token);
        Assert.Empty(hosted.Panel!.Clients);
        Assert.Equal("hosted_cab_client_stale", (await client.SendPhysicalHostedTurnoutsAsync(PhysicalHostedTurnoutProtocol.GrantPath,
            new PhysicalHostedTurnoutRequest(startup, hosted.Panel.Revision, Guid.NewGuid(), [SeededPhysical.WestTurnout.ToString()]), token)).ErrorMessage);

        // A start names a schedule the layout does not author; a run-to plans its own direct path.
        var schedules = await client.ReadPhysicalScheduleAsync(new PhysicalScheduleRequest(startup), token);
        // A random schedule id is refused with native_physical_schedule_unknown.
        Assert.Equal("native_physical_schedule_unknown", (await client.SendPhysicalScheduleAsync(PhysicalScheduleProtocol.StartPath,
            new PhysicalScheduleRequest(startup, schedules.Schedules.Revision, Guid.NewGuid(), gp9, SpeedStep: 20), token)).ErrorMessage);
        // The run-to path is given as a literal and has no schedule id. It takes its revision from
        // the client's cached schedule snapshot and names Main as the destination.
        var runTo = await client.SendPhysicalScheduleAsync("/api/v1/organization-files/physical-schedules/run-to",
            new PhysicalScheduleRequest(startup, client.CurrentPhysicalSchedule!.Revision, null, gp9, SpeedStep: 20)
            {
                DestinationBlockId = SeededPhysical.Main,
            }, token);
        Assert.True(runTo.Success, runTo.ErrorMessage);
        Assert.Equal(("accepted", gp9, ScheduleRunToProtocol.DirectPathScheduleId), (runTo.Schedules!.LastCommand!.Status,
            runTo.Schedules.LastCommand.TrainId, runTo.Schedules.LastCommand.ScheduleId));
        // Once the West turnout lies for its path the run is listed beside the cancelled job's, and it drives the GP9 towards Main.
        PhysicalScheduleRun? run = null;
        var applied = 0;
        // Polls every 250 ms for up to 30 seconds until the GP9's applied step reaches 20. The run
        // checked is the only one not cancelled, and SingleOrDefault throws if there are two.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); applied != 20 && DateTime.UtcNow < deadline; await Task.Delay(250, token))
        {
            var read = await client.ReadPhysicalScheduleAsync(new PhysicalScheduleRequest(startup), token);
            Assert.True(read.Success, read.ErrorMessage);
            (run, applied) = (read.Schedules.Runs.SingleOrDefault(row => row.Status != "cancelled"), Row(read.Schedules.Control, gp9).AppliedSpeedStep);
        }
        // The run must be moving toward Main, with step 20 applied to the GP9.
        Assert.Equal(("moving", SeededPhysical.Main, 20), (run?.Status, run?.TargetBlockId, applied));

        // The run is cancelled and the GP9 comes to a stand still on Return → West signal, its trip's origin. A second job
        // is made there, with a conductor job under it whose mail and express work names the boxcar: the boxcar stands at
        // the origin's service stop.
        var stopRun = await client.SendPhysicalScheduleAsync(PhysicalScheduleProtocol.CancelPath,
            new PhysicalScheduleRequest(startup, client.CurrentPhysicalSchedule!.Revision, RunId: run!.RunId), token);
        // The cancel names the run by its RunId and uses the schedule revision the client cached
        // last.
        Assert.True(stopRun.Success, stopRun.ErrorMessage);
        var second = Guid.NewGuid();
        // The second create is retried every 250 ms, for up to 30 seconds, only while the answer
        // is native_physical_operations_anchor_required. Each retry reads a fresh snapshot, and
        // any other answer ends the loop.
        var again = await Command((await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token)).Operations!, "create", second, gp9, "Back at Return");
        for (var deadline = DateTime.UtcNow.AddSeconds(30); again.ErrorMessage == "native_physical_operations_anchor_required" && DateTime.UtcNow < deadline; )
        {
            await Task.Delay(250, token);
            again = await Command((await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token)).Operations!, "create", second, gp9, "Back at Return");
        }
        Assert.True(again.Success, again.ErrorMessage);
        // The second job is claimed once through Command. The conductor job is then created and
        // claimed under it through Send.
        var secondClaimed = await Command(again.Operations!, "claim", second);
        Assert.True(secondClaimed.Success, secondClaimed.ErrorMessage);
        var conductorJob = Guid.NewGuid();
        var conductorCreated = await Send(secondClaimed.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, "create-conductor", second, ConductorJobId: conductorJob));
        Assert.True(conductorCreated.Success, conductorCreated.ErrorMessage);
        var conductorClaimed = await Send(conductorCreated.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, "claim-conductor", second, ConductorJobId: conductorJob));
        Assert.True(conductorClaimed.Success, conductorClaimed.ErrorMessage);
        // The cargo plan gives the boxcar a capacity of 4 and one express consignment referenced
        // "EX-1".
        var cargo = await Send(conductorClaimed.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, "create-station-cargo-work", second, ConductorJobId: conductorJob)
        {
            CargoJobId = Guid.NewGuid(),
            CargoPlan = new SimulationStationCargoPlan([new SimulationStationCargoCapacity(SeededPhysical.Boxcar, 4)],
                [new SimulationStationCargoConsignment(Guid.NewGuid(), "express", "parcel", "EX-1", "Mill", "Main", "Parcels", 1, -1, 0)]),
        });
        Assert.True(cargo.Success, cargo.ErrorMessage);
        // The conductor job's service equipment has exactly one location, and the boxcar stands
        // there at service leg -1.
        var stands = Assert.Single(Assert.Single(cargo.Operations!.Operations.ConductorJobs).ServiceEquipment!.Locations);
        Assert.Equal((SeededPhysical.Boxcar, -1), (stands.Equipment.RollingStockId, stands.ServiceLegIndex));
        // There the parcel is claimed, received, tagged, and loaded with the boxcar's door open, which is then shut.
        var handled = cargo;
        // The cargo job id and the parcel's consignment id are read once and reused by every
        // handling step.
        var (cargoJob, parcel) = (Assert.Single(handled.Operations!.Operations.ConductorJobs).StationCargo!.CargoJobId, Assert.Single(Assert.Single(handled.Operations.Operations.ConductorJobs).StationCargo!.Items).Consignment.ConsignmentId);
        // In each step, "item" adds the parcel and one handled piece and "car" adds the boxcar.
        // Evidence goes on every step but the claim, and the presented reference only on the tag.
        // Each step uses the cargo assignment generation from the previous answer.
        foreach (var (action, item, car) in new[] { ("claim-station-cargo-work", false, false), ("receive-station-cargo", true, false), ("tag-station-cargo", true, false),
                     ("begin-station-cargo-handling", false, true), ("load-station-cargo", true, true), ("secure-station-cargo-equipment", false, true) })
        {
            handled = await Send(handled.Operations!, new SimulationOperationsCommand(Guid.Empty, 0, action, second, ConductorJobId: conductorJob)
            {
                CargoJobId = cargoJob, CargoAssignmentGeneration = Assert.Single(handled.Operations!.Operations.ConductorJobs).StationCargo!.AssignmentGeneration,
                CargoConsignmentId = item ? parcel : null, CargoHandledPieces = item ? 1 : null, CargoRollingStockId = car ? SeededPhysical.Boxcar : null,
                CargoEvidence = action == "claim-station-cargo-work" ? null : "Seen at Return.", CargoPresentedReference = action == "tag-station-cargo" ? "EX-1" : null,
            });
            // The action name is prefixed to the error message, so a failure shows which handling
            // step was refused.
            Assert.True(handled.Success, action + ": " + handled.ErrorMessage);
        }
        // After the six steps the parcel's stage reads loaded.
        Assert.Equal("loaded", Assert.Single(Assert.Single(handled.Operations!.Operations.ConductorJobs).StationCargo!.Items).Stage);

        // End operations with the second job and its conductor claimed: the session reads ended and saved, the job interrupted.
        var ended = await client.SendPhysicalOperationsAsync(PhysicalOperationsProtocol.EndPath, new PhysicalOperationsRequest(startup,
            (await client.ReadPhysicalOperationsAsync(new PhysicalOperationsRequest(startup), token)).Operations!.Revision), token);
        Assert.True(ended.Success, ended.ErrorMessage);
        // A saved revision equal to the current revision shows the ended session was saved.
        Assert.Equal(("ended", ended.Operations!.Revision), (ended.Operations.Status, ended.Operations.SavedRevision));
        // The last event of the second job, still claimed at the end, must be "interrupted".
        Assert.Equal("interrupted", Assert.Single(ended.Operations.Operations!.Jobs, row => row.JobId == second).Events[^1].Kind);
    }

    [Fact]
    public void ABadOrderCarMustBeLeftOutOfTheNewFormation()
    {
        // A boxcar inspected with a critical defect on a train of a locomotive and the boxcar; the blue flag is taken down.
        var (train, session, inspector, job, finding) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var (loco, boxcar) = (new SimulationConductorEquipment(Guid.NewGuid(), "GP9 1751", "Seed Valley", "1751", "DieselLocomotive", true, 0),
            new SimulationConductorEquipment(Guid.NewGuid(), "Boxcar 3101", "Seed Valley", "3101", "Boxcar", false, 1));
        // The owner keeps its own state, so each command reads owner.State.Revision as it is
        // built.
        var owner = new RenvaTor.Runtime.Core.Organizations.NativeInspectionWorkOwner(Guid.NewGuid());
        // The train context holds the locomotive and the boxcar.
        var context = new RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext(train, [loco, boxcar], true, true);
        // Six commands run in order. The create has no generation, the claim uses 0, and the rest
        // use 1, the generation after the claim. Focus and observe name the boxcar's Couplers, and
        // observe records a Critical defect with a finding id. A null answer means each command
        // was accepted.
        foreach (var (action, generation) in new[] { ("create", (long?)null), ("claim", 0L), ("protect", 1L), ("focus", 1L), ("observe", 1L), ("release-protection", 1L) })
            Assert.Null(owner.Change(new SimulationInspectionCommand(session, owner.State.Revision, action, train, job, generation,
                action is "focus" or "observe" ? boxcar.RollingStockId : null, action is "focus" or "observe" ? "Couplers" : null,
                action == "observe" ? "defect" : null, action == "observe" ? "Critical" : null, action == "observe" ? "Knuckle pin missing." : null,
                action == "observe" ? finding : null, true), inspector, context, 1));
        // The critical defect marks the boxcar bad order.
        Assert.True(owner.BadOrder(boxcar.RollingStockId));

        // Setting the boxcar out is allowed; keeping it in the train is refused.
        Assert.Null(owner.FormationRefusal([loco, boxcar], []));
        Assert.Equal("simulation_inspection_bad_order_setout_required", owner.FormationRefusal([loco, boxcar], [boxcar.RollingStockId]));
    }

    /// <summary>
    /// Single throws unless exactly one row has the train's id.
    /// </summary>
    private static PhysicalControlTrain Row(PhysicalControlSnapshot control, Guid train) =>
        control.Trains.Single(row => row.TrainId == train);

    /// <summary>
    /// Single throws unless exactly one signal row has the node's id.
    /// </summary>
    private static PhysicalDispatchSignal Signal(PhysicalDispatchResult result, Guid signal) =>
        result.Dispatch!.Signals.Single(row => row.SignalNodeId == signal);
}

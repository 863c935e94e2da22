/*
 * Drives mechanic repair, usage intervals and track work on the default seed, each through its
 * expander on the Simulation screen and inside an operating session. OpenAsync builds the surface,
 * shows its view in a window and activates it the way the main menu's Simulation action does, then
 * returns the view and its model. Buttons are found by the expander's name and by the command
 * instance they are bound to, not by label. Button expands the expander and flushes the UI
 * dispatcher so the button exists. Press waits for the button to be enabled, runs its command and
 * flushes the dispatcher again so the model's texts are current for the asserts.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's mechanic, usage maintenance and track work on the seeded layout, each job done through the
// buttons of its expander in SimulationSessionView, as the main menu's Simulation entry opens the screen. Its engine
// keeps a real-time pace, so it runs apart from the tests that run side by side.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationMaintenanceWorkTests
{
    [AvaloniaFact]
    public async Task TheMechanicTakesTheGp9ThroughDiagnosisAndRepairBackToService()
    {
        var token = TestContext.Current.CancellationToken;
        // Passing only the token asks for the seed without the yard or passenger options.
        await using var seeded = await SeededLayout.StartAsync(token);
        // The surface is returned so that it can be disposed by the `await using` declared below
        // it.
        var (surface, view, model) = await OpenAsync(seeded, token);
        await using var shown = surface;
        const string mechanic = "SimulationMechanicDisclosure";
        await InSessionAsync(model, true, async () =>
        {
            // Nothing is pressed until the mechanic read can run at all.
            await Until(() => model.ReadMechanicCommand.CanExecute(null));
            await Press(view, mechanic, model.ReadMechanicCommand);
            Assert.Equal("Mechanical work refreshed.", model.MechanicMessage);
            // MechanicUnit is filled by the read. The title shows the seeded GP9 as a diesel
            // locomotive.
            Assert.Equal("Seed Valley 1751 GP9 1751 · DieselLocomotive", model.MechanicUnit!.Title);
            (model.MechanicSystem, model.MechanicText, model.MechanicConfirmed) = ("Air brakes", "Brake cylinder leaks", true);
            await Press(view, mechanic, model.CreateMechanicCommand);
            await Press(view, mechanic, model.ClaimMechanicCommand);
            await Press(view, mechanic, model.ProtectMechanicCommand);
            (model.MechanicText, model.MechanicConfirmed) = ("Packing worn", true);
            await Press(view, mechanic, model.DiagnoseMechanicCommand);
            (model.MechanicText, model.MechanicConfirmed) = ("Packing replaced", true);
            await Press(view, mechanic, model.RecordMechanicRepairCommand);
            (model.MechanicOutcome, model.MechanicText, model.MechanicConfirmed) = ("Test passed", "Held 90 psi", true);
            await Press(view, mechanic, model.TestMechanicCommand);
            // After the test step the work still awaits release to service, which the status
            // states explicitly.
            Assert.Equal("corrective · AirBrakes · Test passed; release to service still required", model.MechanicWorkStatus);

            // Released to service while the mechanic's own protection still holds it: refused, and the screen says why.
            (model.MechanicServiceability, model.MechanicText, model.MechanicConfirmed) = ("Serviceable", "Brakes good", true);
            // Button is used here instead of Press, because Press asserts that the button is
            // enabled. A direct IsEffectivelyEnabled check lets the test observe the refusal.
            Assert.False(Button(view, mechanic, model.ReleaseMechanicToServiceCommand).IsEffectivelyEnabled);
            Assert.Contains("after removing your own protection", model.MechanicReason);
            // Once the mechanic's own protection is released, the same release to service becomes
            // available.
            await Press(view, mechanic, model.ReleaseMechanicProtectionCommand);
            await Press(view, mechanic, model.ReleaseMechanicToServiceCommand);
            Assert.Equal("Explicit release to service saved locally. Other role protection and movement requirements still apply.", model.MechanicMessage);
            Assert.Equal("corrective · AirBrakes · Release to service recorded", model.MechanicWorkStatus);
            Assert.StartsWith("Last-read unit condition: Serviceable release recorded", model.MechanicConditionText);
        });
    }

    [AvaloniaFact]
    public async Task TheGp9sUsageIsReadAndItsIntervalsSaved()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var (surface, view, model) = await OpenAsync(seeded, token);
        await using var shown = surface;
        const string usage = "SimulationUsageDisclosure";
        await InSessionAsync(model, true, async () =>
        {
            await Until(() => model.ReadMechanicCommand.CanExecute(null));
            // The mechanic unit is read before its usage is read.
            await Press(view, "SimulationMechanicDisclosure", model.ReadMechanicCommand);
            await Press(view, usage, model.ReadUsageCommand);
            Assert.Equal("Cumulative virtual-run usage: 0 scale miles · 0 moving hours.", model.UsageTotals);
            Assert.Equal("No usage interval configured. Due status is advisory.", model.UsageDue);

            // An interval of nothing is not saved.
            (model.UsageMilesInterval, model.UsageHoursInterval, model.UsageConfirmed) = (0, 100, true);
            // Here the miles interval is 0 while the hours interval is 100, and the save button
            // stays disabled.
            Assert.False(Button(view, usage, model.ConfigureUsageCommand).IsEffectivelyEnabled);
            (model.UsageMilesInterval, model.UsageConfirmed) = (500, true);
            await Press(view, usage, model.ConfigureUsageCommand);
            Assert.Equal("Usage intervals saved. Totals and maintenance credit are unchanged.", model.UsageMessage);
            Assert.Equal("Saved intervals: 500 scale miles · 100 moving hours. Either interval can make maintenance due.", model.UsageSavedPlan);
        });
    }

    [AvaloniaFact]
    public async Task TrackWorkOnTheSidingIsRequestedProtectedAndReportedClear()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var (surface, view, model) = await OpenAsync(seeded, token);
        await using var shown = surface;
        const string trackWork = "SimulationTrackWorkDisclosure";
        await InSessionAsync(model, true, async () =>
        {
            await Until(() => model.ReadMechanicCommand.CanExecute(null));
            await Press(view, trackWork, model.ReadTrackWorkCommand);
            Assert.True(model.HasTrackWorkBlocks, model.TrackWorkMessage + " / " + model.Message);
            // The expected blocks are listed in the order in which the screen lists them.
            Assert.Equal(["Main", "Return", "Siding", "Feed mill"], model.TrackWorkBlocks.Select(block => block.Name));
            // A block is chosen by setting its row's IsSelected flag, not by pressing a button.
            model.TrackWorkBlocks.Single(block => block.Name == "Siding").IsSelected = true;
            model.TrackWorkRequestText = "Tamp the siding";
            await Press(view, trackWork, model.RequestTrackWorkCommand);
            Assert.Equal("Unprotected request saved. This is not permission to work.", model.TrackWorkMessage);
            await Press(view, trackWork, model.ClaimTrackWorkCommand);

            // Protection is not given unconfirmed.
            Assert.False(Button(view, trackWork, model.ProtectTrackWorkCommand).IsEffectivelyEnabled);
            // TrackWorkConfirmed is set again before Protect, Start, Report clear and Release.
            model.TrackWorkConfirmed = true;
            await Press(view, trackWork, model.ProtectTrackWorkCommand);
            // The pattern accepts any revision number and requires the protected limits to be
            // exactly the Siding.
            Assert.Matches(@"^Loaded Maintenance-of-way revision \d+, saved locally\. Protected limits: Siding\.$", model.TrackWorkSummary);
            model.TrackWorkConfirmed = true;
            await Press(view, trackWork, model.StartTrackWorkCommand);
            (model.TrackWorkReportText, model.TrackWorkConfirmed) = ("Workers and tamper clear", true);
            await Press(view, trackWork, model.ReportTrackWorkClearCommand);
            // After the clear report, protection is still held until the dispatcher releases it in
            // the next step.
            Assert.Equal("Tamp the siding · clear-reported · Siding. Clear reported. Protection is retained awaiting dispatcher release.", model.TrackWorkStatus);
            model.TrackWorkConfirmed = true;
            await Press(view, trackWork, model.ReleaseTrackWorkProtectionCommand);
            Assert.Equal("Dispatcher release saved. Other work and protections still apply.", model.TrackWorkMessage);
        });
    }

    /// <summary>The Simulation screen as the main menu's entry opens it on the seeded layout.</summary>
    private static async Task<(SimulationSessionSurface Surface, Control View, SimulationSessionViewModel Model)> OpenAsync(
        SeededLayout seeded, CancellationToken token)
    {
        // The simulation and its context come from the seeded connection. The `!` assumes the
        // context is set.
        var simulation = seeded.Connection.Simulation;
        var context = simulation.SimulationContext!;
        // The surface is given a train placement control built from the account, a selection scope
        // over the simulation, and a movement navigator.
        var surface = new SimulationSessionSurface(simulation,
            trainPlacement: new NativeTrainPlacementControl(seeded.Connection.Account, new DesktopNativeSelectionScope(simulation), new TrainMovementNavigator()));
        var view = surface.CreateView();
        // The view has to be shown in a window so that its controls are realized before
        // activation.
        new Window { Content = view }.Show();
        // The activation carries the OpenSimulation menu request and a scope built from the
        // context's revision, runtime instance, layout and account revision.
        await surface.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenSimulation),
            new DesktopScope(context.Revision, context.RuntimeInstanceId, context.LayoutId, context.Account.Revision)), token);
        var model = (SimulationSessionViewModel)view.DataContext!;
        return (surface, view, model);
    }

    /// <summary>The button of the named expander that is bound to the command, the expander opened.</summary>
    private static Button Button(Control view, string expander, ICommand command)
    {
        // The expander is looked up by name, and a missing name fails the assert below rather than
        // the lookup.
        var disclosure = view.FindControl<Expander>(expander);
        Assert.NotNull(disclosure);
        disclosure.IsExpanded = true;
        // Expanding takes effect only once the dispatcher's queued jobs have run, which makes the
        // buttons inside it exist.
        Dispatcher.UIThread.RunJobs();
        // Single() requires exactly one button bound to this command instance inside the expander.
        return disclosure.GetLogicalDescendants().OfType<Button>().Single(button => button.Command == command);
    }

    /// <summary>Presses the button of the named expander that is bound to the command, and waits for its job.</summary>
    private static async Task Press(Control view, string expander, IAsyncRelayCommand command)
    {
        var button = Button(view, expander, command);
        // The test waits for the button to become enabled, and the assert that follows names the
        // button if it never does.
        await Until(() => button.IsEffectivelyEnabled);
        Assert.True(button.IsEffectivelyEnabled, $"{button.Content} is not offered");
        // The bound command is run directly and awaited, so the asynchronous job has finished
        // before the dispatcher is flushed.
        await ((IAsyncRelayCommand)button.Command!).ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
    }
}

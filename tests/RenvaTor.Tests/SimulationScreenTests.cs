/*
 * Starts a real backend in a fresh temporary home and builds the simulation screen's view model
 * with a hand-made context that no open layout matches, then shows it in a headless window. It
 * refreshes and tries a start, and checks that the start is disabled, that running it anyway
 * leaves no session, and that the status text reports the changed context.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using RenvaTor.Presentation.Accounts;
using Xunit;

namespace RenvaTor.Tests;

// The simulation screen (SimulationSessionViewModel in SimulationSessionView) over the real backend's simulation client,
// built with what DesktopApplicationSession hands SimulationSessionSurface, with no layout open.
public sealed class SimulationScreenTests
{
    [AvaloniaFact]
    public async Task WithNoLayoutOpenTheSimulationScreenRefreshesAndRefusesAStart()
    {
        // A new GUID per run keeps each backend home apart from any earlier or concurrent run.
        var home = Path.Combine(Path.GetTempPath(), "renvator-simulation-" + Guid.NewGuid().ToString("N"));
        await using var connection = BackendJobsTests.Backend.Launch(home);
        var endpoint = await connection.StartAsync(TestContext.Current.CancellationToken);
        var simulation = connection.Simulation;
        // Precondition: with no layout opened, the client holds no context at all.
        Assert.Null(simulation.SimulationContext);
        // The context a layout would have given; no layout is open, so the client's current context differs from it.
        var context = new NativeSimulationContext(1, endpoint.InstanceId, connection.Account.Current.Snapshot,
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, "No layout");
        var model = new SimulationSessionViewModel(simulation, context,
            (name, token) => Task.FromResult(""), () => { },
            new NativeTrainPlacementControl(connection.Account, new DesktopNativeSelectionScope(simulation), new TrainMovementNavigator()),
            new ViewerDisplayPreferences(new NativeUserPreferencesCatalog(connection.Account)));
        var window = new Window { Content = new SimulationSessionView { DataContext = model } };
        window.Show();
        await model.InitializeAsync();
        await model.RefreshCommand.ExecuteAsync(null);
        Assert.False(model.StartCommand.CanExecute(null));
        // Running the disabled command anyway shows the model itself refuses the start, not only
        // the bound button.
        await model.StartCommand.ExecuteAsync(null);
        // Flushes queued dispatcher work so the asserts below see updates posted to the UI thread.
        Dispatcher.UIThread.RunJobs();

        Assert.Null(model.Session);
        Assert.False(model.CanStart);
        Assert.Equal("Account, layout or backend changed. Controls are unavailable.", model.StatusText);
        window.Close();
        await model.DisposeAsync();
        // A leftover directory is tolerated, so a failed delete does not fail the test.
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}

/*
 * Drives the real lobby surface and the operate console it opens in Avalonia's headless platform,
 * against a backend started in a throwaway home folder. The lobby is built from native catalogs
 * over the backend's Account and Simulation clients and activated as the main menu's
 * OpenOpsSessions action. It is then checked through its view model: it must go idle with Refresh
 * enabled, first after the initial load and again after a layout change raised from a background
 * thread. The console part checks the view's wiring: the zoom bar named OperateZoom must target
 * the scene control named OperateScene.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using NorraTia.Domain.Enums.RenvaTor;
using Xunit;

namespace RenvaTor.Tests;

// The multiplayer lobby (OpsSessionPanelSurface) and the operate console it opens, over the real backend's clients,
// built with what DesktopApplicationSession hands them; the layout is a hand-made selection the backend does not know.
public sealed class OpsLobbyScreenTests
{
    [AvaloniaFact]
    public async Task TheLobbyOverAnUnknownLayoutRefreshesWithoutAReadinessNoteAndTheOperateConsoleBuildsItsZoomBar()
    {
        var home = Path.Combine(Path.GetTempPath(), "renvator-lobby-" + Guid.NewGuid().ToString("N"));
        // Each run gets its own home folder. The folder is deleted at the end, and an IOException
        // there is swallowed so that a file still held open does not fail the test.
        await using var connection = BackendJobsTests.Backend.Launch(home);
        await connection.StartAsync(TestContext.Current.CancellationToken);
        // The selection scope is shared by the train placement control and disposed when the test
        // ends.
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var layout = new CurrentLayoutContext();
        layout.Select(Guid.NewGuid(), "Unknown layout");
        var profile = new NativeSessionProfileChoice();
        // The same display preferences and placement control are handed to both the lobby and the
        // console, as the console is opened from the lobby.
        var display = new ViewerDisplayPreferences(new NativeUserPreferencesCatalog(connection.Account));
        var placement = new NativeTrainPlacementControl(connection.Account, scope, new TrainMovementNavigator());
        await using var lobby = new OpsSessionPanelSurface(
            new NativeOpsSessionCatalog(connection.Account), layout,
            new NativeSessionContextCoordinator(connection.Simulation, profileChoice: profile),
            new NativeOpsReadinessCatalog(connection.Account),
            editorCatalog: new NativeLayoutEditorCatalog(connection.Account),
            localState: new NativeCtcPanelCatalog(connection.Simulation, connection.Account),
            sessionProfile: profile, trainPlacement: placement, display: display);
        var window = new Window { Content = lobby.CreateView() };
        window.Show();
        await lobby.ActivateAsync(new DesktopSurfaceActivation(
            new MainMenuActionRequest(MainMenuAction.OpenOpsSessions), new DesktopScope(1, Guid.NewGuid(), null, 1)),
            TestContext.Current.CancellationToken);
        // IsType fails unless the lobby's model is exactly OpsSessionPanelViewModel, and returns
        // it typed for the checks below.
        var model = Assert.IsType<OpsSessionPanelViewModel>(lobby.Model);
        // The backend has no readiness report for a layout it does not hold.
        await model.Ready;
        Assert.Null(model.ReadinessNote);
        Assert.False(model.IsBusy);

        // A layout change raised off the UI thread, as the backend's notifications arrive, refreshes the lobby again.
        await Task.Run(() => layout.Select(Guid.NewGuid(), "Another layout"), TestContext.Current.CancellationToken);
        // Polls at most 100 times with a 20 ms delay, about two seconds plus the time the jobs
        // take. Each pass drains the dispatcher queue with RunJobs so that work queued by the
        // change can run in the headless test. The loop ends early once the model is idle and
        // Refresh can execute.
        for (var i = 0; i < 100 && (model.IsBusy || !model.RefreshCommand.CanExecute(null)); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }
        Assert.False(model.IsBusy);
        Assert.True(model.RefreshCommand.CanExecute(null));
        window.Close();

        // The console as the lobby opens it on entering a session.
        var realtime = NativeOpsRealtimePlane.CreateJoinPlane(connection.Account);
        // requireServerAccess is true only when the join plane's policy is ServerProjected.
        using var console = new OpsOperateConsoleViewModel(realtime, AuthorityLevel.Observer,
            new NativeLayoutEditorCatalog(connection.Account), layout,
            new NativeCtcPanelCatalog(connection.Simulation, connection.Account),
            requireServerAccess: realtime.AuthorityCompositionPolicy == OpsAuthorityCompositionPolicy.ServerProjected,
            trainPlacement: placement, display: display);
        var view = new OpsOperateConsoleView { DataContext = console };
        window = new Window { Content = view };
        window.Show();
        // Pending dispatcher jobs are run so that the view's named controls exist before
        // FindControl looks them up.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(view.FindControl<TrackEditorControl>("OperateScene"),
            view.FindControl<DiagramZoomBar>("OperateZoom")!.Target);
        window.Close();
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}

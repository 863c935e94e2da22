using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using NorraTia.Domain.Enums;
using RenvaTor.Desktop;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;
using static RenvaTor.Tests.BackendJobsTests;

[assembly: AvaloniaTestApplication(typeof(RenvaTor.Tests.DesktopHeadlessApplication))]
// One application (and so one session with one backend on DesktopHeadlessApplication.DataRoot) for all headless tests.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace RenvaTor.Tests;

/// <summary>
/// The Avalonia application of the headless tests: DesktopApplication built as Program.Main builds it, on
/// Avalonia's headless platform with headless drawing instead of the platform detection. The headless session
/// sets the application up itself and offers no way to hand it a lifetime, so the classic desktop lifetime
/// that StartWithClassicDesktopLifetime gives the program is put into the builder where SetupWithLifetime puts
/// it. The application then starts its session exactly as the program does: on a temporary home whose backend
/// root the real backend owns (the built RenvaTorDesktop executable run again with --runtime-host first).
/// </summary>
public static class DesktopHeadlessApplication
{
    /// <summary>The temporary home of the session; the backend root lies inside it, as in an installed start.</summary>
    public static string Home { get; } =
        Path.Combine(Path.GetTempPath(), "renvator-headless-" + Guid.NewGuid().ToString("N"));

    public static string DataRoot => Path.Combine(Home, "backend");

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure(() => new DesktopApplication(BackendLaunch()))
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
            .WithInterFont();
        // Avalonia 11.3's AppBuilder keeps the lifetime of SetupWithLifetime in this field until Setup.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }

    /// <summary>
    /// The launch of the real backend: the RenvaTorDesktop executable the tests project copies beside itself,
    /// with the runtime-host role first, as the head relaunches its own executable.
    /// </summary>
    private static RuntimeProcessLaunch BackendLaunch()
    {
        RuntimeHostEntry.CreateOwnerOnlyDirectory(DataRoot);
        var program = Path.Combine(
            AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
        return new RuntimeProcessLaunch(program, ["--runtime-host"], DataRoot, startupTimeout: TimeSpan.FromMinutes(2));
    }
}

// The head's application session on the headless platform, with the real backend behind it.
public sealed class DesktopApplicationSessionTests
{
    [AvaloniaFact]
    public async Task TheSessionConnectsToItsBackendAndTheRootWindowShowsTheFirstScreen()
    {
        var application = Assert.IsType<DesktopApplication>(Application.Current);
        var session = application.Session;
        Assert.NotNull(session);
        try
        {
            // The application started the session; a second start shares the first one.
            await session.StartAsync();
            Assert.True(session.StartupFailure is null,
                $"the session did not start: {session.StartupFailure} {session.LastFailure}");
            Assert.Equal(RuntimeConnectionPhase.Connected, session.Connection.Current.Phase);

            var window = session.Window;
            Assert.True(window.IsVisible);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            // The first screen is the main menu the root's navigation starts on, shown in the root window.
            var root = window.OwnedRoot;
            Assert.NotNull(root);
            var first = root.Navigation.Current;
            Assert.Same(root.Menu, first.DataContext);
            Assert.Contains(first, window.GetVisualDescendants());
            Assert.True(first.IsEffectivelyVisible);

            // The menu lists its destinations by label, in action order, and a button asks for its own item.
            var items = first.GetVisualDescendants().OfType<Button>().Where(button => button.DataContext is MainMenuItem).ToArray();
            Assert.Equal(root.Menu.Destinations.Select(item => item.Label), items.Select(button => button.Content));
            Assert.Equal("Drive", items[0].Content);
            var accountItem = items.Single(button => Equals(button.Content, "Account"));
            accountItem.Command!.Execute(accountItem.CommandParameter);
            Dispatcher.UIThread.RunJobs();
            Assert.True(root.IsAccountOpen);

            // The account page hosts the setup and run screens, each handed the view model its compiled
            // bindings are written for (a wrong data context leaves a screen silently empty).
            root.OpenAccount(AccountPage.Setup);
            var account = root.Account;
            Assert.NotNull(account);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            var page = Assert.Single(window.GetVisualDescendants().OfType<LoginView>());
            Assert.Same(account, page.DataContext);
            Assert.Same(account.StopGeometry, Hosted<BlockStopGeometryView>(page).DataContext);
            Assert.Same(account.IndustrySpots, Hosted<IndustrySpotsView>(page).DataContext);
            Assert.Same(account, Hosted<TrackMeasurementsView>(page).DataContext);
            Assert.Same(account, Hosted<DiscoveredHardwareView>(page).DataContext);

            // The run page, with its preparation section open (the roster and formation stand in a template there).
            account.ShowPage(AccountPage.Run);
            account.IsPhysicalStartupExpanded = true;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            foreach (var view in new Control[]
                     {
                         Hosted<PhysicalRosterView>(page), Hosted<PhysicalFormationView>(page),
                         Hosted<PhysicalOperationsView>(page), Hosted<PhysicalConductorFreightView>(page),
                         Hosted<PhysicalIndustryView>(page), Hosted<PhysicalStationCargoView>(page),
                     })
            {
                Assert.Same(account, view.DataContext);
            }
        }
        finally
        {
            // The backend process is stopped with the connection; the headless session outlives the test.
            await session.Connection.DisposeAsync();
            try { Directory.Delete(DesktopHeadlessApplication.Home, recursive: true); } catch (IOException) { }
        }
    }

    [AvaloniaFact]
    public async Task ASavedInterfaceStyleIsTheAppliedPaletteOnceTheHeadSignsInWithSettingsNeverOpened()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-theme-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(home, "backend");
        await using var standIn = await CloudStandIn.StartAsync(token);
        DesktopApplicationSession? session = null;
        try
        {
            // Victorian saved by the signed-in member; the head then starts again on the same root and restores the sign-in.
            await using (var first = await standIn.StartBackendAsync(root, token))
            {
                Assert.True((await first.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "desk", token)).Success);
                Assert.True(await new NativeUserPreferencesCatalog(first.Account).SaveInterfaceAsync(
                    InterfacePreferences.Default with { InterfaceStyle = InterfaceStyle.Victorian }, token));
            }
            session = new DesktopApplicationSession(standIn.Launch(root), _ => { });
            await session.StartAsync();
            var victorian = ThemePalettes.Victorian["RspNavy"];
            Color? Navy() => (session.Window.FindResource("RspNavy") as ISolidColorBrush)?.Color;
            for (var deadline = DateTime.UtcNow.AddSeconds(20); Navy() != victorian && DateTime.UtcNow < deadline; await Task.Delay(50, token))
                Dispatcher.UIThread.RunJobs();
            Assert.Equal(UserAccountStatus.SignedIn, session.Connection.Account.Current.Snapshot.Status);
            Assert.Equal(victorian, Navy());
        }
        finally
        {
            // The backend is stopped with the connection, as the first test leaves its session.
            if (session is not null) await session.Connection.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    [AvaloniaFact]
    public void APlainListTakesThePalettesGroundAndItsSelectedRowAPaletteFillInTheModernStyle()
    {
        // A list with no class, on a window holding the Modern palette's keys as the theme provider pushes them.
        var list = new ListBox { ItemsSource = new[] { "Engine 1", "Engine 2" }, SelectedIndex = 0 };
        var window = new Window { Content = list, Width = 300, Height = 200 };
        foreach (var (key, color) in ThemePalettes.Modern.ToResources()) window.Resources[key] = new SolidColorBrush(color);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var rows = list.GetVisualDescendants().OfType<ListBoxItem>()
            .Select(item => item.GetVisualChildren().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Single()).ToArray();
        Color? ColorOf(IBrush? brush) => (brush as ISolidColorBrush)?.Color;

        Assert.Equal((byte)0, ColorOf(list.Background)?.A);
        Assert.Equal(ThemePalettes.Modern["Rsp.AccentSoft"], ColorOf(rows[0].Background));
        Assert.All(rows, row => Assert.Equal(ThemePalettes.Modern["RspCream"], ColorOf(row.Foreground)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AfterSignInAndSignOutTheWindowClosesAndTheBackendEnds()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-signout-" + Guid.NewGuid().ToString("N"));
        var dataRoot = Path.Combine(home, "backend");
        await using var standIn = await CloudStandIn.StartAsync(token);
        int? exitCode = null;
        // A session of its own, its backend at the stand-in, as Program.Main starts one with --cloud-origin.
        var session = new DesktopApplicationSession(standIn.Launch(dataRoot), code => exitCode = code);
        try
        {
            await session.StartAsync();
            Assert.True(session.StartupFailure is null, $"the session did not start: {session.StartupFailure}");
            var root = session.Window.OwnedRoot!;
            var account = session.Connection.Account;
            await Until(() => account.Current, current => current is { IsConnected: true, IsBusy: false, Snapshot.Revision: > 0 });

            // Signed in through the head's account client with the menu showing: the root restores the account's
            // files behind the menu. Then the menu's Sign out.
            var restored = new TaskCompletionSource();
            root.Menu.PropertyChanged += (_, changed) =>
            {
                if (changed.PropertyName == nameof(MainMenuViewModel.IsRestoringAccountFiles) && !root.Menu.IsRestoringAccountFiles)
                    restored.TrySetResult();
            };
            Assert.True((await account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "desk", token)).Success);
            await restored.Task.WaitAsync(TimeSpan.FromSeconds(30), token);
            root.Menu.RequestActionCommand.Execute(new MainMenuActionRequest(MainMenuAction.SignOut));
            await Until(() => account.Current, current => current is { IsBusy: false, Snapshot.Status: UserAccountStatus.SignedOut });
            var backend = Process.GetProcessById(session.Connection.Process.Endpoint!.ProcessId);

            // The window's close ends the root, then the backend, then the head.
            var quit = await session.RequestQuitAsync();
            Assert.True(quit.Success, $"{quit.Refusal} {root.LastFailure}");
            Assert.Equal(0, exitCode);
            Assert.True(backend.HasExited);
        }
        finally
        {
            if (exitCode is null) await session.Connection.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    private static T Hosted<T>(Control page) where T : Control =>
        Assert.Single(page.GetLogicalDescendants().OfType<T>());
}

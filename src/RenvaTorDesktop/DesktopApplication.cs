using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Core;
using NorraTia.App;
using NorraTia.App.Services;

namespace RenvaTor.Desktop;

/// <summary>
/// The Avalonia application lifecycle owner. The platform's shutdown requests are cancelled and routed
/// through the single application session; only the session's own exit shuts the application down.
/// </summary>
public sealed class DesktopApplication : Application
{
    private readonly Func<RuntimeProcessLaunch> resolveLaunch;
    private readonly WorkingStorageRefusal refusal;
    private readonly Func<Task<string>> keepAside;
    private IClassicDesktopStyleApplicationLifetime lifetime;
    private IDisposable backstop;

    /// <summary>
    /// Production constructor: wraps an already resolved process launch.
    /// </summary>
    public DesktopApplication(RuntimeProcessLaunch launch)
        : this(() => launch, refusal: null, keepAside: null)
    {
    }

    /// <summary>
    /// Test-friendly constructor. <paramref name="resolveLaunch"/> runs only when the session starts,
    /// and a working-storage refusal opens a refusal window in place of the session; the operator's
    /// decision sets the working folder aside and then starts the session.
    /// </summary>
    public DesktopApplication(
        Func<RuntimeProcessLaunch> resolveLaunch,
        WorkingStorageRefusal refusal,
        Func<Task<string>> keepAside)
    {
        this.resolveLaunch = resolveLaunch ?? throw new ArgumentNullException(nameof(resolveLaunch));
        this.refusal = refusal;
        this.keepAside = keepAside;
        if (refusal != null && refusal.Kind == WorkingStorageRefusalKind.Identity && keepAside == null)
        {
            throw new ArgumentNullException(
                nameof(keepAside),
                "A legacy working-storage refusal must offer its recovery.");
        }
    }

    /// <summary>The live session.</summary>
    public DesktopApplicationSession Session { get; private set; }

    /// <summary>
    /// The window that the refusal opened in place of a session, if any.
    /// </summary>
    public StartupStorageRefusalWindow StorageRefusal { get; private set; }

    public override void Initialize()
    {
        // Guarded so that a repeated Initialize does not install a second backstop.
        if (backstop == null)
        {
            backstop = DesktopDispatcherBackstop.Install(Dispatcher.UIThread);
        }

        UiDispatch.NoteApplicationIsLive();

        Name = "RenvaTorDesktop";

        var shared = new Uri("avares://RenvaTor.Presentation.Avalonia/");
        Resources.MergedDictionaries.Add(new ResourceInclude(shared) { Source = new Uri(shared, "DesignSystem/Palette.axaml") });
        Styles.Add(new FluentTheme());
        // Added after FluentTheme so these styles take precedence where both set the same
        // property.
        Styles.Add(new StyleInclude(shared)
        {
            Source = new Uri(shared, "DesignSystem/Theme.axaml"),
        });
        DataTemplates.Add(new ViewLocator());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            throw new InvalidOperationException("The desktop application requires a classic desktop lifetime.");
        }

        // Closing a window never ends the application; only the explicit Shutdown calls below do,
        // so the refusal window can close after the session has replaced it.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        lifetime = desktop;

        if (refusal != null)
        {
            var refusalWindow = StorageRefusal = new StartupStorageRefusalWindow(
                refusal,
                keepAside: KeepAsideAndStartAsync,
                quit: () =>
                {
                    RuntimeDiagnostics.Trace("working storage refusal: the operator quit, leaving the folder as it was");
                    // No session exists on this path, so the lifetime is shut down directly.
                    desktop.Shutdown(exitCode: 1);
                });
            desktop.MainWindow = refusalWindow;
            refusalWindow.Show();
            // The base call still runs on the refusal path before returning.
            base.OnFrameworkInitializationCompleted();
            return;
        }

        StartSession(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    private void StartSession(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Session = new DesktopApplicationSession(
            resolveLaunch(),
            exitCode =>
            {
                // Unsubscribing first means later platform shutdown requests are no longer
                // cancelled and routed into a session that has already exited.
                desktop.ShutdownRequested -= OnShutdownRequested;
                // Clearing the menu stops About and Quit from reaching the exited session.
                NativeMenu.SetMenu(this, null);
                desktop.Shutdown(exitCode);
            });
        desktop.MainWindow = Session.Window;
        // Subscribed only once Session is set, because the handler dereferences it.
        desktop.ShutdownRequested += OnShutdownRequested;

        // The platform's application menu routes About and Quit through the session.
        var menu = new NativeMenu();
        menu.Items.Add(new NativeMenuItem("About RenvaTorDesktop")
        {
            Command = new RelayCommand(Session.ShowAbout, () => !Session.IsClosing && !Session.IsRetired),
        });
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(new NativeMenuItem("Quit RenvaTorDesktop")
        {
            Command = new RelayCommand(() => _ = Session.RequestQuitAsync()),
        });
        NativeMenu.SetMenu(this, menu);

        Session.StartAsync();
    }

    /// <summary>
    /// Sets the working folder aside and starts the session that the refusal held back; the refusal window
    /// retires only once that session is open, so a failure leaves the window in front.
    /// </summary>
    private async Task KeepAsideAndStartAsync()
    {
        await keepAside();
        // Captured before StorageRefusal is cleared. If keepAside or StartSession throws, the
        // window stays open and StorageRefusal still points at it.
        var refusalWindow = StorageRefusal;
        StartSession(lifetime);
        StorageRefusal = null;
        refusalWindow?.MarkResolved();
        refusalWindow?.Close();
    }

    private void OnShutdownRequested(object sender, ShutdownRequestedEventArgs args)
    {
        // Every platform shutdown request is cancelled and routed through the session's quit;
        // only the session's own exit shuts the application down.
        args.Cancel = true;
        _ = Session.RequestQuitAsync();
    }
}

using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;

namespace RenvaTor.Desktop;

internal static class Program
{
    internal const string RuntimeHostRole = "--runtime-host";

    /// <summary>
    /// Launch the desktop head. The installed launcher supplies no data root: the head owns the
    /// documented per-user location and launches its own executable in the runtime host role as
    /// the backend. Developers may still name the root and candidate explicitly with the existing
    /// arguments.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == RuntimeHostRole)
        {
            // The host role consumes only the first argument; everything after it belongs to the
            // backend host and is not checked here.
            return RuntimeHostEntry.RunAsync(args[1..]).GetAwaiter().GetResult();
        }

        // Declared outside the try so both local functions share one log, which can be detached
        // and reopened around a move.
        DesktopDiagnosticsLog? diagnostics = null;

        try
        {
            void AdoptHome(string home)
            {
                // The first home adopted wins: launch() calling this again after the installed
                // start-up keeps the log already open.
                if (diagnostics != null) return;
                diagnostics = new DesktopDiagnosticsLog(Path.Combine(home, "logs"));
                RuntimeDiagnostics.Attach(diagnostics.Write);
            }

            void DetachDiagnostics()
            {
                RuntimeDiagnostics.Attach(null);
                diagnostics?.Dispose();
                diagnostics = null;
            }

            string? candidate = null;
            string? root = null;
            string? origin = null;
            List<string> prefix = [];
            // Each named option is taken once and runtime arguments are capped at 60; a repeat, an
            // unknown flag or a sixty-first argument stops start-up with exit code 1.
            foreach (var extra in args)
            {
                // The slice offsets equal the prefix lengths, so "--data-root=C:\x" yields "C:\x";
                // an empty value is kept as an empty string.
                if (extra.StartsWith("--runtime-executable=", StringComparison.Ordinal) &&
                    candidate == null) candidate = extra[21..];
                else if (extra.StartsWith("--data-root=", StringComparison.Ordinal) &&
                    root == null) root = extra[12..];
                else if (extra.StartsWith("--cloud-origin=", StringComparison.Ordinal) &&
                    origin == null) origin = extra[15..];
                else if (extra.StartsWith("--runtime-argument=", StringComparison.Ordinal) &&
                    prefix.Count < 60) prefix.Add(extra[19..]);
                else throw new ArgumentException(
                    "Unknown, duplicate or excessive desktop launch arguments.");
            }

            // Development keeps its explicit backend binary and data root. The installed launcher
            // omits where working data lives: the head creates and owns the documented per-user
            // location and launches its own executable as the backend.
            string? application = null;

            // Working storage refusals are answered before anything else moves: a previous
            // version's work folder is never deleted, rewritten or merged into. The path is
            // reported, never deleted.
            WorkingStorageRefusal? refusal = null;
            // Any argument at all means a developer launch, so the installed defaults apply only
            // to a bare start.
            if (args.Length == 0)
            {
                candidate = Environment.ProcessPath
                    ?? throw new InvalidOperationException("The installed executable path is unavailable.");
                // The head relaunches its own executable, and this first argument selects the host
                // branch at the top of Main.
                prefix.Add(RuntimeHostRole);
                application = RuntimeHostEntry.InstalledApplicationRoot();
                // Logging starts before the data root is prepared, so a refusal is written to the
                // logs beside the application root.
                AdoptHome(application);
                try
                {
                    root = RuntimeHostEntry.PrepareInstalledDataRoot(RuntimeDiagnostics.Trace);
                }
                catch (Exception storageFailure)
                {
                    // A refusal leaves root null; launch() then prepares the root later, after the
                    // old folder has been kept aside.
                    refusal = LegacyWorkingStorage.Classify(storageFailure, application);
                    RuntimeDiagnostics.Trace(
                        $"working storage refused as {refusal.Kind}: {refusal.Reason} path {refusal.ApplicationRoot}");
                }
            }

            // With a refusal the storage window is shown instead, so missing paths are reported
            // only when nothing else will explain them.
            if (refusal == null && (candidate == null || root == null))
            {
                throw new ArgumentException(
                    "Supply --runtime-executable=<absolute candidate path> and --data-root=<absolute private backend directory>.");
            }

            // Captured for launch(), which decides between the installed and explicit
            // configuration only when it is first called.
            bool installed = args.Length == 0;

            RuntimeProcessLaunch launch()
            {
                // A data root that was refused at start-up is prepared only once the old folder
                // has been kept aside.
                string launching = root ?? RuntimeHostEntry.PrepareInstalledDataRoot(null);
                // The backend root sits inside the home folder, so its parent is where settings
                // and logs are read.
                string home = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(launching))!;
                RuntimeStartupConfiguration resolved = installed
                    ? RuntimeHostEntry.ResolveInstalledStartupConfiguration(home)
                    : origin == null
                        ? RuntimeStartupConfiguration.Unconfigured
                        : new RuntimeStartupConfiguration(origin, null);
                PhoneThrottleOffer? throttles = PhoneThrottleChoices.ResolveOffer(
                    PhoneThrottleChoices.Read(home),
                    LanHostCandidates.Offers,
                    LanHostCandidates.Preferred);
                // The throttle offer is recomputed on every launch and replaces whatever the
                // resolved configuration carried.
                RuntimeStartupConfiguration configuration = new(resolved.CloudOrigin?.AbsoluteUri, throttles);
                AdoptHome(home);
                RuntimeDiagnostics.Trace(
                    $"head starting {typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unversioned"} on {System.Runtime.InteropServices.RuntimeInformation.OSDescription} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}; cloud {configuration.CloudOrigin?.AbsoluteUri ?? "unconfigured"}; backend root {launching}; phone throttles {configuration.PhoneThrottles?.Address ?? "not offered"}");
                return new RuntimeProcessLaunch(
                    candidate!,
                    prefix,
                    launching,
                    startupConfiguration: configuration);
            }

            async Task<string> KeepAsideAsync()
            {
                // Only reachable from a refusal, which is produced only on the installed path
                // where application is set.
                string home = application!;
                // Local date, fixed before the move, names the backup folder.
                DateOnly date = DateOnly.FromDateTime(DateTime.Now);
                string kept = await Task.Run(() =>
                {
                    // The log lives inside the folder being moved, so it must be closed before the
                    // rename and reopened afterwards.
                    DetachDiagnostics();
                    try
                    {
                        return LegacyWorkingStorage.MoveAside(home, date);
                    }
                    finally
                    {
                        // The folder is gone either way after a move; if that failed, the
                        // failure is about the folder that still stands there.
                        AdoptHome(home);
                    }
                });
                RuntimeDiagnostics.Trace("working storage: the previous RenvaTor folder was kept aside at " + kept);
                return kept;
            }

            // A storage the new build cannot use is reported in its own window; the launch
            // delegate prepares the data root only when it is first asked for.
            AppBuilder builder = AppBuilder.Configure(() => new DesktopApplication(
                launch,
                refusal,
                KeepAsideAsync)).UsePlatformDetect().WithInterFont();

            // The application ends the lifetime itself once its own quit path has run.
            return builder.StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception failure)
        {
            // Failures before AdoptHome reach no log file; the console line is then the only
            // record.
            RuntimeDiagnostics.Trace($"head could not start: {failure.GetType().Name}: {failure.Message}");
            Console.Error.WriteLine("RenvaTorDesktop could not start: " + failure.Message);
            return 1;
        }
    }
}

/// <summary>
/// Shown before working storage is ever opened, when the working folder cannot be used. Nothing
/// here deletes, moves or rewrites an earlier version's folder until the person has asked for it
/// in Keep aside.
/// </summary>
public sealed class StartupStorageRefusalWindow : Window
{
    public const string KeepAsideAction = "Keep the old folder aside and start";
    public const string QuitAction = "Quit";

    private readonly Func<Task> keepAside;
    private readonly Action quit;
    private bool resolved;
    private bool working;
    private bool quitRequested;

    public StartupStorageRefusalWindow(
        Runtime.Core.WorkingStorageRefusal refusal,
        Func<Task> keepAside,
        Action quit)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        this.keepAside = keepAside ?? throw new ArgumentNullException(nameof(keepAside));
        this.quit = quit ?? throw new ArgumentNullException(nameof(quit));
        Refusal = refusal;

        // Only a legacy folder offers Keep aside; any other refusal can only be quit and fixed by
        // hand.
        var isLegacy = refusal.Kind == Runtime.Core.WorkingStorageRefusalKind.Identity;
        TitleText = new TextBlock { Classes = { "title" }, Text = isLegacy
            ? "A folder from the previous RenvaTor is in the way"
            : "RenvaTor cannot use its data folder" };
        MessageText = new TextBlock { Classes = { "body" }, Text = isLegacy
            ? $"RenvaTor found the previous version's folder at {refusal.ApplicationRoot}. The new RenvaTor cannot use it, because it was set up for the old program."
            : $"RenvaTor could not use the folder at {refusal.ApplicationRoot}. The reason it gave is: {refusal.Reason}" };
        DetailText = new TextBlock { Classes = { "body" }, Text = isLegacy
            ? "RenvaTor can keep that folder exactly as it is and start with a new, empty one. Nothing inside the old folder is deleted, moved or changed."
            : "Nothing on this computer has been changed. Close RenvaTor, correct the folder, then start RenvaTor again." };
        HintText = new TextBlock { Classes = { "hint" }, Text = isLegacy
            ? "The old folder is renamed to RenvaTor-UE-backup-<date> beside itself. Keep it until the new install has been checked."
            : "The refusal and this message are written to the logs folder beside that path." };
        StatusText = new TextBlock { Classes = { "hint" }, IsVisible = false };

        // Quit is the primary action when it is the only way forward.
        QuitButton = new Button { Content = QuitAction, Classes = { isLegacy ? "ghost" : "primary" } };
        QuitButton.Click += (_, _) => RequestQuit();
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 12
        };
        actions.Children.Add(QuitButton);
        if (isLegacy)
        {
            KeepAsideButton = new Button { Content = KeepAsideAction, Classes = { "primary" } };
            // Discarded task: KeepAsideAsync catches its own failures and reports them in the
            // status line.
            KeepAsideButton.Click += (_, _) => _ = KeepAsideAsync();
            actions.Children.Add(KeepAsideButton);
        }

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(TitleText);
        content.Children.Add(MessageText);
        content.Children.Add(DetailText);
        content.Children.Add(HintText);
        content.Children.Add(StatusText);
        content.Children.Add(actions);
        var card = new Border { Classes = { "card" }, Child = content };

        Title = "RenvaTor";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new Border { Padding = new global::Avalonia.Thickness(24), Child = card };
        Bind(BackgroundProperty, this.GetResourceObservable("RspNavy"));
        // Closing the window before the refusal is resolved counts as a quit, or is refused while
        // the move runs, so the application is never left without a window or a decision. The
        // close that follows a successful move comes after MarkResolved and goes through.
        Closing += (_, e) => { if (resolved) return; if (working) e.Cancel = true; else RequestQuit(); };
    }

    public Runtime.Core.WorkingStorageRefusal Refusal { get; }

    public TextBlock TitleText { get; }

    public TextBlock MessageText { get; }

    public TextBlock DetailText { get; }

    public TextBlock HintText { get; }

    public TextBlock StatusText { get; }

    public Button? KeepAsideButton { get; }

    public Button QuitButton { get; }

    /// <summary>
    /// Marks the refusal as handled, so closing this window afterwards no longer quits.
    /// </summary>
    public void MarkResolved() => resolved = true;

    private void RequestQuit()
    {
        // Quit is ignored while a move runs, after success, and after a first request, so quit()
        // runs at most once.
        if (working || resolved || quitRequested) return;
        quitRequested = true;
        quit();
    }

    private async Task KeepAsideAsync()
    {
        // The flags and controls are touched without locking, so this must run on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (working || resolved) return;
        working = true;
        // Both buttons stay disabled during the move so neither a second move nor a quit can start
        // halfway.
        KeepAsideButton!.IsEnabled = false;
        QuitButton.IsEnabled = false;
        StatusText.IsVisible = true;
        StatusText.Text = "Keeping the old folder aside.";
        try
        {
            await keepAside();
            // Set only after success, so a failure leaves the window able to retry or quit.
            resolved = true;
            StatusText.Text = "The old folder was kept aside. RenvaTor is starting.";
        }
        catch (Exception failure)
        {
            StatusText.Text = $"The old folder could not be kept aside: {failure.Message} Nothing was deleted. Close RenvaTor and move the folder by hand.";
            KeepAsideButton!.IsEnabled = true;
            QuitButton.IsEnabled = true;
        }
        finally
        {
            working = false;
        }
    }
}

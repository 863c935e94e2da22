/*
 * Owns one native desktop window and its backend connection. It builds every screen the shell can
 * open, and it tears them down in order when the user quits. StartAsync runs StartCoreAsync once:
 * that method creates the shared services, registers one factory per main-menu action, attaches
 * the root view model to the window, and then starts the connection and a delayed render probe.
 * RequestQuitAsync runs QuitCoreAsync, which settles startup, closes the account, stops a running
 * drive, closes the windows and disposes everything, collecting any step failures. If cleanup
 * fails after the connection has been disposed, a recovery window leads to
 * AcknowledgeFailedShutdownAsync, which exits with code 1; the public entry points verify they are
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.FirstRun;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace RenvaTor.Desktop;

/// <summary>One owned native desktop application instance.</summary>
public sealed class DesktopApplicationSession
{
    /// <summary>
    /// How long the startup render probe waits before its single measurement, so the window has
    /// been drawing for a while before frames are counted.
    /// </summary>
    internal static readonly TimeSpan RenderProbeSettle = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Exit callback for the host: QuitCoreAsync passes 0 after a completed cleanup, and
    /// AcknowledgeFailedShutdownAsync passes 1 after a failed one.
    /// </summary>
    private readonly Action<int> shutdown;
    /// <summary>
    /// Header strip above the shell that shows startup and cleanup error text; it stays hidden
    /// until ShowFailure fills failureText and makes it visible.
    /// </summary>
    private readonly Border failureStrip;
    private readonly TextBlock failureText = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Cancelled by QuitCoreAsync just before it awaits nodeProbeWork, so a probe still in its
    /// settle delay ends at once instead of holding up cleanup.
    /// </summary>
    private readonly CancellationTokenSource nodeProbeStop = new();
    /// <summary>
    /// Starts as a completed task, so cleanup can always await it, even when startup failed before
    /// the probe was launched.
    /// </summary>
    private Task nodeProbeWork = Task.CompletedTask;
    /// <summary>
    /// Non-null once StartAsync has run. Later StartAsync calls return its task, and QuitCoreAsync
    /// awaits it so teardown never races a half-built session.
    /// </summary>
    private TaskCompletionSource? startup;
    /// <summary>
    /// The quit in flight: while IsClosing, repeated RequestQuitAsync calls return this task.
    /// AcknowledgeFailedShutdownAsync also stores its own completion here.
    /// </summary>
    private TaskCompletionSource<DesktopNavigationResult>? quit;
    /// <summary>
    /// Set only while AcknowledgeFailedShutdownAsync runs, so a reentrant call returns the same
    /// task instead of starting a second exit.
    /// </summary>
    private TaskCompletionSource<DesktopNavigationResult>? acknowledgement;
    /// <summary>
    /// Null until StartCoreAsync builds it. The callbacks handed to surfaces read it with
    /// null-conditional access, so they do nothing before the root exists.
    /// </summary>
    private OwnedRootViewModel? root;
    private DesktopNativeSelectionScope? nativeScope;
    private NativeSessionContextCoordinator? sessionContext;
    private NativeDispatchPlanePublisher? dispatchPlane;
    private NativeCtcPanelCatalog? dispatchPlaneBoard;
    private NativeBriefcaseContext? briefcase;
    private NativeTrackPowerControl? trackPower;
    private NativeDriveRunner? driveRunner;
    /// <summary>
    /// True once the window accepted ownership of the root. From then on the window's drain
    /// disposes the root, and this class must not dispose it a second time.
    /// </summary>
    private bool rootTransferred;
    /// <summary>
    /// Set right after the shutdown callback returns. Together with IsRetired it makes later quit
    /// or acknowledge calls succeed at once without doing anything.
    /// </summary>
    private bool shutdownNotified;
    /// <summary>
    /// Set only after Connection.DisposeAsync completes inside a cleanup attempt. Combined with
    /// cleanupFailed, it switches the recovery window from retrying the close to exiting.
    /// </summary>
    private bool connectionRetired;
    /// <summary>
    /// Set when any cleanup step threw, and never cleared. Once the connection is also retired,
    /// RequestQuitAsync stops retrying and shows the recovery window instead.
    /// </summary>
    private bool cleanupFailed;
    /// <summary>
    /// Raised only inside CloseCleanupFailureWindow, so the recovery window's Closing handler lets
    /// that programmatic close through instead of cancelling it.
    /// </summary>
    private bool allowFailureClose;
    private NativeNodeRenderProbe? renderProbe;
    private readonly FirstRunClickLedger firstRunClicks;
    /// <summary>
    /// A single request object shared by the simulation surface and the root view model.
    /// </summary>
    private readonly SimulationTryItRequest tryIt = new();
    /// <summary>
    /// Shared by every train-placement and train-movement control. Its Navigate delegate is
    /// assigned only after the root view model is built.
    /// </summary>
    private readonly TrainMovementNavigator movementNavigator = new();
    private readonly IPhoneThrottleSettings phoneThrottles;

    public DesktopApplicationSession(RuntimeProcessLaunch launch, Action<int> shutdown)
    {
        // The constructor creates Avalonia controls and binds theme resources, so it must run on
        // the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(launch);
        this.shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
        Window = new RootWindow { Title = "RenvaTorDesktop" };
        failureStrip = new Border { Child = failureText, Padding = new Thickness(12, 8), IsVisible = false };
        // Bound to resource observables instead of fixed brushes, so the strip follows theme
        // changes applied later through the theme provider.
        failureStrip.Bind(Border.BackgroundProperty, Window.GetResourceObservable("RspError"));
        failureText.Bind(TextBlock.ForegroundProperty, Window.GetResourceObservable("RspCream"));
        Window.SetApplicationHeader(failureStrip);
        // Close requests on the main window are routed through RequestQuitAsync, so a user close
        // goes through the full cleanup sequence and can be refused.
        Window.SetApplicationCloseHandler(RequestQuitAsync);
        // If the window does close, OnWindowClosed starts or joins a quit. QuitCoreAsync removes
        // this subscription just before it marks the session retired.
        Window.Closed += OnWindowClosed;
        Connection = new RuntimeConnection(launch);
        phoneThrottles = new NativePhoneThrottleSettings(launch.ApplicationRoot, launch.PhoneThrottles);
        // First-run click counts are kept locally and handed to the account client
        // when it can report them.
        firstRunClicks = new FirstRunClickLedger(launch.ApplicationRoot);
        // Registers the ledger with the shared counter. QuitCoreAsync uninstalls it before the
        // final flush, so no clicks are counted after that flush.
        FirstRunClickCounter.Install(firstRunClicks);
        if (Connection.Account is IFirstRunClicksClient reporter)
        {
            reporter.ReportFirstRunClicks(firstRunClicks);
        }
    }

    /// <summary>
    /// The main shell window, created in the constructor; the session owns it for its whole life.
    /// </summary>
    public RootWindow Window { get; }

    public RuntimeConnection Connection { get; }

    public AboutWindow? About { get; private set; }

    /// <summary>Recovery window shown when closing fails; its button retries closing
    /// or, once the backend has stopped, exits.</summary>
    public Window? CleanupFailureWindow { get; private set; }

    /// <summary>
    /// Controls of the currently open recovery window, kept so ShowCleanupFailure can update its
    /// text and label in place. They are cleared when that window closes.
    /// </summary>
    private TextBlock? recoveryMessage;
    private Button? recoveryAction;

    /// <summary>
    /// Reason code from a RuntimeProcessException, or "desktop_startup_failed" for any other
    /// startup exception; null while startup has not failed.
    /// </summary>
    public string? StartupFailure { get; private set; }

    /// <summary>
    /// Most recent startup, drive-stop, cleanup or exit exception. When a second failure joins the
    /// first, both are wrapped in one AggregateException.
    /// </summary>
    public Exception? LastFailure { get; private set; }

    /// <summary>
    /// True only while a quit or an acknowledgement is running. It is reset in their finally
    /// blocks, so a refused quit can be tried again.
    /// </summary>
    public bool IsClosing { get; private set; }

    /// <summary>
    /// Set once cleanup has finished, or a failed shutdown has been acknowledged; after that,
    /// QuitCoreAsync skips cleanup entirely.
    /// </summary>
    public bool IsRetired { get; private set; }

    public Task StartAsync()
    {
        // StartAsync is idempotent: a second call returns the first call's task, even after that
        // startup failed.
        Dispatcher.UIThread.VerifyAccess();
        if (startup is not null)
        {
            return startup.Task;
        }
        // This check is reached only on the first call, so starting a session that is already
        // closing or retired throws instead of building screens.
        if (IsClosing || IsRetired)
        {
            throw new InvalidOperationException("The desktop application is closing.");
        }
        // Continuations run asynchronously, so code awaiting startup does not run inline inside
        // StartCoreAsync's finally block.
        startup = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The returned task never faults, because StartCoreAsync always completes the source with
        // a result. Callers read StartupFailure and LastFailure to learn whether startup worked.
        _ = StartCoreAsync(startup);
        return startup.Task;
    }

    /// <summary>Creates the account surface the shell shows, wired to this window's
    /// file pickers and navigation.</summary>
    private UserAccountViewModel CreateAccountSurface()
    {
        // Called by the root view model through its accountSurface factory. The window's pickers
        // and the shared track-power control and movement navigator are wired in; the sound hook
        // and the plan check read root and do nothing, or return false, before it exists.
        Dispatcher.UIThread.VerifyAccess();
        return new UserAccountViewModel(
            Connection.Account,
            "RenvaTorDesktop",
            token => PickOrganizationFileAsync(Window, token),
            presenceByHover: true,
            pickPaperworkPdfAsync: (name, token) =>
                PickCrewPaperworkPdfAsync(Window, name, token),
            trackPower: trackPower,
            movements: movementNavigator,
            playSound: () =>
            {
                root?.TryOnLayout();
            },
            pickUploadFileAsync: (name, token) =>
                PickUploadFileAsync(Window, name, token),
            links: new DesktopExternalLinkLauncher(
                Connection.Account.Current.CloudOrigin?.AbsoluteUri ?? "https://www.cloud.example"),
            isPlanCurrent: () => root?.IsHome == true);
    }

    /// <summary>Picks one organization file to open and returns its absolute path;
    /// cancel is null, never a throw.</summary>
    private static async Task<string?> PickOrganizationFileAsync(Window window, CancellationToken cancellationToken)
    {
        // All three pickers check cancellation before the dialog opens and again after it returns.
        // The token itself is not passed to the dialog, so a cancel made while the dialog is open
        // takes effect only once the dialog returns.
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        // A platform without an open picker throws instead of returning null, so callers can tell
        // "unavailable" apart from "user cancelled".
        if (!window.StorageProvider.CanOpen)
        {
            throw new InvalidOperationException("organization_file_picker_unavailable");
        }
        var selected = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open organization file",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("RenvaTor organization file") { Patterns = ["*.rspkg"] },
            ],
        });
        // The finally block disposes every item the dialog returned, including on the cancellation
        // and invalid-path throws.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (selected.Count == 0)
            {
                return null;
            }
            // Only exactly one item that has a local file-system path yields a path. An item
            // without a local path gives null and leads to the throw below, as does a relative
            // path.
            string? path = selected.Count == 1 ? selected[0].TryGetLocalPath() : null;
            return path is not null && Path.IsPathFullyQualified(path)
                ? path
                : throw new InvalidOperationException("organization_import_source_path_invalid");
        }
        finally
        {
            foreach (var item in selected)
            {
                item.Dispose();
            }
        }
    }

    /// <summary>The crew paperwork save dialog (PDF, suggested name, the chosen path
    /// back); cancel is null, never a throw.</summary>
    private static async Task<string?> PickCrewPaperworkPdfAsync(
        Window window,
        string suggestedFileName,
        CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (!window.StorageProvider.CanSave)
        {
            throw new InvalidOperationException("crew_paperwork_picker_unavailable");
        }
        // A null, empty or whitespace-only suggestion falls back to the fixed default name.
        string suggested = string.IsNullOrWhiteSpace(suggestedFileName)
            ? "Crew-paperwork.pdf"
            : suggestedFileName;
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save crew paperwork PDF",
            SuggestedFileName = suggested,
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }],
        });
        // A using on a null file is allowed, so cancel and success share one exit path that
        // releases the storage handle once the path has been read.
        using (file)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (file is null)
            {
                return null;
            }
            var path = file.TryGetLocalPath();
            // Only a fully qualified local path is returned; a storage item with no local path, or
            // a relative one, throws instead of returning null.
            return path is not null && Path.IsPathFullyQualified(path)
                ? path
                : throw new InvalidOperationException("crew_paperwork_output_path_invalid");
        }
    }

    /// <summary>The upload picker: a save dialog whose absolute path is the target
    /// of the layout file to upload. Cancel is null, never a throw.</summary>
    private static async Task<string?> PickUploadFileAsync(
        Window window,
        string suggestedFileName,
        CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (!window.StorageProvider.CanSave)
        {
            throw new InvalidOperationException("organization_return_picker_unavailable");
        }
        // Unlike the PDF picker, the suggested name is passed through unchanged, with no fallback
        // for a blank name.
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the layout file for upload",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "rspkg",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType("RenvaTor layout file") { Patterns = ["*.rspkg"] },
            ],
        });
        // The same pattern as the PDF picker: cancellation gives null, and an unusable path throws
        // with this picker's own reason code.
        using (file)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (file is null)
            {
                return null;
            }
            var path = file.TryGetLocalPath();
            return path is not null && Path.IsPathFullyQualified(path)
                ? path
                : throw new InvalidOperationException("organization_return_target_invalid");
        }
    }

    /// <summary>Opens the account surface and signs the current account out.</summary>
    private Task SignOutAccountAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Does nothing while closing, once retired, or before the root view model exists, and
        // returns an already completed task.
        if (IsClosing || IsRetired || root is not { } current)
        {
            return Task.CompletedTask;
        }
        // The account surface is opened first, and sign-out is then started on the root's account
        // view model with no cancellation.
        current.OpenAccount();
        // Null only for a shell that never installed the authenticated account.
        return current.Account?.SignOutAsync(CancellationToken.None) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Builds the services, screens and root view, attaches the root to the window,
    /// then starts the backend connection and the render probe. On failure the error
    /// is shown and everything not yet handed to the window is disposed.
    /// </summary>
    private async Task StartCoreAsync(TaskCompletionSource completion)
    {
        // Declared outside the try block, so the catch can dispose them when a failure happens
        // before the root view model has taken them over.
        MainMenuViewModel? mainMenu = null;
        EngineStatusPresentation? engines = null;
        try
        {
            // Stored in a field, not a local, because QuitCoreAsync disposes it; sessionContext,
            // dispatchPlane, briefcase and driveRunner are kept as fields for the same reason.
            nativeScope = new DesktopNativeSelectionScope(Connection.Simulation);
            // One track power control shared by every surface that switches power.
            trackPower = new NativeTrackPowerControl(Connection.Account);
            var hardwareCatalog = new NativeHardwareConnectionCatalog(Connection.Account);
            var layoutCatalog = new NativeLayoutCatalog(Connection.Account);
            var preflight = new NativePreflightCheckService(
                Connection.Reachability, Connection.Account, nativeScope, hardwareCatalog);
            var hardwareDetection = new NativeHardwareDetectionClient(Connection.Account, null, null, TimeProvider.System);
            var hardwareLearner = new NativeHardwareLearnerClient(Connection.Account);
            var hardwareLearnStore = new NativeHardwareLearnPersistenceClient(Connection.Account, nativeScope);
            var rosterCatalog = new NativePackageRosterCatalog(Connection.Account, nativeScope);
            var theme = new InterfaceThemeProvider(new ApplicationThemeResourceSink());
            var crt = new CrtSettingsProvider();
            // One user-settings catalog shared by every page that reads preferences.
            var preferences = new NativeUserPreferencesCatalog(Connection.Account);
            var display = new ViewerDisplayPreferences(preferences);
            // The palette is pushed at once, and the member's saved interface preferences each time the
            // account signs in (the edge from signed out only), so the theme holds before Settings is ever opened.
            theme.Apply(theme.Current);
            var signedIn = false;
            // Posted to the UI thread because Changed can be raised elsewhere; the posted lambda
            // is async so the preference fetch can be awaited before Apply.
            Connection.Account.Changed += (_, _) => Dispatcher.UIThread.Post(async () =>
            {
                // The assignment inside the comparison stores the new state while comparing it
                // with the old one. Old false and new true passes and applies the saved interface.
                // Old true and new true returns because nothing changed. Old true and new false
                // returns because the edge is toward signed out.
                if (signedIn == (signedIn = Connection.Account.Current.Snapshot.OperatesLocally()) || !signedIn) return;
                theme.Apply(await preferences.GetInterfaceAsync());
            });
            var opsReadiness = new NativeOpsReadinessCatalog(Connection.Account);
            var fleetRoster = new NativeRosterCatalog(Connection.Account);
            var layoutRoster = new NativeLayoutRosterCatalog(Connection.Account);
            var backshop = new NativeBackshopFieldReadClient(Connection.Account);
            // A single profile choice shared by the session context, the resume-session surface
            // and the ops-session surface.
            var sessionProfile = new NativeSessionProfileChoice();
            sessionContext = new NativeSessionContextCoordinator(Connection.Simulation, profileChoice: sessionProfile);
            // Only a backend that serves the native dispatch plane gets a publisher.
            if (Connection.Account is INativeDispatchPlaneClient plane)
            {
                dispatchPlaneBoard = new NativeCtcPanelCatalog(Connection.Simulation, Connection.Account);
                dispatchPlane = new NativeDispatchPlanePublisher(sessionContext, dispatchPlaneBoard, plane);
            }
            var sessionCatalog = new NativeSessionCatalog(Connection.Account);
            briefcase = new NativeBriefcaseContext(Connection.Simulation);
            // Role panel catalogs for every role, wrapped with the briefcase context. Their role
            // keys also drive the RolePanels routes added after the fixed registrations.
            var roleCatalogs = new PlaneAwareRolePanelCatalogResolver(
                NativeRolePanelCatalogResolver.ForAllRoles(Connection.Account), briefcase);
            var throttles = new NativeThrottleService(Connection.Account, sessionContext);
            // This starter is shared by the drive runner and the drive surface's CTC panel. The
            // dispatcher surface builds its own starter with false as the last argument.
            var driveScreenStarter = new NativeCtcDriveStarter(
                Connection.Simulation,
                Connection.Account,
                trackPower,
                true);
            driveRunner = new NativeDriveRunner(
                Connection.Simulation,
                Connection.Account,
                driveScreenStarter,
                new NativeHardwareConnectionRuntime(Connection.Account),
                style: nativeScope);
            // A local copy captured by the drive surface factory, which does not depend on the
            // field later.
            var runner = driveRunner;
            var driveControl = new NativeDriveControl(Connection.Simulation, Connection.Account);
            // A backend without node-capability support fails startup here, before the window is
            // shown, and goes through the ordinary startup-failure path.
            if (Connection.Account is not INodeCapabilityClient nodeClient)
            {
                throw new InvalidOperationException("The backend connection has no node capability client.");
            }
            // Kept in the field and in a local: the local is what the capability service and the
            // startup probe task capture.
            var renderProbe = this.renderProbe = new NativeNodeRenderProbe(Window);
            var nodeCapability = new NativeNodeCapabilityService(nodeClient, renderProbe.MeasureAsync);
            // Each registration pairs a menu action with a surface id and a factory that runs when
            // that action is navigated to. Factories build fresh per-screen objects on each call
            // and reuse the shared services created above; the null-forgiving nativeScope is
            // already assigned by this point.
            var registrations = new List<DesktopSurfaceRegistration>
            {
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenDrive),
                    "native-drive",
                    _ =>
                    {
                        // One live panel catalog is shared between the drive surface and the CTC
                        // panel it creates, so both see the same panel state.
                        var liveCatalog = new NativeCtcPanelCatalog(Connection.Simulation, Connection.Account);
                        return Task.FromResult<IDesktopSurfaceLease>(new DriveSurface(
                            runner,
                            driveControl,
                            () => new CtcPanelViewModel(
                                liveCatalog,
                                new NativeLayoutEditorCatalog(Connection.Account),
                                nativeScope!,
                                trainPlacement: new NativeTrainPlacementControl(
                                    Connection.Account, nativeScope!, movementNavigator),
                                driveStarter: driveScreenStarter,
                                display: display),
                            nativeScope!,
                            destination => root?.OpenFromDriveAsync(destination) ?? Task.CompletedTask,
                            liveCatalog));
                    }),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenSimulation),
                    "native-simulation",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new SimulationSessionSurface(
                        Connection.Simulation,
                        (name, token) => PickCrewPaperworkPdfAsync(Window, name, token),
                        () => root?.OpenPhysicalSession(),
                        new NativeTrainPlacementControl(Connection.Account, nativeScope!, movementNavigator),
                        tryIt: tryIt,
                        display: display))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenResumeSession),
                    "native-resume-session",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new ResumeSessionSurface(
                        sessionCatalog,
                        layoutCatalog,
                        sessionContext,
                        layoutCatalog,
                        () => root?.NavigateSettledAsync(
                                  new MainMenuActionRequest(MainMenuAction.OpenSimulation))
                            ?? Task.FromResult(DesktopNavigationResult.Refused("The workspace is closing.")),
                        sessionProfile))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenHardwareSetup),
                    "native-hardware-setup",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new HardwareSetupSurface(
                        hardwareCatalog,
                        nativeScope!,
                        preflight,
                        hardwareDetection,
                        hardwareLearner,
                        hardwareLearnStore,
                        rosterCatalog,
                        openDiscoveredHardware: () => root?.OpenDiscoveredHardware(),
                        openConnectionControls: () => root?.OpenHardwareConnections(),
                        connectionRuntime: new NativeHardwareConnectionRuntime(Connection.Account),
                        microNodes: new NativeMicroNodeStatusService(Connection.Account)))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenLayoutLibrary),
                    "native-layout-library",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new LayoutLibrarySurface(
                        layoutCatalog,
                        nativeScope!,
                        openLayoutEditor: () => root?.Navigation.NavigateAsync(
                            new MainMenuActionRequest(MainMenuAction.OpenLayoutEditor)),
                        openHardwareSetup: () => root?.Navigation.NavigateAsync(
                            new MainMenuActionRequest(MainMenuAction.OpenHardwareSetup)),
                        openLayoutSetup: () =>
                            root?.OpenAccount(AccountPage.ManageLayouts)))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenLayoutEditor),
                    "native-layout-editor",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new LayoutEditorSurface(
                        layoutCatalog,
                        new NativeLayoutEditorCatalog(Connection.Account),
                        new NativeElementPaletteCatalog(Connection.Account),
                        new NativeLayoutEditorWriter(
                            Connection.Account,
                            hardwareCatalog,
                            nativeScope!,
                            sessionContext),
                        nativeScope!,
                        EditorMode.LayoutEditor,
                        new NativeLayoutSessionLock(
                            Connection.Account,
                            new NativeOpsSessionCatalog(Connection.Account),
                            sessionContext),
                        editNotice: () => root?.EditNotice,
                        run: () =>
                            root?.RunFromEditAsync() ?? Task.CompletedTask,
                        display: display))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenPanelEditor),
                    "native-panel-editor",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new LayoutEditorSurface(
                        layoutCatalog,
                        new NativeLayoutEditorCatalog(Connection.Account),
                        new NativeElementPaletteCatalog(Connection.Account),
                        new NativeLayoutEditorWriter(
                            Connection.Account,
                            hardwareCatalog,
                            nativeScope!,
                            sessionContext),
                        nativeScope!,
                        EditorMode.PanelEditor,
                        new NativeLayoutSessionLock(
                            Connection.Account,
                            new NativeOpsSessionCatalog(Connection.Account),
                            sessionContext),
                        display: display))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenCtcDispatcher),
                    "native-ctc-dispatcher",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new CtcDispatcherSurface(
                        new NativeCtcPanelCatalog(Connection.Simulation, Connection.Account),
                        new NativeLayoutEditorCatalog(Connection.Account),
                        nativeScope!,
                        new NativeTrainPlacementControl(
                            Connection.Account, nativeScope!, movementNavigator),
                        new NativeCtcDriveStarter(
                            Connection.Simulation,
                            Connection.Account,
                            trackPower,
                            false),
                        openDriveNextStep: OpenDriveNextStep,
                        display: display))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenNodeCapability),
                    "native-node-capability",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new NodeCapabilitySurface(nodeCapability))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenLayoutHealth),
                    "native-layout-health",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new LayoutHealthSurface(
                        new NativeTrainMovementControl(Connection.Account, nativeScope!, movementNavigator),
                        new NativeLocoNetConnectionInventory(Connection.Account)))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenSettings),
                    "native-settings",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new SettingsSurface(
                        preferences,
                        theme,
                        crt,
                        Connection.Projection,
                        null,
                        phoneThrottles,
                        new NativeFirstRunDiagnostics(Connection.Account, firstRunClicks, null),
                        display))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenOpsReadiness),
                    "native-ops-readiness",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new OpsReadinessSurface(
                        opsReadiness,
                        nativeScope!,
                        new DesktopExternalLinkLauncher(
                            Connection.Account.Current.CloudOrigin?.AbsoluteUri ?? "https://www.cloud.example"),
                        action => root?.Navigation.NavigateAsync(new MainMenuActionRequest(action))))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenRoster),
                    "native-roster",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new RosterSurface(layoutRoster))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenInventory),
                    "native-inventory",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new InventorySurface(fleetRoster))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenBackshop),
                    "native-backshop-today",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new BackshopTodaySurface(backshop))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenCrewManagement),
                    "native-crew-management",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new CrewManagementSurface(
                        new NativeCrewCatalog(Connection.Account),
                        sessionContext,
                        new NativeEngineSessionClient(Connection.Account),
                        throttles,
                        new NativePairingIssuer(Connection.Account),
                        new NativeTrainMovementControl(
                            Connection.Account, nativeScope!, movementNavigator)))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenMelraren),
                    "native-melraren",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new MelrarenSurface(
                        new NativeMelrarenClient(Connection.Account),
                        briefcase,
                        nativeScope!))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenOpsSessions),
                    "native-ops-sessions",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new OpsSessionPanelSurface(
                        new NativeOpsSessionCatalog(Connection.Account),
                        nativeScope!,
                        sessionContext,
                        opsReadiness,
                        realtimeFactory: NativeOpsRealtimePlane.IsConfigured(Connection.Account)
                            ? () => NativeOpsRealtimePlane.CreateJoinPlane(Connection.Account)
                            : null,
                        editorCatalog: new NativeLayoutEditorCatalog(Connection.Account),
                        localState: new NativeCtcPanelCatalog(Connection.Simulation, Connection.Account),
                        sessionProfile: sessionProfile,
                        trainPlacement: new NativeTrainPlacementControl(
                            Connection.Account, nativeScope!, movementNavigator),
                        display: display))),
                // The engineer's and the yardmaster's own screens stand beside the role panels, under
                // their crew role's key.
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenRolePanel, "engineer"),
                    "native-engineer-cab",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new EngineerCabSurface(
                        new NativeHardwareTelemetryService(
                            Connection.Account, nativeScope!, new NativeHardwareConnectionRuntime(Connection.Account), throttles),
                        throttles,
                        movement: new NativeTrainMovementControl(
                            Connection.Account, nativeScope!, movementNavigator)))),
                new(
                    new MainMenuActionRequest(MainMenuAction.OpenRolePanel, "yardmaster"),
                    "native-yardmaster",
                    _ => Task.FromResult<IDesktopSurfaceLease>(new YardmasterSurface(
                        new NativeYardmasterCatalog(Connection.Simulation),
                        new NativeCtcPanelCatalog(Connection.Simulation, Connection.Account),
                        new NativeLayoutEditorCatalog(Connection.Account),
                        nativeScope!,
                        display))),
            };
            // Every role the backend serves gets its own panel route.
            registrations.AddRange(RolePanels(roleCatalogs, nativeScope));
            // One descriptor table feeds both the main-menu entries and window routing.
            var surfaceCatalog = new DesktopSurfaceCatalog(registrations);
            mainMenu = new MainMenuViewModel(
                nativeScope,
                opsReadiness: opsReadiness,
                briefcase: briefcase,
                actions: surfaceCatalog.Actions,
                sessionContext: sessionContext);
            var reachability = Connection.Reachability;
            // Engine status updates are posted to the UI thread through the tracked dispatcher.
            engines = new EngineStatusPresentation(
                reachability,
                UiDispatch.PostTracked);
            // The root view model receives callbacks into this session (About, sign-out, the
            // account surface factory) and the shared drive runner, tryIt request and theme
            // providers.
            root = new OwnedRootViewModel(
                mainMenu,
                surfaceCatalog,
                nativeScope,
                engines,
                new PlatformInfo(),
                themeProvider: theme,
                crtSettingsProvider: crt,
                showAbout: ShowAbout,
                account: Connection.Account,
                signOutAccount: SignOutAccountAsync,
                accountSurface: CreateAccountSurface,
                systemCheck: () => new HardwareChecklistViewModel(preflight),
                tryIt: tryIt,
                driveRunner: driveRunner,
                style: nativeScope);
            // Wired only once the root view model exists. NavigateForTrainMovement still checks
            // root and IsClosing on every call.
            movementNavigator.Navigate = NavigateForTrainMovement;

            // The window is shown before the root is attached, so a failure below still leaves a
            // visible window that shows the failure strip.
            Window.Show();
            RootAttachmentResult attached = await Window.AttachRootAsync(root, CancellationToken.None);
            // Ownership is recorded before success is checked, because the window may accept the
            // root and still report a failure. The catch must then leave the root's disposal to
            // the window.
            rootTransferred = attached.OwnershipAccepted;
            if (!attached.Success)
            {
                throw new InvalidOperationException(attached.Failure);
            }
            // A quit that began during the attach skips the backend start entirely. The startup
            // task is completed so QuitCoreAsync, which awaits it, can go on.
            if (IsClosing)
            {
                completion.TrySetResult();
                return;
            }

            // The backend connection starts only after the root is attached, and the render probe
            // only after the connection has started.
            await Connection.StartAsync();
            // The probe task is stored so cleanup can cancel it and await its end.
            nodeProbeWork = MeasureRenderAtStartupAsync(nodeClient, renderProbe, nodeProbeStop.Token);
        }
        catch (Exception exception)
        {
            LastFailure = exception;
            // For example, a RuntimeProcessException carries its own Reason code, which appears in
            // the banner; any other exception is reported as "desktop_startup_failed".
            StartupFailure = exception is RuntimeProcessException processFailure
                ? processFailure.Reason
                : "desktop_startup_failed";
            ShowFailure($"The backend could not start. Close RenvaTorDesktop and try again. Details: {StartupFailure}");
            // Only objects the window did not take over are disposed here. An existing root is
            // disposed as a whole; without one, the menu and engine presentations are disposed and
            // then drained directly.
            if (!rootTransferred)
            {
                try
                {
                    if (root is not null)
                    {
                        await root.DisposeAsync();
                    }
                    else
                    {
                        mainMenu?.Dispose();
                        engines?.Dispose();
                        await Task.WhenAll(
                            mainMenu?.DrainAsync() ?? Task.CompletedTask,
                            engines?.DrainAsync() ?? Task.CompletedTask);
                    }
                }
                catch (Exception cleanupException)
                {
                    // A cleanup failure is kept together with the original startup failure instead
                    // of replacing it.
                    LastFailure = new AggregateException(exception, cleanupException);
                }
                // The dispatch plane publisher is disposed before the panel board and the session
                // context it was built from.
                if (dispatchPlane is not null)
                {
                    await dispatchPlane.DisposeAsync();
                }
                dispatchPlaneBoard?.Dispose();
                if (sessionContext is not null)
                {
                    await sessionContext.DisposeAsync();
                }
                briefcase?.Dispose();
                nativeScope?.Dispose();
            }
        }
        finally
        {
            // Always reached, so startup.Task completes on success, failure or an early quit.
            completion.TrySetResult();
        }
    }

    /// <summary>Measures the render lane once after a settle delay and reports the
    /// result to the backend.</summary>
    private static async Task MeasureRenderAtStartupAsync(
        INodeCapabilityClient client,
        NativeNodeRenderProbe probe,
        CancellationToken cancellationToken)
    {
        // Let the render pipeline run a while before measuring.
        try
        {
            // ConfigureAwait(false) lets the continuations after the delay run off the UI thread.
            await Task.Delay(RenderProbeSettle, cancellationToken).ConfigureAwait(false);
            var report = await probe.MeasureAsync(cancellationToken).ConfigureAwait(false);
            var receipt = await client.ReportNodeRenderAsync(report, cancellationToken).ConfigureAwait(false);
            // Frames per second are printed with no decimals in the invariant culture, so 59.6
            // shows as "60"; a missing rate or backend prints "-".
            RuntimeDiagnostics.Trace(receipt.Accepted
                ? $"node render measured: {report.FramesPerSecond?.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} frames/s {report.Backend ?? "-"} {report.Reason}"
                : $"node render report refused: {receipt.Reason ?? "-"}");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Session teardown cancels; nothing to report.
        }
        catch (Exception exception)
        {
            RuntimeDiagnostics.Trace($"node render probe at startup failed: {exception.GetType().Name}");
        }
    }

    public void ShowAbout()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Ignored while closing, after retirement, or while the main window is hidden, so no About
        // window can outlive the shell.
        if (IsClosing || IsRetired || !Window.IsVisible)
        {
            return;
        }
        // At most one About window: a second request activates the open one.
        if (About is { } existing)
        {
            existing.Activate();
            return;
        }
        var window = new AboutWindow();
        // Subscribed before Show, so a close that happens at any point clears About.
        window.Closed += OnAboutClosed;
        About = window;
        try
        {
            // Shown as owned by the main window.
            window.Show(Window);
        }
        catch
        {
            // If Show throws, the subscription and the About reference are undone before
            // rethrowing, so a later request creates a fresh window.
            window.Closed -= OnAboutClosed;
            About = null;
            window.Close();
            throw;
        }
    }

    private void OnAboutClosed(object? sender, EventArgs args)
    {
        if (sender is AboutWindow window)
        {
            window.Closed -= OnAboutClosed;
        }
        // Clears About only when the closing window is the current one, so a late Closed event
        // from an older window cannot drop a newer one.
        if (ReferenceEquals(About, sender))
        {
            About = null;
        }
    }

    public Task<DesktopNavigationResult> RequestQuitAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Once exit has been signalled, further requests, such as the window's own Closed event,
        // succeed at once.
        if (IsRetired && shutdownNotified)
        {
            return Task.FromResult(DesktopNavigationResult.Accepted);
        }
        if (IsClosing)
        {
            // A repeated request while closing waits for the one already running.
            return quit!.Task;
        }
        // Cleanup failed after the backend was already disposed, so retrying cannot help. The
        // recovery window is shown, and its Exit button leads to AcknowledgeFailedShutdownAsync.
        if (cleanupFailed && connectionRetired)
        {
            ShowCleanupFailure();
            return Task.FromResult(DesktopNavigationResult.Refused(
                "Review the closing error before exiting."));
        }
        // IsClosing is set before QuitCoreAsync starts, so any reentrant request made during its
        // first synchronous steps joins this quit.
        IsClosing = true;
        quit = new TaskCompletionSource<DesktopNavigationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = QuitCoreAsync(quit);
        return quit.Task;
    }

    private async Task QuitCoreAsync(TaskCompletionSource<DesktopNavigationResult> completion)
    {
        // Starts as a refusal, so every early return reports that the quit did not complete.
        var result = DesktopNavigationResult.Refused("Application cleanup did not complete.");
        try
        {
            // A session already retired by an earlier attempt, whose last step was refused, skips
            // straight to closing the recovery window and exiting.
            if (!IsRetired)
            {
                // A startup still in progress is stopped, then awaited to settle.
                if (startup is not null && !startup.Task.IsCompleted)
                {
                    await Connection.StopAsync();
                }
                if (startup is not null)
                {
                    // Never throws, because StartCoreAsync always completes this source with a
                    // result.
                    await startup.Task;
                }
                if (root is { } settledRoot)
                {
                    // A refused account close ends the quit with that refusal before anything is
                    // stopped or disposed.
                    result = await settledRoot.CloseAccountAsync();
                    if (!result.Success)
                    {
                        return;
                    }
                }
                // A drive that is starting or running is stopped first. A stop failure is recorded
                // but does not block the quit.
                if (driveRunner is { } stoppedDrive
                    && stoppedDrive.State is DriveRunState.Starting or DriveRunState.Running)
                {
                    // A running drive is stopped before the window goes away.
                    try
                    {
                        await stoppedDrive.StopAsync();
                    }
                    catch (Exception driveStopException)
                    {
                        LastFailure = driveStopException;
                    }
                }
                if (About is { } about)
                {
                    about.Close();
                    // If About is still set after Close, its Closed handler did not run, meaning
                    // the close was held up, so the quit is refused with the window still up.
                    if (ReferenceEquals(About, about))
                    {
                        result = DesktopNavigationResult.Refused("The About window is still open.");
                        return;
                    }
                }
                // The main window's own close can be refused. If it is refused while the window is
                // already hidden, the recovery window is shown so the user still has a way to
                // retry.
                result = await Window.RequestCloseAsync();
                if (!result.Success)
                {
                    if (!Window.IsVisible)
                    {
                        ShowCleanupFailure();
                    }
                    return;
                }
                // Each step runs even when earlier ones failed; their exceptions are collected and
                // thrown together at the end.
                var failures = new List<Exception>();
                async Task StepAsync(Func<Task> operation)
                {
                    try { await operation(); }
                    catch (Exception exception) { failures.Add(exception); }
                }
                // The root is disposed here only when the window never took ownership of it;
                // otherwise the window's drain covers it.
                if (!rootTransferred && root is not null)
                {
                    await StepAsync(() => root.DisposeAsync().AsTask());
                }
                await StepAsync(() => Window.DrainAsync(CancellationToken.None));
                if (dispatchPlane is { } dispatchPlaneHeld)
                {
                    await StepAsync(() => dispatchPlaneHeld.DisposeAsync().AsTask());
                }
                dispatchPlaneBoard?.Dispose();
                if (sessionContext is { } sessionContextHeld)
                {
                    await StepAsync(() => sessionContextHeld.DisposeAsync().AsTask());
                }
                briefcase?.Dispose();
                nativeScope?.Dispose();
                // Cancelled before awaiting, so a probe still in its settle delay ends at once;
                // the probe swallows its own cancellation.
                nodeProbeStop.Cancel();
                await StepAsync(() => nodeProbeWork);
                // connectionRetired is set only when the dispose completes without throwing; a
                // failed dispose leaves a later quit free to try the whole sequence again.
                await StepAsync(async () =>
                {
                    await Connection.DisposeAsync();
                    connectionRetired = true;
                });
                // Unsubscribed first, then the final counts are flushed.
                await StepAsync(() =>
                {
                    FirstRunClickCounter.Uninstall(firstRunClicks);
                    return firstRunClicks.FlushAsync();
                });
                // Any failed step throws into the catch below with IsRetired still false. A later
                // quit then reruns cleanup, unless the connection was already retired, in which
                // case RequestQuitAsync shows the recovery window.
                if (failures.Count != 0)
                {
                    cleanupFailed = true;
                    throw new AggregateException("Desktop application cleanup failed.", failures);
                }
                // Unsubscribed before retiring, so the main window's later Closed event does not
                // start another quit.
                Window.Closed -= OnWindowClosed;
                IsRetired = true;
            }
            // A recovery window left open must close before exit. If it will not close, IsRetired
            // is already true, so the next request skips cleanup and tries only this step again.
            if (!CloseCleanupFailureWindow())
            {
                result = DesktopNavigationResult.Refused("The closing error window is still open.");
                return;
            }
            // Exit code 0 marks a completed cleanup.
            shutdown(0);
            shutdownNotified = true;
            result = DesktopNavigationResult.Accepted;
        }
        catch (Exception exception)
        {
            // The failure goes to the in-window strip and, by exception type name only, to
            // standard error; the refusal text is returned to the caller.
            LastFailure = exception;
            result = DesktopNavigationResult.Refused(
                "Application cleanup failed. Review the closing error.");
            ShowFailure(result.Refusal!);
            // With the main window gone, the recovery window is the only way forward.
            if (!Window.IsVisible)
            {
                ShowCleanupFailure();
            }
            Console.Error.WriteLine($"RenvaTorDesktop application cleanup failed: {exception.GetType().Name}");
        }
        finally
        {
            // Reset on every path, so a refused or failed quit can be requested again.
            IsClosing = false;
            completion.TrySetResult(result);
        }
    }

    private void OnWindowClosed(object? sender, EventArgs args)
    {
        // When the window closes during QuitCoreAsync's RequestCloseAsync, IsClosing is true, so
        // this call just returns the quit already running.
        _ = RequestQuitAsync();
    }

    private void ShowFailure(string message)
    {
        // Reused for startup and cleanup failures; each call replaces the previous message.
        failureText.Text = message;
        failureStrip.IsVisible = true;
    }

    private void ShowCleanupFailure()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Two modes. While cleanup can still be retried, the button retries the quit. Once cleanup
        // failed after the backend was disposed, the button exits instead.
        bool acknowledge = cleanupFailed && connectionRetired;
        string text = acknowledge
            ? "RenvaTorDesktop encountered an error while closing. The backend has stopped. Exit and restart RenvaTorDesktop."
            : "RenvaTorDesktop could not finish closing. Some work still needs attention. Retry closing to finish cleanup.";
        string label = acknowledge ? "Exit" : "Retry closing";
        // A recovery window left open from an earlier failure is refreshed in place.
        if (CleanupFailureWindow is { } existing)
        {
            recoveryMessage!.Text = text;
            recoveryAction!.Content = label;
            existing.Activate();
            return;
        }
        var message = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        };
        recoveryMessage = message;
        var action = new Button { Content = label };
        recoveryAction = action;
        var recovery = new Window
        {
            Title = "RenvaTorDesktop closing error",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = { message, action } },
        };
        // Colors come from the main window's theme resources, so the recovery window matches the
        // palette currently applied.
        recovery.Bind(TemplatedControl.BackgroundProperty, Window.GetResourceObservable("RspNavy"));
        message.Bind(TextBlock.ForegroundProperty, Window.GetResourceObservable("RspCream"));
        // The action is chosen at click time, because the two flags can change while the window
        // stays open, for example when a retry fails after the backend has been disposed.
        action.Click += async (_, _) =>
        {
            if (cleanupFailed && connectionRetired)
            {
                await AcknowledgeFailedShutdownAsync();
            }
            else
            {
                await RequestQuitAsync();
            }
        };
        // User closes are cancelled and turned into the same action as the button. It is posted so
        // the quit or exit runs after the Closing event has returned.
        recovery.Closing += (_, closing) =>
        {
            if (allowFailureClose)
            {
                return;
            }
            closing.Cancel = true;
            Dispatcher.UIThread.Post(() =>
            {
                _ = cleanupFailed && connectionRetired
                    ? AcknowledgeFailedShutdownAsync()
                    : RequestQuitAsync();
            });
        };
        recovery.Closed += (_, _) =>
        {
            // Cleared only when this window is still the current one, so a stale Closed event
            // cannot drop a newer recovery window.
            if (ReferenceEquals(CleanupFailureWindow, recovery))
            {
                CleanupFailureWindow = null;
                recoveryMessage = null;
                recoveryAction = null;
            }
        };
        // Stored before Show, so a Closed event raised during Show finds it. If Show throws, the
        // property is reset before rethrowing.
        CleanupFailureWindow = recovery;
        try
        {
            recovery.Show();
        }
        catch
        {
            CleanupFailureWindow = null;
            throw;
        }
    }

    public Task<DesktopNavigationResult> AcknowledgeFailedShutdownAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Once exit has been signalled, further acknowledgements succeed at once.
        if (IsRetired && shutdownNotified)
        {
            return Task.FromResult(DesktopNavigationResult.Accepted);
        }
        if (acknowledgement is { } active)
        {
            return active.Task;
        }
        // Refused unless cleanup failed after the backend was disposed and no quit is running; a
        // retry is still possible then, so the recovery window must not exit yet.
        if (IsClosing || !cleanupFailed || !connectionRetired)
        {
            return Task.FromResult(DesktopNavigationResult.Refused(
                "Application cleanup has not settled."));
        }
        // The completion is also stored in quit, so a RequestQuitAsync call made while this runs,
        // with IsClosing set, returns this same task.
        var completion = new TaskCompletionSource<DesktopNavigationResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        acknowledgement = completion;
        quit = completion;
        IsClosing = true;
        var result = DesktopNavigationResult.Refused("The closing error window is still open.");
        try
        {
            // Exit happens only when the recovery window actually closes; otherwise the result
            // stays a refusal.
            if (CloseCleanupFailureWindow())
            {
                Window.Closed -= OnWindowClosed;
                IsRetired = true;
                // Exit code 1 marks a shutdown whose cleanup failed.
                shutdown(1);
                shutdownNotified = true;
                result = DesktopNavigationResult.Accepted;
            }
        }
        catch (Exception exception)
        {
            // The earlier failure is kept beside the new one; when there was none, the new
            // exception fills both places.
            LastFailure = new AggregateException(LastFailure ?? exception, exception);
            ShowCleanupFailure();
            result = DesktopNavigationResult.Refused(
                "RenvaTorDesktop could not exit.");
        }
        finally
        {
            IsClosing = false;
            // Cleared on every path, so a refused acknowledgement can be made again from the
            // recovery window.
            acknowledgement = null;
            completion.TrySetResult(result);
        }
        return completion.Task;
    }

    private bool CloseCleanupFailureWindow()
    {
        // The recovery window refuses user closes; this programmatic close is let through.
        try
        {
            allowFailureClose = true;
            CleanupFailureWindow?.Close();
            // Returns true when no recovery window is open, or when it closed; its Closed handler
            // clears the property. A window whose close is held up stays set, and the result is
            // false.
            return CleanupFailureWindow is null;
        }
        finally
        {
            allowFailureClose = false;
        }
    }

    /// <summary>Turns the backend's role keys into role panel routes.</summary>
    private static IEnumerable<DesktopSurfaceRegistration> RolePanels(
        IRolePanelCatalogResolver resolver,
        DesktopNativeSelectionScope scope)
    {
        // One route per role key. For example, key "cfo" gets the surface id
        // "native-role-panel-cfo" and the title "Finance Panel"; all share the one resolver and
        // scope.
        return resolver.RoleKeys.Select(roleKey => new DesktopSurfaceRegistration(
            new MainMenuActionRequest(MainMenuAction.OpenRolePanel, roleKey),
            "native-role-panel-" + roleKey,
            _ => Task.FromResult<IDesktopSurfaceLease>(new RolePanelSurface(
                roleKey,
                RoleDisplayName(roleKey),
                resolver,
                scope))));
    }

    /// <summary>
    /// Only the four listed keys get their own titles; any other key is titled "Panel".
    /// </summary>
    private static string RoleDisplayName(string roleKey) => roleKey switch
    {
        "ceo" => "Executive Panel",
        "cfo" => "Finance Panel",
        "vp-mechanical" => "Mechanical Panel",
        "vp-engineering" => "Engineering Panel",
        _ => "Panel",
    };

    /// <summary>Routes a train-movement link token to a screen. Returns false for an
    /// unknown token or while the session is closing.</summary>
    private bool NavigateForTrainMovement(string token)
    {
        // The root is captured once. The local function Menu reads it, but only after the null and
        // closing check below has passed.
        var current = root;
        bool Menu(MainMenuAction action)
        {
            // An open account surface is closed before moving to the screen.
            if (current.IsAccountOpen && current.CloseAccountCommand.CanExecute(null))
            {
                current.CloseAccountCommand.Execute(null);
            }
            // Navigation is started but not awaited, so true means the request was issued, not
            // that the screen opened.
            _ = current.Navigation.NavigateAsync(new MainMenuActionRequest(action));
            return true;
        }
        if (current is null || IsClosing)
        {
            return false;
        }
        switch (token)
        {
            // The hardware-connections and run-page tokens open those views directly on the root;
            // the other known tokens go through the main menu.
            case "open_hardware_connections":
                current.OpenHardwareConnections();
                return true;
            case "open_run_page":
                current.OpenPhysicalSession();
                return true;
            case "open_simulation":
                return Menu(MainMenuAction.OpenSimulation);
            case "open_crew_management":
                return Menu(MainMenuAction.OpenCrewManagement);
            case "open_ctc_panel":
                return Menu(MainMenuAction.OpenCtcDispatcher);
            default:
                return false;
        }
    }

    /// <summary>Follows a next-step hint from the dispatcher board.</summary>
    private void OpenDriveNextStep(CtcDriveNextStep next)
    {
        if (root is not { } current || IsClosing)
        {
            return;
        }
        // Any other next-step value is ignored.
        switch (next)
        {
            case CtcDriveNextStep.OpenHardwareSetup:
                // Started but not awaited, like the other navigation callbacks in this session.
                current.Navigation.NavigateAsync(new MainMenuActionRequest(MainMenuAction.OpenHardwareSetup));
                break;
            case CtcDriveNextStep.OpenRunPage:
                current.OpenPhysicalSession();
                break;
            case CtcDriveNextStep.OpenSimulation:
                // Goes through the train-movement routing so an open account surface is closed
                // first, as for a movement link.
                NavigateForTrainMovement("open_simulation");
                break;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Presentation.Placement;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Drive: the place a person sits down to run their own railroad. It RUNS the layout on the command station (simulated or real), drives
/// the engines on it, and leaves for the layout editor or Hardware Setup. Leaving goes through a stop of the layout first, and only goes
/// when the stop actually happened.
///
/// It shows a VIEW, it does not carry one: everything here that must survive leaving Drive lives below the view, in the runner and the session.
/// </summary>
public sealed partial class DriveViewModel : PollingViewModelBase, IDisposable
{
    private readonly IDriveRunner runner;
    private readonly IDriveControl drive;
    private readonly Func<DriveDestination, Task>? navigate;
    private readonly ILogger? logger;
    private readonly Guid layoutId;
    private bool disposed;
    private bool startRequested;
    private bool runMessageDismissed;

    public DriveViewModel(
        IDriveRunner runner,
        IDriveControl drive,
        CtcPanelViewModel board,
        Guid layoutId,
        string layoutName,
        Func<DriveDestination, Task>? navigate = null,
        ILogger? logger = null)
    {
        this.runner = runner ?? throw new ArgumentNullException(nameof(runner));
        this.drive = drive ?? throw new ArgumentNullException(nameof(drive));
        Board = board ?? throw new ArgumentNullException(nameof(board));
        this.layoutId = layoutId;
        LayoutName = layoutName ?? "";
        this.navigate = navigate;
        this.logger = logger;
        // Until the first read the page has no drive board: nothing is driven and functions are not offered.
        lastBoard = DriveBoard.None();

        Engines = new ObservableCollection<DriveEngineRow>();
        Functions = new ObservableCollection<DriveFunctionKey>();
        MacroFunctions = new ObservableCollection<DriveMacroKey>();
        TakeControlEnds = new ObservableCollection<DriveBlockEndChoice>();
        ConfirmText = "";
        ThrottleMessage = "";
        TakeControlDistance = "";
        SignalTitle = "";
        SignalText = "";
        SignalActionLabel = "";
        RunToPrompt = "";
        // The throttle starts forward; setting it here sends nothing.
        syncingThrottle = true;
        ThrottleForward = true;
        syncingThrottle = false;
        InitializeEngines();

        runner.Changed += OnRunnerChanged;
        Board.PropertyChanged += OnBoardChanged;
        Board.AvailablePanels.CollectionChanged += OnPanelsChanged;
        // The board's train menu offers Run to through this page.
        Board.TrainPlacement.TrainMenuEntry = RunToMenuEntry;
    }

    // <summary>
    // The board being shown. The trains and switches live on the running session, so a fresh board still shows them exactly as they are.
    // </summary>
    public CtcPanelViewModel Board { get; }

    public string LayoutName { get; }

    public bool HasPanelTabs => Board.AvailablePanels.Count > 1;

    // <summary>
    // The panels tabs track the bound panel list. Panels may arrive after the first read, so the page is told when the strip has to grow,
    // not only when the page first opens.
    // </summary>
    private void OnPanelsChanged(object? sender, NotifyCollectionChangedEventArgs args) =>
        OnPropertyChanged(nameof(HasPanelTabs));

    // <summary>
    // What the last start attempt did, for callers that need to wait on it. A failure in here is logged and shown in the banner, not thrown.
    // </summary>
    public Task? LastStartTask { get; private set; }

    /// <summary>The last button press, for callers that need to wait on it. Never awaited from a view.</summary>
    public Task? LastActionTask { get; private set; }

    public DriveRunState RunState => runner.State;
    public bool IsRunning => runner.State == DriveRunState.Running;
    public bool IsBusy => runner.State is DriveRunState.Starting or DriveRunState.Stopping;

    // <summary>
    // Running against real hardware: the track is live and the trains on it are real.
    // </summary>
    public bool IsPhysical => IsRunning && runner.Kind == CtcDriveKind.Physical;
    public bool IsSimulation => IsRunning && runner.Kind == CtcDriveKind.Simulation;

    /// <summary>What the banner calls the thing that is, or is about to be, running.</summary>
    public string RunningLabel => runner.State switch
    {
        DriveRunState.Starting => "Starting",
        DriveRunState.Stopping => "Stopping",
        DriveRunState.Running =>
            runner.Session is { } session ? DriveCopy.SessionLabel(session)
            : runner.Kind == CtcDriveKind.Physical ? "Real railroad"
            : runner.Kind == CtcDriveKind.Simulation ? "Simulation"
            : "Not running",
        _ => "Not running",
    };

    // <summary>
    // What the command station connection is, said plainly, so someone deciding what to press next knows what it costs.
    // Connected-but-not-running is told apart from connected-and-running.
    // </summary>
    public string ConnectionText =>
        runner.State == DriveRunState.Running && runner.Kind == CtcDriveKind.Physical
            ? (runner.StationName ?? "Command station") + " connected"
            : runner.SimulationOnly ? "Simulated command station"
            : runner.StationConnected && runner.StationName is not null ? runner.StationName + " connected, not running"
            : runner.StationName is not null ? runner.StationName + " not connected"
            : "No command station saved";

    public string RunMessage => runner.Message;

    // <summary>
    // True while there is a run message the user has not dismissed. It shows again when something is started, connected or stopped.
    // </summary>
    public bool HasRunMessage => runner.Message.Length > 0 && !runMessageDismissed;

    /// <summary>True when the runner refused what was asked.</summary>
    public bool RunRefused => runner.Refused;

    public bool CanConnect => runner.CanConnect && !IsBusy && !disposed;
    public bool CanRun => runner.State == DriveRunState.NotRunning && !disposed;

    // <summary>
    // Connect is worded for what it connects to.
    // </summary>
    public string ConnectLabel => "Connect " + (runner.StationName ?? "command station");

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task Connect() => LastActionTask = ConnectCoreAsync();

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task Run() => LastStartTask = StartCoreAsync();

    [RelayCommand]
    private void DismissRunMessage()
    {
        runMessageDismissed = true;
        OnPropertyChanged(nameof(HasRunMessage));
    }

    /// <summary>Shows the run message again. <see cref="RunMessage"/> is the reason nothing is running.</summary>
    public void ShowNotRunning()
    {
        runMessageDismissed = false;
        OnPropertyChanged(nameof(HasRunMessage));
    }

    /// <summary>
    /// Starts the layout when Drive is opened. It is guarded, because opening Drive always calls it and a second call must not start a
    /// second time: it returns the start already made.
    /// </summary>
    public Task EnsureRunningAsync()
    {
        if (disposed) return Task.CompletedTask;
        // A second call while a start is known returns that same task rather than starting again.
        // startRequested stays true after the start finishes, so later opens also get the first
        // task back.
        if (startRequested && LastStartTask is { } pending) return pending;
        startRequested = true;
        return LastStartTask = StartCoreAsync();
    }

    private async Task StartCoreAsync()
    {
        runMessageDismissed = false;
        CtcDriveStart result;
        try
        {
            result = await runner.StartAsync(layoutId);
        }
        catch (Exception ex)
        {
            // A start that failed is a message for the page, not a crash.
            logger?.LogWarning(ex, "Drive: starting layout {LayoutId} failed.", layoutId);
            NotifyRunner();
            return;
        }
        // The page may have been disposed while the runner was starting. Nothing bound is touched
        // after that.
        if (disposed) return;
        NotifyRunner();
        // The board draws what the running layout reports. Without this a first start waits for the next poll.
        if (result.Started)
        {
            Board.RefreshNow();
            // The board is awaited before the engines are read, so block names in the roster rows
            // come from a board that already shows the running layout.
            if (Board.LastRefreshTask is { } screen) await screen;
            // The roster and the throttle come from the engines this layout has, and they are not on the board.
            await RefreshEnginesAsync();
        }
    }

    private async Task ConnectCoreAsync()
    {
        // The command's CanExecute was checked at the press, but the await-free path to here can
        // still see a changed state.
        if (!CanConnect) return; // Checked again: busy and disposed may have changed since the press.
        runMessageDismissed = false;
        // Reconnecting rebuilds the roster, and the engines on it are then different ones that happen to have the same numbers. Drop the
        // selection instead of holding it over the rebuild.
        SelectedEngine = null;
        try
        {
            await runner.ConnectAsync(layoutId);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: connect failed for layout {LayoutId}.", layoutId);
        }
        if (disposed) return;
        NotifyRunner();
        Board.RefreshNow(); // Power and the panels await the same screen; a schedule's gap must not decide what is shown.
        if (Board.LastRefreshTask is { } screenRead) await screenRead;
        await RefreshEnginesAsync();
    }

    public bool CanPowerOn => Board.CanTurnTrackPowerOn;
    public bool CanPowerOff => Board.CanTurnTrackPowerOff;

    [RelayCommand(CanExecute = nameof(CanPowerOn))]
    private Task PowerOn() => SwitchPowerAsync(Board.TrackPowerOnCommand);

    [RelayCommand(CanExecute = nameof(CanPowerOff))]
    private Task PowerOff() => SwitchPowerAsync(Board.TrackPowerOffCommand);

    private async Task SwitchPowerAsync(IAsyncRelayCommand command)
    {
        if (!command.CanExecute(null)) return;
        await command.ExecuteAsync(null);
        // The board's own power task is awaited too, so callers waiting on this see the power
        // change finished.
        if (Board.LastTrackPowerTask is { } task) await task;
        // On the real railroad the band now reports the power state, so the run message is hidden.
        if (runner.Kind == CtcDriveKind.Physical)
        {
            // Only the physical layout hides the run message; a simulation keeps it showing.
            runMessageDismissed = true;
            OnPropertyChanged(nameof(HasRunMessage));
        }
    }

    public bool CanNavigate => navigate is not null && !IsBusy && !disposed;

    /// <summary>Goes to the layout editor, stopping the layout first. It asks first only when trains are moving.</summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task Edit() => LastActionTask = LeaveAsync(DriveDestination.LayoutEditor, "the layout editor");

    /// <summary>Goes to Hardware Setup, stopping the layout first. It asks first only when trains are moving.</summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task HardwareSetup() => LastActionTask = LeaveAsync(DriveDestination.HardwareSetup, "Hardware Setup");

    /// <summary>
    /// Stops and goes when a session is up. Otherwise counts the moving trains and asks first when any are moving.
    /// One code path for "go to the editor" and "go to hardware setup" keeps them describing themselves the same way.
    /// </summary>
    private async Task LeaveAsync(DriveDestination destination, string words)
    {
        if (!CanNavigate) return; // A second click while the first navigation or check is in flight: it would stop twice, or ask twice.

        // With a session up, the stop goes ahead with no question, whether or not trains are
        // moving.
        if (runner.Session is not null)
        {
            await StopAndGoAsync(destination);
            return;
        }

        int moving;
        try
        {
            moving = await runner.CountMovingTrainsAsync();
        }
        catch (Exception ex)
        {
            // A count that failed is taken as nothing moving.
            logger?.LogWarning(ex, "Drive: counting moving trains failed.");
            // A failed count goes on to stop and leave without asking.
            moving = 0;
        }
        if (disposed) return;
        if (moving > 0)
        {
            // The stop runs only if Yes is pressed. ConfirmYes stores the resulting task as
            // LastActionTask.
            AskConfirm(DriveCopy.ConfirmStop(moving, words), () => StopAndGoAsync(destination));
            return;
        }
        // Nothing is moving, so there is nothing to ask.
        await StopAndGoAsync(destination);
    }

    /// <summary>
    /// Stops the layout, and only goes when the stop actually happened. A layout that could not be stopped is told why and is NOT left.
    /// </summary>
    private async Task StopAndGoAsync(DriveDestination destination)
    {
        DriveStop stop;
        try
        {
            stop = await runner.StopAsync();
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: stopping before {Destination} failed.", destination);
            // A thrown stop is turned into a refused one, so the rule "only leave after a real
            // stop" also holds when the runner throws.
            stop = new DriveStop(false, "drive_stop_uncertain", DriveCopy.StopRefused("drive_stop_uncertain"));
        }
        if (disposed) return;
        // The stop's own message is shown again.
        runMessageDismissed = false;
        NotifyRunner();
        // Every refused or failed stop ends here without navigating. The page is also not left
        // once disposed, or when no navigation was given.
        if (!stop.Stopped || disposed || navigate is null) return;
        await navigate(destination);
    }

    // <summary>The question being asked right now, or "" for none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfirming))]
    public partial string ConfirmText { get; set; }

    public bool IsConfirming => ConfirmText.Length > 0;

    private Func<Task>? pendingConfirm;

    private void AskConfirm(string question, Func<Task> onYes)
    {
        pendingConfirm = onYes;
        ConfirmText = question;
    }

    [RelayCommand]
    private Task ConfirmYes()
    {
        // The pending action is taken and cleared before it runs, so a second Yes press, or a
        // question asked from inside the action, never runs the same action twice.
        var onYes = pendingConfirm;
        pendingConfirm = null;
        ConfirmText = "";
        // With no question pending, Yes does nothing and returns a completed task.
        return onYes is null ? Task.CompletedTask : LastActionTask = onYes();
    }

    /// <summary>Drops the question without doing anything.</summary>
    [RelayCommand]
    private void ConfirmNo()
    {
        pendingConfirm = null;
        ConfirmText = "";
    }

    protected override Task RefreshCoreAsync() =>
        disposed ? Task.CompletedTask : RefreshEnginesAsync();

    // <summary>
    // The runner changed, so the page's run state is told again.
    // </summary>
    private void OnRunnerChanged(object? sender, EventArgs args) =>
        // The runner notifies from whatever thread the command finished on, but what this updates is bound to controls and wants to be
        // changed where the user interface is.
        UiDispatch.Post(() =>
        {
            // The post may run after Dispose, so it checks again before notifying.
            if (disposed) return;
            NotifyRunner();
        });

    private void NotifyRunner()
    {
        foreach (var name in new[]
        {
            nameof(RunState), nameof(IsRunning), nameof(IsBusy), nameof(IsPhysical), nameof(IsSimulation),
            nameof(RunningLabel), nameof(ConnectionText), nameof(RunMessage), nameof(HasRunMessage), nameof(RunRefused),
            nameof(CanConnect), nameof(CanRun), nameof(ConnectLabel), nameof(CanNavigate),
        }) OnPropertyChanged(name);

        ConnectCommand.NotifyCanExecuteChanged();
        RunCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        HardwareSetupCommand.NotifyCanExecuteChanged();
        NotifyThrottle();
    }

    /// <summary>
    /// The board changed. A new scene may rename the blocks named in the roster rows, so they are renamed without waiting for the next read,
    /// and the track power buttons follow the board's own.
    /// </summary>
    private void OnBoardChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a new scene renames blocks. Other board changes leave the row labels alone.
        if (args.PropertyName == nameof(CtcPanelViewModel.Scene)) RenameEngines();

        if (args.PropertyName is nameof(CtcPanelViewModel.CanTurnTrackPowerOn) or nameof(CtcPanelViewModel.CanTurnTrackPowerOff))
        {
            OnPropertyChanged(nameof(CanPowerOn));
            OnPropertyChanged(nameof(CanPowerOff));
            PowerOnCommand.NotifyCanExecuteChanged();
            PowerOffCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Leaving drops a pending Run to prompt.</summary>
    protected override void OnDeactivated()
    {
        // Leaving the page drops any pending Run to question, so the next board click on return is
        // not taken as a destination.
        CancelRunTo();
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set first, so every await that resumes after this returns at its disposed check instead
        // of touching the board or the rows.
        disposed = true;
        Deactivate();
        runner.Changed -= OnRunnerChanged;
        Board.PropertyChanged -= OnBoardChanged;
        Board.AvailablePanels.CollectionChanged -= OnPanelsChanged;
        // The board's train menu entry is cleared so the menu no longer builds entries through
        // this disposed page.
        Board.TrainPlacement.TrainMenuEntry = null;
        Board.Dispose();
    }

    // <summary>
    // One row for every engine this layout has, placed ones first, then in name order. A collection rather than a recreated list, because the
    // rows own their bound text and the throttle's engine is *this object* and must survive the roster being refreshed beneath it.
    // </summary>
    public ObservableCollection<DriveEngineRow> Engines { get; }

    /// <summary>The function buttons of the selected engine. Fixed rows, not a list that grows and shrinks: the toolbar is the same size whatever the engine has.</summary>
    public ObservableCollection<DriveFunctionKey> Functions { get; }

    // <summary>
    // The macro functions: each is sent by *role* rather than by F-key number, so they are separate from <see cref="Functions"/>.
    // The buttons are updated in place while the engine has the same roles, and rebuilt when its list changes.
    // </summary>
    public ObservableCollection<DriveMacroKey> MacroFunctions { get; }
    public bool HasMacroFunctions => SupportsFunctions && MacroFunctions.Count > 0;

    /// <summary>Said under the macro row, plainly, because "why is there no F-key for this" is the question that follows.</summary>
    public string MacroFunctionsHint =>
        "These run macros, so they have no F-key. A WiThrottle or a DCC cab cannot switch them: use this panel, or a phone or web throttle.";

    /// <summary>The ends of the selected train's block, to say which end is behind it.</summary>
    public ObservableCollection<DriveBlockEndChoice> TakeControlEnds { get; }

    public bool HasEngines => Engines.Count > 0;

    /// <summary>
    /// What an empty roster says. Starting says it is starting: the engines appear once the session is up.
    /// </summary>
    public string EnginesEmptyText =>
        IsBusy ? "Starting your layout..." : IsRunning
            ? "This layout has no engines yet. Assign equipment to it on norratia.com, then choose Refresh from website in the Layout Library."
            : "Your engines appear here while your layout runs.";

    // ---------------- the selected engine and the throttle ----------------

    public bool HasSelectedEngine => SelectedEngine is not null;

    /// <summary>True while the throttle has something to say.</summary>
    public bool HasThrottleMessage => ThrottleMessage.Length > 0;

    /// <summary>What the last command for the selected engine said, or "" for nothing to say.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThrottleMessage))]
    public partial string ThrottleMessage { get; set; }

    /// <summary>The engine behind the throttle, or null when there are none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedEngine))]
    public partial DriveEngineRow? SelectedEngine { get; set; }

    /// <summary>The throttle slider, as a percent of top speed, 0 to 100. <see cref="SpeedText"/> is what shows; this is what is controlled.</summary>
    [ObservableProperty]
    public partial double ThrottleSpeed { get; set; }

    /// <summary>True for forward, false for reverse.</summary>
    [ObservableProperty]
    public partial bool ThrottleForward { get; set; }

    /// <summary>The last throttle command, for callers that need to wait on it.</summary>
    public Task? LastThrottleTask { get; private set; }

    public string ThrottleTitle => SelectedEngine?.Name ?? "";

    public string ThrottleWhere => SelectedEngine?.WhereText ?? "";

    /// <summary>
    /// The 0.5 cut matches StepFor, so the text reads Stopped exactly when the step sent would be
    /// 0.
    /// </summary>
    public string SpeedText => ThrottleSpeed <= 0.5 ? "Stopped" : $"{Math.Round(ThrottleSpeed):0}%";

    public bool SupportsFunctions => lastBoard.SupportsFunctions;

    public string FunctionsHint =>
        "A simulation has no decoder, so functions work when you drive the real railroad.";

    public const int ThrottleFunctions = 13;

    private DriveBoard lastBoard;

    /// <summary>Held while the page itself sets the slider or the direction, so that setting does not post a command.</summary>
    private bool syncingThrottle;

    /// <summary>
    /// Held while the roster is being rebuilt, so dropping the selection there does not reset the throttle.
    /// </summary>
    private bool refreshingEngines;

    private bool throttleSending;
    private bool throttlePending;
    private Task? engineRead;

    public bool CanDriveEngine
    {
        get
        {
            var engine = SelectedEngine;
            // On a physical layout a placed train must be under control; a simulation needs only a
            // placed engine on a running layout.
            return engine?.IsPlaced == true && IsRunning && !IsBusy
                // On the real layout a train must have been taken over before its engine may be driven.
                && (lastBoard.Kind != CtcDriveKind.Physical || engine.Train.Controlled);
        }
    }
    /// <summary>True when the engine is known, on a running layout, but has no block.</summary>
    public bool EngineNotPlaced
    {
        get
        {
            var engine = SelectedEngine;
            return engine is not null && !engine.IsPlaced && IsRunning;
        }
    }

    /// <summary>What the throttle panel says when the engine has no block.</summary>
    public string NotPlacedText
    {
        get
        {
            var engine = SelectedEngine;
            return engine is null ? ""
                : engine.Name + " is not on the layout yet. Right-click the block it stands in and choose Assign train, then pick " + engine.Name + ".";
        }
    }

    /// <summary>
    /// On the real layout a placed train must be taken over before its engine may be driven.
    /// </summary>
    public bool NeedsTakeControl =>
        SelectedEngine?.IsPlaced == true && IsRunning
        && lastBoard.Kind == CtcDriveKind.Physical && !SelectedEngine.Train.Controlled;

    /// <summary>
    /// Take control uses the position last known for the train while it still fits its block, unless the engineer chose to say it by hand.
    /// </summary>
    public bool UsesKnownPosition
        => NeedsTakeControl && !ReportingPositionManually && KnownTakeControlPosition is not null;
    public bool CanReportPosition => NeedsTakeControl && TakeControlBlock is not null && !UsesKnownPosition;

    // <summary>
    // Either way of taking control is on offer.
    // </summary>
    public bool CanOfferTakeControl => UsesKnownPosition || CanReportPosition;

    public string TakeControlText
    {
        get
        {
            var engine = SelectedEngine;
            if (engine is null) return "";
            if (UsesKnownPosition && KnownTakeControlPosition is { } known)
                return $"Take control puts the front of {engine.Name} {KnownWhere(known, TakeControlBlock!.Name)}, {KnownSource(known.Source)}.";
            return CanReportPosition
                ? $"Before RenvaTor drives {engine.Name}, tell it where the train stands in {TakeControlBlock!.Name}: the end behind it, and how far its front is from that end."
                : "RenvaTor needs the length and ends of the block " + engine.Name + " stands in before it can drive it. Choose Edit, select the block and set its length.";
        }
    }

    /// <summary>
    /// The position last known for the train, when there is one and it still fits the block as it is now. A mismatch is exactly when taking it
    /// would be a lie, so it is never offered then.
    /// </summary>
    private PhysicalControlKnownPosition? KnownTakeControlPosition
    {
        get
        {
            var known = SelectedEngine?.Train.KnownPosition;
            if (known is null) return null;
            var block = TakeControlBlock;
            // All four must hold: the same block, an offset within 0..LengthMm, and an entry edge
            // that is still one of the block's ends. Otherwise the engineer is asked for the
            // position by hand.
            return block is not null
                && known.BlockId == block.BlockId
                && known.OffsetMm >= 0 && known.OffsetMm <= block.LengthMm
                && block.Ends.Any(end => end.ConnectionId == known.BlockEntryEdgeId)
                    ? known : null;
        }
    }

    /// <summary>
    /// Prompt matching the block's length state, so it never promises a range the block does not have.
    /// </summary>
    public string TakeControlDistanceHint
    {
        get
        {
            var block = TakeControlBlock;
            if (block is null) return "Distance in millimetres";
            return block.Measured
                ? "Distance in millimetres, 0 to " + block.LengthMm.ToString("0", CultureInfo.InvariantCulture)
                : "This block's length is not measured, so enter 0: the train's front is placed at the end you choose.";
        }
    }

    /// <summary>The selected train's block's own numbers, read at the moment asked, never remembered.</summary>
    private PhysicalControlBlock? TakeControlBlock
    {
        get
        {
            if (SelectedEngine?.Train.BlockId is not { } block) return null;
            return lastBoard.MeasuredBlocks.FirstOrDefault(row => row.BlockId == block);
        }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TakeControlCommand))]
    public partial string TakeControlDistance { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TakeControlCommand))]
    public partial DriveBlockEndChoice? TakeControlEnd { get; set; }

    [ObservableProperty]
    public partial bool ReportingPositionManually { get; set; }

    /// <summary>Builds the throttle's own rows once: fixed instances, updated in place by each reading, so an F-key keeps its position the whole session.</summary>
    private void InitializeEngines()
    {
        for (int i = 0; i < ThrottleFunctions; i++)
        {
            Functions.Add(new DriveFunctionKey(i, SendFunctionAsync));
        }

        // The listing is bound to the collection, and it shows whether there is anything to show. Notifying from the collection rather than
        // from each refresh is what keeps the two from disagreeing on the one refresh that emptied it.
        Engines.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasEngines));
            OnPropertyChanged(nameof(EnginesEmptyText));
        };
    }

    /// <summary>
    /// Reads the engines the running layout has and brings the rows into line with them. A read already under way is shared.
    /// </summary>
    public Task RefreshEnginesAsync()
    {
        // A read already in flight is returned rather than started again, so overlapping refreshes
        // from polling, commands and connects share one read and cannot apply their results out of
        // order.
        if (engineRead is { IsCompleted: false } pending) return pending;
        return engineRead = RefreshEnginesCoreAsync();
    }

    private async Task RefreshEnginesCoreAsync()
    {
        DriveBoard board;
        try
        {
            board = await drive.ReadAsync(layoutId);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: reading the engines failed.");
            return;
        }
        if (disposed) return;
        lastBoard = board;
        refreshingEngines = true;
        try
        {
            // Rows are keyed by TrainId, so TrainId must be unique within one reading;
            // ToDictionary throws on a duplicate key. Each row found is removed from this map, and
            // whatever is left afterwards is the set of rows no longer on the layout.
            var rows = Engines.ToDictionary(row => row.TrainId);

            // Engines on track sort to the top, then by name.
            var order = board.Trains
                .OrderByDescending(row => row.Placed)
                .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                var train = order[i];
                var block = train.BlockId is { } blockId ? Board.BlockName(blockId) : null;

                if (rows.Remove(train.TrainId, out var existing))
                {
                    existing.Update(train, block);
                    int current = Engines.IndexOf(existing);
                    // Moving, rather than removing and inserting, keeps the same row instance. The
                    // selected engine and its bindings survive a reorder.
                    if (current != i) Engines.Move(current, i);
                }
                else
                {
                    // Inserting at i keeps positions 0..i in the final order, so the leftover rows
                    // all end up after the last train read.
                    Engines.Insert(i, new DriveEngineRow(train, block));
                }
            }

            // Whatever is left over has left the layout. Forgetting the selection is what keeps a throttle from driving an engine that no longer exists.
            foreach (var gone in rows.Values)
            {
                // The selection is cleared before the row is removed, while refreshingEngines is
                // still set, so the throttle is not reset by this drop.
                if (ReferenceEquals(gone, SelectedEngine)) SelectedEngine = null;
                Engines.Remove(gone);
            }
        }
        finally
        {
            refreshingEngines = false;
        }

        // These follow the rebuild because they read SelectedEngine, which the rebuild may have
        // cleared or whose train data it may have updated.
        RefreshTakeControlEnds();
        RefreshMacroKeys();
        NotifyThrottle();
    }

    /// <summary>
    /// Brings the macro buttons into line with the engine's own list, and their states with what the command station said. The buttons are
    /// updated in place while the engine has the same roles, and rebuilt only when the roles changed.
    /// </summary>
    private void RefreshMacroKeys()
    {
        var macros = SelectedEngine?.Train.MacroFunctions ?? ImmutableArray<PhysicalControlFunctionMacro>.Empty;
        // Roles are compared in order with ordinal comparison. The same roles in a different order
        // count as a change and rebuild the buttons.
        bool sameRoles = MacroFunctions.Select(key => key.Role)
            .SequenceEqual(macros.Select(row => row.Role), StringComparer.Ordinal);
        if (sameRoles)
        {
            // Zip is safe here: equal role sequences mean both lists have the same length and line
            // up one to one.
            foreach (var (key, macro) in MacroFunctions.Zip(macros))
            {
                // A null On reads as off.
                key.IsOn = macro.On == true;
            }
        }
        else
        {
            MacroFunctions.Clear();
            foreach (var macro in macros)
                MacroFunctions.Add(new DriveMacroKey(macro.Role, macro.Label, macro.On == true, SendMacroFunctionAsync));
        }
        OnPropertyChanged(nameof(HasMacroFunctions));
    }

    private async Task SendMacroFunctionAsync(DriveMacroKey key)
    {
        var engine = SelectedEngine;
        if (engine is null || !CanDriveEngine) return; // Like every other control: nothing is sent for an engine that cannot be driven.
        // The button's state is only changed below, when the command station accepts, so a refusal
        // leaves it showing what is still true.
        bool wanted = !key.IsOn; // A toggle button's own reading is already what was asked for, and the command station's answer decides whether it stands.
        var result = await Guarded(() => drive.MacroFunctionAsync(engine.TrainId, key.Role, wanted));
        if (disposed) return;
        if (result.Accepted) key.IsOn = wanted;
        // A refused macro says why, the same way every other control does.
        ThrottleMessage = result.Accepted ? "" : result.Message;
    }

    /// <summary>A block was renamed, so the labels on every row that stands in one are fixed up without waiting for the next read.</summary>
    private void RenameEngines()
    {
        foreach (var row in Engines)
        {
            row.Update(row.Train, row.Train.BlockId is { } block ? Board.BlockName(block) : null);
        }

        NotifyThrottle();
    }

    public bool IsForward => ThrottleForward;
    public bool IsReverse => !ThrottleForward;

    [RelayCommand]
    private void Forward() => ThrottleForward = true;

    [RelayCommand]
    private void Reverse() => ThrottleForward = false;

    partial void OnSelectedEngineChanged(DriveEngineRow? value)
    {
        // During a roster rebuild the selection can be dropped or replaced, and that must not
        // reset the throttle, the function keys or the take-control fields.
        if (refreshingEngines) return;
        ThrottleMessage = ""; // What the last engine was told is not about this one.
        // Setting the slider and the direction for a newly picked engine must not post commands to it.
        syncingThrottle = true;
        try
        {
            // The step is the engine's own, and the slider is a percent. The engine's own number is what is shown when there
            // is one, so looking at a selection and then at the engine's own throttle tells the same story.
            ThrottleSpeed = value?.Train.RequestedStep > 1 ? Percent(value.Train.RequestedStep) : 0;
            ThrottleForward = value?.Train.Forward ?? true;
        }
        finally
        {
            syncingThrottle = false;
        }
        foreach (var key in Functions) key.Reset();
        // The macro states belong to the engine that is shown, not the last one's (an engine without macros hides the row entirely).
        RefreshMacroKeys();

        TakeControlDistance = "";
        ReportingPositionManually = false;
        RefreshTakeControlEnds();
        Board.MarkBlock(value?.Train.BlockId);
        NotifyThrottle();
    }

    partial void OnThrottleSpeedChanged(double value)
    {
        OnPropertyChanged(nameof(SpeedText));
        if (!syncingThrottle) QueueThrottle();
    }

    partial void OnThrottleForwardChanged(bool value)
    {
        OnPropertyChanged(nameof(IsForward));
        OnPropertyChanged(nameof(IsReverse));
        if (!syncingThrottle) QueueThrottle();
    }

    // ---------------- throttle commands are sent one at a time, in order ----------------
    //
    // A burst of slider moves must not put several speed requests in flight at once, where a stale one could land last. While one command
    // is in flight, later changes are only remembered, and the latest throttle state is sent once it is answered.

    /// <summary>Sends the throttle, or, while a send is in flight, marks that the latest state is to be sent after it.</summary>
    private void QueueThrottle()
    {
        if (!CanDriveEngine) return;
        // While a send is in flight, a change only raises the flag. The loop reads ThrottleSpeed
        // and ThrottleForward again when it goes round, so only the latest state is sent, never
        // each step of a burst.
        if (throttleSending) { throttlePending = true; return; }
        LastThrottleTask = SendThrottleLoopAsync();
    }

    private async Task SendThrottleLoopAsync()
    {
        throttleSending = true;
        try
        {
            do
            {
                // The flag is cleared before the values are read. A change that lands during the
                // await sets it again and causes one more pass, so no change is lost.
                throttlePending = false;
                var engine = SelectedEngine;
                // The engine and the permission are checked again on every pass, because the
                // selection or the run state may have changed while the last command was answered.
                if (engine is null || !CanDriveEngine) return;

                var result = await Guarded(() => drive.ThrottleAsync(
                    engine.TrainId, StepFor(ThrottleSpeed), ThrottleForward));
                if (disposed) return;
                ThrottleMessage = result.Accepted ? "" : result.Message;
            }
            while (throttlePending && !disposed);
        }
        finally
        {
            // Cleared in finally, so a return from inside the loop cannot leave the throttle
            // stuck, where every later change would only set the flag and nothing would be sent.
            throttleSending = false;
        }

        // The next read of the board corrects any train that did not follow.
        await RefreshEnginesAsync();
    }

    public bool CanStopEngine => SelectedEngine?.IsPlaced == true && IsRunning;

    [RelayCommand(CanExecute = nameof(CanStopEngine))]
    private Task StopEngine()
    {
        // The slider goes first so the engine on screen is seen stopping; the command follows and the next reading confirms it.
        var engine = SelectedEngine;
        // The engine is captured before the await, so the stop goes to the engine that was shown
        // when Stop was pressed, even if the selection changes meanwhile.
        if (engine is null) return Task.CompletedTask; // A press must not queue a stop for an engine nobody named.
        // The slider is set to 0 without queueing a throttle command. The stop goes as its own
        // command, so no speed-0 throttle request races it.
        syncingThrottle = true;
        try { ThrottleSpeed = 0; }
        finally { syncingThrottle = false; }

        return LastThrottleTask = StopCoreAsync(engine);
    }

    private async Task StopCoreAsync(DriveEngineRow engine)
    {
        var result = await Guarded(() => drive.StopAsync(engine.TrainId));
        if (disposed) return;
        ThrottleMessage = result.Accepted ? "" : result.Message;
        await RefreshEnginesAsync();
    }

    private async Task SendFunctionAsync(DriveFunctionKey key)
    {
        // The F-key buttons are disabled while the engine cannot be driven, but the guard lives here as well as on the button.
        var engine = SelectedEngine;
        if (engine is null || !CanDriveEngine) return;

        bool wanted = !key.IsOn; // A toggle button's own reading is already what was asked for, and the command station's answer decides whether it stands.
        var result = await Guarded(() => drive.FunctionAsync(engine.TrainId, key.Number, wanted));
        if (disposed) return;
        if (result.Accepted) key.IsOn = wanted;
        // A refused function says why, rather than the button doing nothing with no reason given.
        ThrottleMessage = result.Accepted ? "" : result.Message;
    }

    public bool CanTakeControl =>
        UsesKnownPosition
        || (CanReportPosition && TakeControlEnd is not null
            && double.TryParse(TakeControlDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double typed)
            && double.IsFinite(typed) && typed >= 0 && typed <= TakeControlBlock!.LengthMm);

    [RelayCommand(CanExecute = nameof(CanTakeControl))]
    private Task TakeControl()
    {
        // Checked again here because the block or the known position may have changed since the
        // button was enabled.
        if (!CanTakeControl || SelectedEngine?.Train.BlockId is not { } block) return Task.CompletedTask;
        var engine = SelectedEngine!;

        // The known position where it still fits, and the engineer's own already-validated values otherwise.
        if (UsesKnownPosition && KnownTakeControlPosition is { } known)
        {
            string accepted = engine.Name + " is yours to drive. RenvaTor put its front " + KnownWhere(known, TakeControlBlock!.Name) + ". No speed was sent.";
            return LastThrottleTask = TakeControlCoreAsync(engine, known.BlockId, known.BlockEntryEdgeId, known.OffsetMm, known.FacingIncreasing, accepted);
        }
        // Parse cannot fail here: CanTakeControl, checked above, already required TryParse to
        // succeed on the same text.
        double offset = double.Parse(TakeControlDistance, NumberStyles.Float, CultureInfo.InvariantCulture);
        var end = TakeControlEnd!.ConnectionId;
        // A position given by hand is always sent as facing the increasing direction.
        return LastThrottleTask = TakeControlCoreAsync(engine, block, end, offset, true, engine.Name + " is yours to drive. No speed was sent.");
    }

    private async Task TakeControlCoreAsync(DriveEngineRow engine, Guid block, Guid end, double offset, bool facingIncreasing, string accepted)
    {
        var result = await Guarded(() => drive.TakeControlAsync(engine.TrainId, block, end, offset, facingIncreasing));
        if (disposed) return;
        ThrottleMessage = result.Accepted ? accepted : result.Message;
        await RefreshEnginesAsync();
    }

    /// <summary>Lets the engineer say where the train stands instead of using the known position.</summary>
    [RelayCommand]
    private void ReportPositionManually()
    {
        ReportingPositionManually = true;
        // The end chooser is brought into line with the block the engineer now reports against.
        RefreshTakeControlEnds();
        NotifyThrottle();
    }

    // <summary>
    // Where a known position puts the train, in words: how far its front is from the end it faces, and whether it is just behind the foul point.
    // </summary>
    internal static string KnownWhere(PhysicalControlKnownPosition known, string blockName)
    {
        // Millimetres are turned into inches to one decimal. For example, 254 mm gives 10 and
        // reads "10 inches", 25 mm gives 1.0 and reads "1 inch", and 38 mm gives 1.5 and reads
        // "1.5 inches".
        double inches = Math.Round(known.FromFacedEndMm / 25.4, 1);
        string measure = inches.ToString("0.#", CultureInfo.InvariantCulture) + (Math.Abs(inches - 1) < 0.05 ? " inch" : " inches");
        // The end is named by the first of these that is known: its screen direction, its own
        // name, the end behind the train, and finally a generic phrase.
        string facing = known.FacedEndDirection is { } direction && global::RenvaTor.Presentation.Placement.BlockEndLabels.ScreenWords(direction) is { } word
            ? "the " + word + " end" : known.FacedEndName is { } end ? "the " + end + " end" : known.BehindEndName is { } behind
            ? "the end away from " + behind : "the end it faces";
        return $"{measure} in from {facing} of {blockName}" + (known.BehindFoulPoint ? ", just behind its foul point" : "");
    }

    private static string KnownSource(string source) => source switch
    {
        "placement" => "where you placed it",
        "saved-position" => "where RenvaTor last saved it",
        _ => "its starting position",
    };

    public bool CanAskWhy => SelectedEngine?.IsPlaced == true && IsRunning
        && Board.TrainPlacement.Diagnosis is not null;

    /// <summary>Opens the same diagnosis as the layout editor, for the selected train.</summary>
    [RelayCommand(CanExecute = nameof(CanAskWhy))]
    private Task Why()
    {
        var engine = SelectedEngine;
        return engine is null ? Task.CompletedTask
            : Board.TrainPlacement.OpenDiagnosisAsync(engine.TrainId, engine.Name);
    }

    /// <summary>
    /// Brings the end choices into line with the selected train's block, in the order its own list has them, and keeps the chosen end where
    /// the block still has it.
    /// </summary>
    private void RefreshTakeControlEnds()
    {
        var ends = TakeControlBlock?.Ends ?? ImmutableArray<PhysicalControlBlockEnd>.Empty;
        // The same ends in the same order leave the list and the chosen end untouched, so a
        // routine refresh does not clear a choice in progress.
        if (TakeControlEnds.Select(row => row.ConnectionId).SequenceEqual(ends.Select(end => end.ConnectionId))) return;
        var kept = TakeControlEnd?.ConnectionId;
        TakeControlEnds.Clear();
        foreach (var end in ends)
        {
            TakeControlEnds.Add(new DriveBlockEndChoice(end.ConnectionId, end.Name));
        }
        // The earlier choice is kept only when its connection is still one of the block's ends;
        // otherwise the choice becomes null and Take control stays disabled.
        TakeControlEnd = TakeControlEnds.FirstOrDefault(row => row.ConnectionId == kept);
    }

    private void NotifyThrottle()
    {
        foreach (var name in new[]
        {
            nameof(ThrottleTitle), nameof(ThrottleWhere), nameof(SpeedText),
            nameof(CanDriveEngine), nameof(EngineNotPlaced), nameof(NotPlacedText), nameof(NeedsTakeControl),
            nameof(CanReportPosition), nameof(UsesKnownPosition), nameof(CanOfferTakeControl), nameof(TakeControlText),
            nameof(TakeControlDistanceHint),
            nameof(CanStopEngine), nameof(CanAskWhy), nameof(SupportsFunctions), nameof(HasMacroFunctions),
            nameof(EnginesEmptyText), nameof(HasEngines), nameof(CanTakeControl), nameof(CanRunTo),
        }) OnPropertyChanged(name);

        StopEngineCommand.NotifyCanExecuteChanged();
        TakeControlCommand.NotifyCanExecuteChanged();
        WhyCommand.NotifyCanExecuteChanged();
        RunToCommand.NotifyCanExecuteChanged();
        NotifyLaps();
    }

    // -------------------- the throttle --------------------

    /// <summary>
    /// The speed step sent for a slider percent: 0 stops the engine, anything above half a percent is a step from 2 to 128.
    /// </summary>
    public static int StepFor(double percent) => percent <= 0.5
        ? 0
        : Math.Clamp(1 + (int)Math.Round(percent * 127.0 / 100.0), 2, 128);

    /// <summary>
    /// The inverse of StepFor, clamped to the slider's 0 to 100. For example, step 65 gives 64 *
    /// 100 / 127 = 50.39%, and step 1 gives 0.
    /// </summary>
    private static double Percent(int step) => Math.Clamp((step - 1) * 100.0 / 127.0, 0, 100);

    /// <summary>
    /// The one guarded send every throttle path uses: a command that throws is logged and reported as uncertain, so the control is told in
    /// prose rather than left with nothing.
    /// </summary>
    private async Task<DriveCommandResult> Guarded(Func<Task<DriveCommandResult>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: a throttle command failed.");
            // "uncertain", said plainly: a broken answer is not evidence that nothing reached the engine.
            return DriveCommandResult.Refused(
                "drive_command_uncertain",
                "RenvaTor cannot tell whether that reached the train. Use Stop if it is moving, then look at the engines list.");
        }
    }

    private Guid? signalNode;
    private bool signalHolds;
    private bool signalReleasesManual;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSignalCard))]
    public partial string SignalTitle { get; set; }

    [ObservableProperty]
    public partial string SignalText { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignalActionCommand))]
    public partial string SignalActionLabel { get; set; }

    /// <summary>
    /// The card is shown only while it has a title; CloseSignal clears the title to hide it.
    /// </summary>
    public bool HasSignalCard => SignalTitle.Length > 0;
    public bool HasSignalAction => SignalActionLabel.Length > 0;
    public Task? LastSignalTask { get; private set; }

    /// <summary>A click on a signal: read it from the command station and show what is true, with anything the command station allows on it.</summary>
    public void HandleSignalClick(Guid cellId)
    {
        if (Board.SignalAt(cellId) is not { } signal) return;
        // A click on a cell with no signal does nothing.
        LastSignalTask = ClickSignalAsync(signal.NodeId, signal.Name);
    }

    private async Task ClickSignalAsync(Guid node, string drawnName)
    {
        DriveSignal? signal;
        try
        {
            signal = await drive.ReadSignalAsync(layoutId, node);
        }
        catch (Exception ex)
        {
            // A signal that cannot be read is shown by its drawn name with nothing read.
            logger?.LogWarning(ex, "Drive: reading signal {Signal} failed.", node); signal = null;
        }
        if (disposed) return;
        if (signal is { CanSetAspect: true })
        {
            // A signal that may be set by hand steps to its next aspect.
            var name = signal.Name is { Length: > 0 } n ? n : drawnName;
            // The next aspect is chosen from the signal's own choices. The current owner is passed
            // only as "manual" or null, so other kinds of control are treated alike.
            var next = SignalAspectProtocol.NextAspect(
                signal.AspectChoices, signal.ControlledBy == "manual" ? "manual" : null, signal.Aspect);
            await SetAspectAsync(node, name, next);
        }
        else
        {
            // Anything else: a click can only say why, never change it.
            await ReadSignalAsync(node, drawnName);
        }
    }

    private async Task SetAspectAsync(Guid node, string name, string aspect)
    {
        signalNode = node;
        DriveCommandResult result;
        try
        {
            result = await drive.SetSignalAspectAsync(node, aspect);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: setting signal {Signal} to {Aspect} failed.", node, aspect);
            result = DriveCommandResult.Refused("drive_signal_uncertain",
                "RenvaTor cannot tell whether the signal took that. Click it again to see.");
        }
        // Only the most recent signal clicked owns the card. An answer for an earlier signal that
        // arrives late is dropped, so it does not overwrite the card being shown.
        if (disposed || signalNode != node) return;
        // The board's own refresh is the fastest honest answer to what the signal is now.
        Board.RefreshNow();
        if (!result.Accepted)
        {
            SignalTitle = name;
            // A refusal with a reason is said in the app's words; an uncertain one keeps its own message.
            var reason = result.Reason;
            // Only a refusal that has a reason code gets the app's wording. An empty reason, or
            // the uncertain code made above, shows the message as given.
            SignalText = reason is { Length: > 0 } and not "drive_signal_uncertain"
                ? SignalAspectText.Refused(name, reason) : result.Message;
            SetSignalAction("", false);
            return;
        }
        await ReadSignalAsync(node, name);
    }

    private async Task ReadSignalAsync(Guid node, string drawnName)
    {
        signalNode = node;
        DriveSignal? signal;
        try { signal = await drive.ReadSignalAsync(layoutId, node); }
        catch (Exception ex) { logger?.LogWarning(ex, "Drive: reading signal {Signal} failed.", node); signal = null; }
        // The same ownership check after the read: a later click on another signal wins.
        if (disposed || signalNode != node) return;

        var name = signal?.Name is { Length: > 0 } n ? n : drawnName;
        SignalTitle = name;
        if (signal is null)
        {
            SignalText = IsRunning ? name + " is not reported by the running layout, so RenvaTor cannot say what sets it." : "Your layout is not running, so " + name + " shows nothing yet.";
            SetSignalAction("", false);
            return;
        }

        var aspect = signal.Aspect;
        // Reset before the switch, so the action button never releases a hand-set aspect on a
        // signal that is no longer hand-set.
        signalReleasesManual = false;
        var controller = signal.ControllerName;
        var wait = signal.Reason;
        SignalText = signal.ControlledBy switch
        {
            "manual" => name + " shows " + aspect + " because you set it by hand. Click the signal for its next aspect, or let the signal rules set it again.",
            "rule" => SignalAspectText.Controlled(name, aspect, "rule", signal.ControllerName)
                + (signal.CanHold ? " You can hold it at Stop." : ""),
            "held-by-you" => name + " shows " + aspect + " because you are holding it at Stop. Release it and the signal rules set it again.",
            "held" => name + " shows " + aspect + " because it is held at Stop" + (wait is { Length: > 0 } ? " (" + wait + ")." : "."),
            "route" => $"{name} shows {aspect}. The route {controller ?? "through it"} sets it, so a click does not change it.",
            "automation" => $"{name} shows {aspect}. An automation rule set the route {controller ?? "through it"}, so a click does not change it.",
            _ => (signal.CanSetAspect ? name + " shows " + aspect + ". The signal rules set it from the track and routes ahead. Click the signal to set it by hand, Stop first." : name + " shows " + aspect + ". The signal rules set it from the track and routes ahead, so a click does not change it. You can hold it at Stop."),
        };
        // A signal you hold can be released, a hand-set one handed back to the rules, and one set by the rules or a route held at Stop.
        if (signal.ControlledBy == "held-by-you" && signal.CanRelease)
            SetSignalAction("Release", false);
        else if (signal.ControlledBy == "manual")
        {
            signalReleasesManual = true;
            SetSignalAction("Let the rules set it", false);
        }
        else if (signal.ControlledBy is "rules" or "route" or "rule" && signal.CanHold)
            SetSignalAction("Hold at Stop", true);
        else
            SetSignalAction("", false);
    }

    private void SetSignalAction(string label, bool holds)
    {
        signalHolds = holds;
        SignalActionLabel = label;
        OnPropertyChanged(nameof(HasSignalAction));
    }

    [RelayCommand(CanExecute = nameof(HasSignalAction))]
    private Task SignalAction() => signalNode is not { } node || !HasSignalAction
        ? Task.CompletedTask
        : LastSignalTask = signalReleasesManual ? SetAspectAsync(node, SignalTitle, "Calculated") : HoldAsync(node, signalHolds);

    private async Task HoldAsync(Guid node, bool hold)
    {
        DriveCommandResult result;
        try { result = await drive.HoldSignalAsync(node, hold); }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: {Action} signal {Signal} failed.", hold ? "holding" : "releasing", node);
            result = DriveCommandResult.Refused("drive_signal_uncertain",
                "RenvaTor cannot tell whether the signal took that. Click it again to see.");
        }
        if (disposed || signalNode != node) return;
        Board.RefreshNow();
        if (!result.Accepted)
        {
            SignalText = result.Message;
            SetSignalAction("", false);
            return;
        }
        // The card is read again after an accepted hold or release, so its text and action match
        // what the command station now reports.
        await ReadSignalAsync(node, SignalTitle);
    }

    [RelayCommand]
    private void CloseSignal()
    {
        signalNode = null;
        SignalTitle = "";
        SignalText = "";
        SetSignalAction("", false);
    }

    private (Guid Train, string Name)? runToTrain;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPickingDestination))]
    public partial string RunToPrompt { get; set; }

    /// <summary>Asking for a destination rather than a block, so the next board click is the answer and not the start of a placement.</summary>
    public bool IsPickingDestination => RunToPrompt.Length > 0;
    public Task? LastRunToTask { get; private set; }

    public bool CanRunTo => SelectedEngine?.IsPlaced == true && IsRunning && !IsBusy;

    /// <summary>Asks for the block and waits; the train does not move until a block is clicked, so the act of asking has nothing to abandon.</summary>
    [RelayCommand(CanExecute = nameof(CanRunTo))]
    private void RunTo()
    {
        var engine = SelectedEngine;
        if (engine is not null) BeginRunTo(engine.TrainId, engine.Name);
    }

    /// <summary>The train menu's Run to entry; it asks the same way the button does.</summary>
    private BlockMenuItem RunToMenuEntry(TrainPlacementTrain train, string suffix)
    {
        if (!IsRunning) return new BlockMenuItem(BlockAction.RunTo, "Run to..." + suffix, null, "Your layout is not running.", train.TrainId, null);
        return new BlockMenuItem(BlockAction.RunTo, "Run to..." + suffix, () =>
        {
            BeginRunTo(train.TrainId, train.Name);
            return Task.CompletedTask;
        }, train.IsStopped ? null : train.Name + " is moving. Stop it first.", train.TrainId, null);
    }

    private void BeginRunTo(Guid trainId, string name)
    {
        runToTrain = (trainId, name);
        RunToPrompt = "Click the block " + name + " should run to. Press Escape to cancel.";
    }

    [RelayCommand]
    private void CancelRunTo()
    {
        runToTrain = null;
        RunToPrompt = "";
        // Cancelling moves the mark back to the selected train's own block, or clears it when none
        // is selected.
        Board.MarkBlock(SelectedEngine?.Train.BlockId);
    }

    /// <summary>
    /// A board click while asking for a destination. Returns false for anything that is not a block; Escape clears the prompt as well, and it
    /// goes the moment the train has been sent.
    /// </summary>
    public bool HandleDestinationClick(Guid cellId, SwitchboardBand band)
    {
        // Returns false when no destination is being asked for, so the caller handles the click as
        // usual.
        if (!IsPickingDestination || runToTrain is not { } asked) return false;
        if (Board.BlockAt(cellId, band) is not { } block) return false;

        // The prompt is cleared before the send, so a second board click is not taken as another
        // destination for the same train.
        runToTrain = null;
        RunToPrompt = "";
        // Drawn provisionally until the report says where it stops, which may be the block asked for or the last one before a dark one.
        Board.MarkBlock(block.NodeId);
        LastRunToTask = RunToCoreAsync(asked.Train, asked.Name, block.NodeId, block.Name);
        return true;
    }

    private async Task RunToCoreAsync(Guid train, string name, Guid block, string blockName)
    {
        DriveCommandResult result;
        try { result = await drive.RunToAsync(train, block); }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Drive: Run to failed for {Train}.", train);
            result = DriveCommandResult.Refused("drive_run_to_uncertain",
                $"RenvaTor cannot tell whether {name} started for {blockName}. Look at the engines list, and use Stop if it is moving.");
        }
        if (disposed) return;
        string text = result.Accepted
            ? result.StopsAtBlockId is { } stops
                ? $"{name} is running toward {blockName} and stops at {Board.BlockName(stops) ?? "the last block before it"}: {blockName} is dark track with no detection beyond it, so drive {name} in by hand from there."
                : name + " is running to " + blockName + "."
            : RunToRefusalText.BlockLengthRefusal(result.Reason, result.BlockId, Board.BlockName) ?? result.Message;
        ThrottleMessage = text;
        // It did not, so the block must stop reading as the destination it is no longer.
        if (!result.Accepted) Board.MarkBlock(SelectedEngine?.Train.BlockId);
        // Colours follow within a second; this brings the roster and the throttle with it.
        Board.RefreshNow();
        await RefreshEnginesAsync();
    }

    // ---- laps ----

    public Task? LastLapTask { get; private set; }

    // Laps are counted for a train standing in a block on a running layout.
    public bool ShowsLaps => SelectedEngine?.IsPlaced == true && IsRunning;
    public bool IsCountingLaps => SelectedEngine?.Train.Lap is not null;
    public bool CanCountLapsHere => SelectedEngine?.IsPlaced == true && IsRunning && !IsBusy && !IsCountingLaps;
    public bool CanChangeLaps => IsCountingLaps && IsRunning && !IsBusy;

    public string LapStatusText
    {
        get
        {
            var lap = SelectedEngine?.Train?.Lap;
            if (lap is null) return "";
            string last = lap.LastLapMilliseconds is { } ms
                ? $"Laps: {lap.Laps}, last lap {DriveEngineRow.LapTime(ms)}."
                : lap.Laps == 0 ? "A lap counts each time it comes back into " + lap.BlockName + " running this way."
                    : $"Laps: {lap.Laps}. The lap time shows after the next lap.";
            return "Counting laps in " + lap.BlockName + ". " + last;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCountLapsHere))]
    private Task CountLapsHere()
    {
        var engine = SelectedEngine;
        // Lap actions are sent as fixed action strings; the message below matches on those same
        // strings.
        return engine is null ? Task.CompletedTask : LastLapTask = LapCoreAsync(engine, "lap-start");
    }

    [RelayCommand(CanExecute = nameof(CanChangeLaps))]
    private Task ResetLaps()
    {
        var engine = SelectedEngine;
        return engine is null ? Task.CompletedTask : LastLapTask = LapCoreAsync(engine, "lap-reset");
    }

    [RelayCommand(CanExecute = nameof(CanChangeLaps))]
    private Task StopCountingLaps()
    {
        var engine = SelectedEngine;
        return engine is null ? Task.CompletedTask : LastLapTask = LapCoreAsync(engine, "lap-stop");
    }

    private async Task LapCoreAsync(DriveEngineRow engine, string action)
    {
        var result = await Guarded(() => drive.LapsAsync(engine.TrainId, action));
        if (disposed) return;
        if (!result.Accepted)
        {
            ThrottleMessage = result.Message;
            return;
        }
        await RefreshEnginesAsync();
        // The refresh awaits, so the page may have been disposed in between.
        if (disposed) return;
        // Read after the refresh, so the block named is the one the lap counter now reports. It
        // falls back to the row's block, then to generic words.
        string block = engine.Train.Lap?.BlockName ?? engine.BlockName ?? "its block";
        ThrottleMessage = action switch
        {
            "lap-start" => $"Counting laps for {engine.Name} each time it comes back into {block} running this way. Choose Reset laps to start again from zero.",
            "lap-reset" => $"Laps for {engine.Name} are back to zero. The next lap counts when it comes back into {block}.",
            _ => "RenvaTor stopped counting laps for " + engine.Name + ". Choose Count laps here to count again.",
        };
    }

    private void NotifyLaps()
    {
        foreach (var name in new[]
        {
            nameof(ShowsLaps), nameof(IsCountingLaps), nameof(CanCountLapsHere), nameof(CanChangeLaps), nameof(LapStatusText),
        }) OnPropertyChanged(name);
        CountLapsHereCommand.NotifyCanExecuteChanged();
        ResetLapsCommand.NotifyCanExecuteChanged();
        StopCountingLapsCommand.NotifyCanExecuteChanged();
    }
}

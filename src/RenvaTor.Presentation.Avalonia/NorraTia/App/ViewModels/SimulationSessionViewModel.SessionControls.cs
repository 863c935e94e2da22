/*
 * Holds the session view model's commands, its derived display and permission properties, and its
 * periodic refresh of the simulation session. The constructor must run on the UI thread; it builds
 * each command with a predicate over the state properties, runs the other initializers, and only
 * then subscribes to the client's Changed event. Most predicates reduce to Active or ScopeCurrent
 * plus the observed, busy, disposed and departing flags and the current session snapshot. After
 * InitializeAsync, a 250 ms loop calls RefreshAsync, which shares one in-flight read among all
 * callers and stamps it with the current command epoch.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Throws if called off the UI thread or with a null client; context is stored unchecked, and
    /// the display preferences and train placement are only passed to their initializers.
    /// </summary>
    public SimulationSessionViewModel(ISimulationSessionClient client,
        NativeSimulationContext context,
        Func<string, CancellationToken, Task<string>>? savePdfPicker = null,
        Action? openPhysicalSession = null,
        ITrainPlacementControl? trainPlacement = null,
        ViewerDisplayPreferences? display = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        Context = context;
        this.savePdfPicker = savePdfPicker;
        this.openPhysicalSession = openPhysicalSession;
        OpenPhysicalSessionCommand = new RelayCommand(() =>
        {
            // The condition is checked again because Execute can be called directly without
            // CanExecute, and the callback may be null.
            if (CanOpenPhysicalSession) this.openPhysicalSession?.Invoke();
        }, () => CanOpenPhysicalSession);
        InitializeEpisodeCommands();
        StartCommand = new AsyncRelayCommand(() => StartAsync(), () => CanStartChosenSession);
        ApplyThrottleCommand = new AsyncRelayCommand(() => ApplyThrottleAsync(), () => CanDrive);
        PlaceTrainCommand = new AsyncRelayCommand(() => PlaceTrainAsync(), () => CanPlace);
        StopAllCommand = new AsyncRelayCommand(() => StopAsync(), () => CanStop);
        StopTrainCommand = new AsyncRelayCommand(() => StopAsync(SelectedTrain?.TrainId), () => CanStop && SelectedTrain is not null);
        PauseCommand = new AsyncRelayCommand(() => SendAsync("pause"), () => CanPause);
        ResumeCommand = new AsyncRelayCommand(() => SendAsync("resume"), () => CanResume);
        SaveCommand = new AsyncRelayCommand(() => SendAsync("save"), () => CanSave);
        EndCommand = new AsyncRelayCommand(() => SendAsync("end"), () => CanEnd);
        // Unlike the other commands, refresh stays enabled while busy, since RefreshAsync reuses a
        // read that is already running.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => ScopeCurrent && !disposed && !departing);
        InitializeRestricted();
        InitializeDispatch();
        InitializeClock();
        InitializeSchedules();
        InitializeOperations();
        InitializePaperwork();
        InitializeRecovery();
        InitializeFormation();
        InitializeFreight();
        InitializeIndustry();
        InitializeTrackWork();
        InitializeInspection();
        InitializeUsage();
        InitializeMechanic();
        InitializeDiagram();
        InitializeBlockActions(trainPlacement);
        InitializeBlockEndLocks(display);
        InitializeStartingPositions();
        // Subscribing last means a Changed event cannot reach a handler before every command and
        // initializer is in place.
        client.Changed += OnClientChanged;
    }

    public NativeSimulationContext Context { get; }
    public SimulationSessionSnapshot? Session => session;
    public ObservableCollection<SimulationTrainViewModel> Trains { get; } = new();
    public ObservableCollection<SimulationPlacementEdge> PlacementEdges { get; } = new();
    public string Title => (ShowPhysicalSessionChoice ? "Start Session · " : "Simulation · ") +
                           Context.LayoutName;
    /// <summary>
    /// The physical layout choice only appears when a callback was supplied and there is either no
    /// session or the last one has ended.
    /// </summary>
    public bool ShowPhysicalSessionChoice => openPhysicalSession is not null && (session is null || session.Status == "ended");
    public bool CanOpenPhysicalSession => ShowPhysicalSessionChoice && CanStart;
    public string WorkspaceDescription => ShowPhysicalSessionChoice
        ? "Choose your physical layout or a simulation. Opening controls does not start a train."
        : "Virtual trains only. No physical hardware is controlled.";
    public string Message => message;
    public ImmutableArray<string> RuleAuthoringWarnings =>
        session?.Automation?.AuthoringWarnings ?? ImmutableArray<string>.Empty;
    public bool HasRuleAuthoringWarnings => !RuleAuthoringWarnings.IsEmpty;
    public string ExcludedTrainsText
    {
        get
        {
            SimulationSessionSnapshot? snapshot = session;
            return snapshot is null || snapshot.ExcludedTrains.IsDefaultOrEmpty
                ? ""
                : string.Join(Environment.NewLine,
                    snapshot.ExcludedTrains.Select(ExcludedSentence));
        }
    }
    public bool HasExcludedTrains => ExcludedTrainsText.Length > 0;
    /// <summary>
    /// Checks run in priority order: a scope change hides recovery and session status, and any
    /// status other than the four named ones shows the fault text.
    /// </summary>
    public string StatusText => !ScopeCurrent
        ? "Account, layout or backend changed. Controls are unavailable."
        : recoveryRequired
            ? "Review the saved state before starting this edited layout."
            : session is null
                ? ShowPhysicalSessionChoice ? "Choose where to run" : "Ready to start a local simulation"
                : !observed ? "Simulation observation unavailable. Refresh to reconcile."
                : session.Status switch
                {
                    "running" => session.Profile == "OperatingSession"
                        ? "Operating session running"
                        : "Arcade simulation running",
                    "paused" => session.Profile == "OperatingSession"
                        ? "Operating session paused"
                        : "Arcade simulation paused",
                    "ending" => "Simulation is ending and saving",
                    "ended" => "Simulation ended",
                    _ => "Simulation held after a fault",
                };
    /// <summary>
    /// A revision of zero or less means no save has been acknowledged, even when a session exists.
    /// </summary>
    public string SavedText => session is null || session.SavedStateRevision <= 0L
        ? "No session state save acknowledged yet."
        : string.Format(CultureInfo.InvariantCulture,
            "Saved locally, state revision {0}.", session.SavedStateRevision);
    public bool IsBusy => busy || stopWaiting;
    public bool HasSession => session is not null;
    public bool HasTrains => Trains.Count > 0;
    public bool NoTrains => HasSession && !HasTrains;
    public bool HasPlacementEdges => PlacementEdges.Count > 0;
    /// <summary>
    /// Starting requires observed to be true even when there is no session yet, so a failed
    /// observation blocks a fresh start.
    /// </summary>
    public bool CanStart => ScopeCurrent && !disposed && !departing && !IsBusy && observed &&
                            (session is null || session.Status == "ended");
    /// <summary>
    /// Driving needs a running session and a selected train that sits on an edge, has no drive
    /// refusal and passes the engineer check.
    /// </summary>
    public bool CanDrive => Active && observed && !IsBusy && session?.Status == "running" &&
                            SelectedTrain?.Observation.EdgeId is not null &&
                            SelectedTrain.Observation.DriveRefusal is null &&
                            CanDriveEngineerTrain(SelectedTrain.TrainId);
    /// <summary>
    /// Placement needs requested and effective steps of at most 1, a length of 1 to 1,000,000 and
    /// an offset inside the edge; for example, offset 600 on a 500 mm edge is rejected.
    /// </summary>
    public bool CanPlace => Active && observed && !IsBusy && SelectedTrain is not null &&
                            SelectedEdge is not null && SelectedTrain.Observation.RequestedStep <= 1 &&
                            SelectedTrain.Observation.EffectiveStep <= 1 &&
                            TrainLength is > 0 and <= 1000000 &&
                            PlacementOffset >= 0 && (double)PlacementOffset.Value <= SelectedEdge.LengthMm;
    public bool CanStop => Active;
    public bool CanPause => Active && observed && !IsBusy && session?.Status == "running";
    public bool CanResume => Active && observed && !IsBusy && session?.Status == "paused";
    public bool CanSave => Active && !IsBusy;
    public bool CanEnd => Active && !IsBusy;
    private bool Active => ScopeCurrent && !disposed && !departing &&
                           session is not null && session.Status != "ended";
    /// <summary>
    /// Once the client's simulation context differs from the one captured at construction, Active
    /// and CanStart turn false and refresh stops.
    /// </summary>
    private bool ScopeCurrent => client.SimulationContext == Context;

    public SimulationTrainViewModel? SelectedTrain
    {
        get => selectedTrain;
        set
        {
            // Drafts are compared by train id, so choosing another view model instance for the
            // same train keeps formation and freight edits.
            Guid? previous = selectedTrain?.TrainId;
            if (!SetProperty(ref selectedTrain, value)) return;
            if (previous != value?.TrainId)
            {
                ResetFormation();
                ResetFreight();
            }
            // Writing the field directly avoids the setter's lengthEdited flag; 1,500,000 mm is
            // clamped to 1,000,000, and a null selection gives 0, which fails CanPlace.
            trainLength = (decimal)Math.Clamp(value?.Observation.LengthMm ?? 0, 0, 1000000);
            lengthEdited = false;
            OnPropertyChanged(nameof(TrainLength));
            NotifyState();
        }
    }

    public SimulationPlacementEdge? SelectedEdge
    {
        get => selectedEdge;
        set
        {
            if (!SetProperty(ref selectedEdge, value)) return;
            // The default offset is the larger of train length and half the edge, capped at the
            // edge length and 1e9; for an 800 mm edge, a 300 mm train gives 400 and a 1000 mm
            // train gives 800.
            PlacementOffset = value is null ? 0 : (decimal)Math.Min(
                Math.Max((double)(TrainLength ?? 0), value.LengthMm / 2),
                Math.Min(value.LengthMm, 1e9));
            NotifyState();
        }
    }

    public decimal? PlacementOffset
    {
        get => placementOffset;
        // Changes re-evaluate state because CanPlace bounds the offset; PlacementForward is read
        // by no predicate and skips NotifyState.
        set { if (SetProperty(ref placementOffset, value)) NotifyState(); }
    }
    public bool PlacementForward { get => placementForward; set => SetProperty(ref placementForward, value); }
    public decimal? TrainLength
    {
        get => trainLength;
        set
        {
            // Only user-set values mark the length as edited; the train selection resets this
            // flag.
            if (SetProperty(ref trainLength, value))
            {
                lengthEdited = true;
                NotifyState();
            }
        }
    }

    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand OpenPhysicalSessionCommand { get; }
    public AsyncRelayCommand ApplyThrottleCommand { get; }
    public AsyncRelayCommand PlaceTrainCommand { get; }
    public AsyncRelayCommand StopAllCommand { get; }
    public AsyncRelayCommand StopTrainCommand { get; }
    public AsyncRelayCommand PauseCommand { get; }
    public AsyncRelayCommand ResumeCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand EndCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// Polling starts only while the field still equals Task.CompletedTask, so a second call does
    /// not start another loop.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RefreshAsync();
        if (!disposed && polling == Task.CompletedTask) polling = PollAsync();
    }

    private async Task PollAsync()
    {
        try
        {
            while (!disposed)
            {
                // Cancelling the lifetime token ends the wait; the catch filter swallows the
                // cancellation only when it came from that token.
                await Task.Delay(TimeSpan.FromMilliseconds(250), lifetime.Token);
                // Skipped ticks continue rather than exit, so polling resumes by itself once a
                // session is running and the scope and busy state allow it.
                if (disposed || departing || !ScopeCurrent || busy || session is null || session.Status == "ended") continue;
                await RefreshAsync();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    public Task RefreshAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (disposed || departing || !ScopeCurrent)
        {
            NotifyState();
            return Task.CompletedTask;
        }
        // Concurrent callers receive the same unfinished read, so at most one read is in flight at
        // a time.
        if (!read.IsCompleted) return read;
        // The epoch is read before the read starts, so the read carries the command epoch current
        // at that moment.
        long epoch = commandEpoch;
        return read = ReadCoreAsync(epoch);
    }
}

/*
 * Backs the hardware setup screen for one layout. It holds the layout's hardware connections and
 * an add/edit form, and carries state for device detection, a system checklist, passive hardware
 * learning with a durable candidate review, live connection status and micro-node status. Every
 * service is optional: the parameterless constructor passes no catalog and no layout context, and
 * each capability property checks whether its service was supplied. The constructor records the
 * layout selected at that moment, starts loading into Ready, then begins the connection and
 * micro-node watches. The Can* properties combine layout binding, briefcase scope, busy and
 * learning flags and the review flags, so the view's command availability follows state changes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    private readonly IHardwareConnectionCatalog? _catalog;
    private readonly IHardwareDetectionClient? _detectionClient;
    private readonly IHardwareLearnerClient? _learner;
    private readonly IHardwareLearnPersistenceClient? _learnPersistence;
    private readonly IRosterCatalog? _rosterCatalog;
    private readonly IPreflightCheckService? _preflight;
    private readonly ICurrentLayoutContext? _layoutContext;
    private readonly IBriefcaseContext? _briefcaseContext;
    private readonly ILogger? _logger;
    private readonly ISessionContextCoordinator? _sessionContext;
    private readonly Action? _openConnectionControls;
    private int _packageGeneration;
    /// <summary>
    /// Set once in the constructor from the layout selected at that time. It is Guid.Empty when
    /// there was no layout context or no selection, and HasLayout reads that as having no layout.
    /// </summary>
    private readonly Guid _layoutId;
    /// <summary>
    /// Defaults to 500 ms when the constructor receives no interval.
    /// </summary>
    private readonly TimeSpan _learnPollInterval;
    /// <summary>
    /// When true, IsBoundToCurrentLayout is always true and CanLearn no longer requires a layout.
    /// </summary>
    private readonly bool _allowUnfilteredLearning;
    private readonly object _learnGate = new();
    /// <summary>
    /// Created with one slot, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _learnDeactivationGate = new(1, 1);
    private CancellationTokenSource? _learnPollCts;
    private Guid? _ownedLearnSessionId;
    private long _learnLifecycleEpoch;
    private bool _learnStopInProgress;
    private bool _suppressLearnPollingRestart;
    private bool _durableLearnReviewOpen;
    private bool _durableLearnBeginOutcomeUncertain;
    private bool _learnEvidenceWritePending;
    private bool _explicitLearnRecoveryFailed;
    private PersistedHardwareLearnSession? _lastPersistedLearnSession;
    private HardwareLearnSnapshot? _latestOwnedLearnSnapshot;
    /// <summary>
    /// Volatile so that reads on any thread see the latest write. CanLearn,
    /// PrepareForNavigationAsync and OpenConnectionControls all read it, and a disposed instance
    /// neither blocks navigation nor opens controls.
    /// </summary>
    private volatile bool _isDisposed;
    [ObservableProperty] private int _openSlotCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormTitle)),
     NotifyPropertyChangedFor(nameof(CanOpenConnectionControls))]
    private bool _isEditing;
    // isEditing drives FormTitle too: only change it through the editing lifecycle so the
    // header can never be left claiming the wrong intent.
    private Guid? _editingId;
    private string? _editingDriverConfig;
    private string? _editingOriginalDriverType;
    private string? _editingOriginalConnectionString;
    private DetectedHardwareDevice? _editingDetectedDevice;
    private int _editingOriginalSortOrder;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectionPlaceholder)),
     NotifyPropertyChangedFor(nameof(ConnectionHint))]
    private HardwareDriver _selectedDriver;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(CanSaveLearnReviews)),
     NotifyPropertyChangedFor(nameof(CanRetryLearnEvidence)),
     NotifyPropertyChangedFor(nameof(CanAbortLearnReview)),
     NotifyPropertyChangedFor(nameof(CanMutateHardware)),
     NotifyPropertyChangedFor(nameof(CanOpenConnectionControls))]
    private bool _isBusy;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsDetecting)),
     NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private HardwareDetectionWizardViewModel? _wizard;
    private DetectedHardwareDevice? _pendingDetectedDevice;
    private int _learnReviewBuildCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStartLearning)),
     NotifyPropertyChangedFor(nameof(CanAdjustLearnConfidenceThreshold)),
     NotifyPropertyChangedFor(nameof(CanSaveLearnReviews)),
     NotifyPropertyChangedFor(nameof(CanRetryLearnEvidence)),
     NotifyPropertyChangedFor(nameof(CanAbortLearnReview))]
    private bool _isLearning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStartLearning)),
     NotifyPropertyChangedFor(nameof(CanSaveLearnReviews)),
     NotifyPropertyChangedFor(nameof(CanRetryLearnEvidence)),
     NotifyPropertyChangedFor(nameof(CanAbortLearnReview))]
    private bool _isStartingLearn;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(CanSaveLearnReviews)),
     NotifyPropertyChangedFor(nameof(CanRetryLearnEvidence)),
     NotifyPropertyChangedFor(nameof(CanAbortLearnReview))]
    private Guid? _learnSessionId;
    private long _lastLearnActivitySequence;
    private bool _learnReviewInputKnown;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsCheckingSystem)),
     NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private HardwareChecklistViewModel? _checklist;
    private readonly IHardwareConnectionRuntime? _connectionRuntime;
    private CancellationTokenSource? _connectionWatch;
    private bool _connectionActing;
    private Task? _connectionObservation;
    private bool _firstConnectionAsked;
    private IHardwareDetectionClient? _firstConnectionClient;
    private FirstConnectionPhase _firstConnectionPhase;
    public const double FirstConnectionConfidence = 0.8;
    private string? _firstConnectionSystem;
    private string? _firstConnectionMessage;
    private readonly IMicroNodeStatusService? _microNodes;
    private CancellationTokenSource? _microNodeWatch;
    private Task? _microNodeObservation;
    private bool _showMicroNodes;
    private string? _microNodePairing;

    public ObservableCollection<HardwareConnection> Connections { get; } = new();

    /// <summary>
    /// Seeded from HardwareDriverCatalog.Drivers. The constructor selects element 0 of that
    /// catalog, so the catalog must hold at least one driver or construction throws.
    /// </summary>
    public ObservableCollection<HardwareDriver> Drivers { get; } = new(HardwareDriverCatalog.Drivers);

    /// <summary>
    /// Shown until the initial load replaces it.
    /// </summary>
    [ObservableProperty] private string _status = "Loading hardware connections…";
    private readonly List<Guid> _openSlotIds = new();
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _connectionString = string.Empty;
    [ObservableProperty] private bool _canTrackPower = true;
    [ObservableProperty] private bool _canLocoControl = true;
    [ObservableProperty] private bool _canTurnoutControl = true;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _autoConnect = true;

    public ObservableCollection<HardwareConnection> DetectionTargets { get; } = new();

    public ObservableCollection<HardwareLearnCandidate> LearnCandidates { get; } = new();

    public ObservableCollection<string> LearnActivityLines { get; } = new();


    public ObservableCollection<HardwareLearnCandidateReview> LearnCandidateReviews { get; } = new();

    public ObservableCollection<RosterItem> LearnRosterItems { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLearnRosterFailure))]
    private string _learnRosterFailure = string.Empty;

    public ObservableCollection<HardwareLearnConnectionChoice> LearnConnectionChoices { get; } = new();

    [ObservableProperty]
    private string _learnStatus = "Listen passively for sensor, turnout, throttle, function, and transponder activity.";
    [ObservableProperty]
    private string _learnCapabilityNotice = "Signal and accessory learning remain unavailable until their protocol evidence is implemented.";
    /// <summary>
    /// The review inputs start as empty arrays, so they are never null.
    /// </summary>
    private HardwareLearnCandidate[] _learnReviewLive = Array.Empty<HardwareLearnCandidate>();
    private string[] _learnReviewSources = Array.Empty<string>();
    private PersistedHardwareLearnCandidate[] _learnReviewPersisted = Array.Empty<PersistedHardwareLearnCandidate>();
    /// <summary>
    /// Live connection state, keyed by connection id.
    /// </summary>
    private readonly Dictionary<Guid, HardwareConnectionLiveState> _liveStates = new();
    private DateTimeOffset _settleUntil = DateTimeOffset.MinValue;

    public ObservableCollection<HardwareConnectionRowViewModel> ConnectionRows { get; } = new();

    private readonly List<DetectedHardwareDevice> _firstConnectionDevices = new();

    public ObservableCollection<FirstConnectionOffer> FirstConnectionOffers { get; } = new();

    /// <summary>
    /// A fixed set of three systems, each pairing a code with its display label.
    /// </summary>
    public IReadOnlyList<FirstConnectionSystem> FirstConnectionSystems { get; } =
    [
        new FirstConnectionSystem("LOCONET", "Digitrax (LocoNet)"),
        new FirstConnectionSystem("NCE", "NCE"),
        new FirstConnectionSystem("DCC_EX", "DCC-EX"),
    ];

    private string _microNodeSummary = "";

    public ObservableCollection<MicroNodeRowViewModel> MicroNodeRows { get; } = new();

    /// <summary>
    /// Passes null for the catalog and the layout context, which gives an instance with no layout
    /// (HasLayout is false) and no backing services.
    /// </summary>
    public HardwareSetupViewModel()
        : this(null, null)
    {
    }

    public HardwareSetupViewModel(
        IHardwareConnectionCatalog? catalog,
        ICurrentLayoutContext? layoutContext,
        IHardwareDetectionClient? detectionClient = null,
        IPreflightCheckService? preflight = null,
        IHardwareLearnerClient? learner = null,
        TimeSpan? learnPollInterval = null,
        bool allowUnfilteredLearning = false,
        IHardwareLearnPersistenceClient? learnPersistence = null,
        IRosterCatalog? rosterCatalog = null,
        IBriefcaseContext? briefcaseContext = null,
        ILogger? logger = null,
        ISessionContextCoordinator? sessionContext = null,
        Action? openConnectionControls = null,
        IHardwareConnectionRuntime? connectionRuntime = null,
        IMicroNodeStatusService? microNodes = null)
    {
        _catalog = catalog;
        _connectionRuntime = connectionRuntime;
        _microNodes = microNodes;
        // Keeps ConnectionRows in step with Connections on every add, remove or reset. It is
        // subscribed before LoadAsync starts, so rows added by the first load are also reflected.
        Connections.CollectionChanged += (_, _) => RebuildConnectionRows();
        _logger = logger;
        _sessionContext = sessionContext;
        _openConnectionControls = openConnectionControls;
        _detectionClient = detectionClient;
        _preflight = preflight;
        _learner = learner;
        _learnPersistence = learnPersistence;
        _rosterCatalog = rosterCatalog;
        _layoutContext = layoutContext;
        _briefcaseContext = briefcaseContext;
        _learnPollInterval = learnPollInterval ?? TimeSpan.FromMilliseconds(500);
        _allowUnfilteredLearning = allowUnfilteredLearning;
        // The layout is read only here. Later changes to the context do not move _layoutId;
        // IsBoundToCurrentLayout compares the two instead.
        var selection = layoutContext?.Current;
        _layoutId = selection?.LayoutId ?? Guid.Empty;
        LayoutName = selection?.LayoutName;
        // Writes the backing field directly, so no change notification fires during construction.
        _selectedDriver = HardwareDriverCatalog.Drivers[0];
        if (_briefcaseContext is not null)
        {
            // Subscribed only when a briefcase context exists. HasNativeHardwareScope treats a
            // missing context as operating locally.
            _briefcaseContext.Changed += OnBriefcaseContextChanged;
        }

        // The load is started but not awaited here. Ready exposes the task so callers can wait for
        // the first load to finish.
        Ready = LoadAsync();
        // The connection and micro-node watches start after the load has begun, not after it has
        // completed.
        StartConnectionWatch();
        StartMicroNodeWatch();
    }

    public string? LayoutName { get; }

    public Guid LayoutId => _layoutId;

    public Task Ready { get; }

    public bool HasLayout => _layoutId != Guid.Empty;

    public bool IsBoundToCurrentLayout
    {
        get
        {
            // Unfiltered learning skips the layout check entirely, even when no layout was
            // captured.
            if (_allowUnfilteredLearning)
            {
                return true;
            }

            // True only when a layout was captured and that layout is still the current selection.
            // For example, if layout A was captured and the user now has B selected, or has
            // nothing selected, the result is false.
            return _layoutId != Guid.Empty && _layoutContext?.Current?.LayoutId == _layoutId;
        }
    }

    public bool IsEmpty => Connections.Count == 0;

    public bool HasNativeHardwareScope => _briefcaseContext is null || _briefcaseContext.IsOperatingLocally;

    /// <summary>
    /// Both conditions must hold: a layout is bound, and hardware is operated locally rather than
    /// through a remote briefcase.
    /// </summary>
    public bool CanConfigureHardware => HasLayout && HasNativeHardwareScope;

    public bool IsOperatingSessionActive => _sessionContext?.Current is not null;

    public string OperatingSessionLockNotice =>
        "Hardware changes are locked while an operating session is running. End the session first, then configure hardware here.";

    /// <summary>
    /// For example, with a layout and local scope but an operating session running, this is false
    /// until the session ends, even when nothing is busy.
    /// </summary>
    public bool CanMutateHardware => CanConfigureHardware && !IsBusy && !IsOperatingSessionActive;

    public bool HasConnectionControls => _openConnectionControls is not null;

    /// <summary>
    /// Also blocked while the add/edit form is in editing mode.
    /// </summary>
    public bool CanOpenConnectionControls => HasConnectionControls && HasLayout && !IsBusy && !IsEditing;

    [RelayCommand]
    private async Task OpenConnectionControls()
    {
        // Checks the preconditions and then asks the navigation guard, which refuses while a learn
        // capture runs or is starting.
        if (!CanOpenConnectionControls || !await PrepareForNavigationAsync())
        {
            return;
        }

        // Checked again after the await, since busy, editing or dispose state can change before
        // the guard's result is used.
        if (CanOpenConnectionControls && !_isDisposed)
        {
            _openConnectionControls?.Invoke();
        }
    }

    /// <summary>
    /// When the first-connection panel is shown, the empty-list message is hidden in its place.
    /// </summary>
    public bool ShowEmptyConnectionMessage => HasNativeHardwareScope && IsEmpty && !ShowFirstConnection;

    /// <summary>
    /// The title reads whether an edit target id is set.
    /// </summary>
    public string FormTitle => _editingId.HasValue ? "Edit connection" : "Add connection";

    /// <summary>
    /// Falls back to generic text when no driver is selected.
    /// </summary>
    public string ConnectionPlaceholder => SelectedDriver?.Placeholder ?? "Connection address";

    public string ConnectionHint => SelectedDriver?.Hint ?? string.Empty;

    public bool IsDetecting => Wizard is not null;

    public bool IsOverlayOpen => IsDetecting || IsCheckingSystem;

    public bool CanDetect => _detectionClient is not null;

    public DetectedHardwareDevice? PendingDetectedDevice => _pendingDetectedDevice;

    /// <summary>
    /// Targets are offered only when a detected device is waiting and there is at least one
    /// connection to apply it to.
    /// </summary>
    public bool HasDetectionTargets => _pendingDetectedDevice is not null && DetectionTargets.Count > 0;

    public string DetectionTargetPrompt =>
        _pendingDetectedDevice is not null
            ? $"Choose where to use {_pendingDetectedDevice.EffectiveDisplayName} on {_pendingDetectedDevice.ConnectionPath}."
            : string.Empty;

    /// <summary>
    /// False once disposed. A null learner counts as not configured.
    /// </summary>
    public bool CanLearn =>
        !_isDisposed
        && (HasLayout || _allowUnfilteredLearning)
        && HasNativeHardwareScope
        && (_learner?.IsConfigured ?? false);

    /// <summary>
    /// A new capture is refused while a durable review is still open, so the review must be saved
    /// or aborted first.
    /// </summary>
    public bool CanStartLearning =>
        CanLearn && IsBoundToCurrentLayout && !IsLearning && !IsStartingLearn && !_durableLearnReviewOpen;

    public bool HasLearnCandidates => LearnCandidates.Count > 0;

    public bool HasLearnActivity => LearnActivityLines.Count > 0;

    public bool HasLearnCaptureState => LearnCaptureState.Length > 0;

    public int LearnReviewBuildCount => _learnReviewBuildCount;

    public bool HasLearnRosterFailure => LearnRosterFailure.Length > 0;

    /// <summary>
    /// Formatted with the current culture. For example, 0.85 formats as 85% under an English
    /// culture.
    /// </summary>
    public string LearnConfidenceThresholdPercent => LearnConfidenceThreshold.ToString("P0");

    /// <summary>
    /// Pending means the candidate's persisted state is Pending, not merely that it has not been
    /// stored.
    /// </summary>
    public bool HasPendingLearnReviews =>
        LearnCandidateReviews.Any(candidate => candidate.PersistedState == HardwareLearnCandidateState.Pending);

    /// <summary>
    /// Counts candidates with no persisted id, that is, evidence not yet written by the persistence
    /// client.
    /// </summary>
    public bool HasUnstoredLearnEvidence =>
        LearnCandidateReviews.Any(candidate => !candidate.PersistedCandidateId.HasValue);

    public bool HasPendingLearnEvidenceWrite => _learnEvidenceWritePending;

    /// <summary>True while a durable learn review is open, saved or not yet aborted.</summary>
    public bool HasOpenLearnReview => _durableLearnReviewOpen;

    /// <summary>
    /// Marks learn evidence as waiting to be written (or written). Every property that reads the
    /// flag is raised only when it actually changes.
    /// </summary>
    private void SetLearnEvidenceWritePending(bool value)
    {
        if (_learnEvidenceWritePending == value) return;
        _learnEvidenceWritePending = value;
        OnPropertyChanged(nameof(HasPendingLearnEvidenceWrite));
        // CanDiscardAfterNavigation is the inverse of this flag, so it changes on every change
        // here.
        OnPropertyChanged(nameof(CanDiscardAfterNavigation));
        OnPropertyChanged(nameof(CanSaveLearnReviews));
        OnPropertyChanged(nameof(CanRetryLearnEvidence));
        OnPropertyChanged(nameof(CanAbortLearnReview));
    }

    /// <summary>
    /// Accepting candidates needs an open durable review on its own layout, with no evidence write
    /// pending and nothing else running.
    /// </summary>
    public bool CanSaveLearnReviews =>
        _durableLearnReviewOpen && LearnSessionId.HasValue && IsBoundToCurrentLayout
        && !IsBusy && !IsLearning && !IsStartingLearn && !_learnEvidenceWritePending;

    /// <summary>
    /// Evidence whose write did not finish can be retried from any layout while nothing else runs.
    /// </summary>
    public bool CanRetryLearnEvidence =>
        _learnEvidenceWritePending && LearnSessionId.HasValue && !IsBusy && !IsLearning && !IsStartingLearn;

    /// <summary>
    /// A retained review, or one whose evidence is still pending, can be aborted from any layout.
    /// </summary>
    public bool CanAbortLearnReview =>
        (_durableLearnReviewOpen || _learnEvidenceWritePending) && LearnSessionId.HasValue
        && !IsBusy && !IsLearning && !IsStartingLearn;

    /// <summary>
    /// The threshold is locked while capturing and while a review built with it stays open.
    /// </summary>
    public bool CanAdjustLearnConfidenceThreshold => !IsLearning && !_durableLearnReviewOpen;

    /// <summary>
    /// Navigation itself is allowed while a write is pending; only discarding the screen afterwards
    /// is refused.
    /// </summary>
    public bool CanDiscardAfterNavigation => !HasPendingLearnEvidenceWrite;

    /// <summary>
    /// Leaving is refused while a learn capture runs or is starting; a pending evidence write does
    /// not hold navigation back, it only keeps the screen from being discarded.
    /// </summary>
    public Task<bool> PrepareForNavigationAsync()
    {
        // A disposed instance never blocks navigation.
        if (!_isDisposed && (IsLearning || IsStartingLearn))
        {
            // Leaves a message for the user explaining why the move was refused.
            LearnStatus = "Hardware learning is still running. Finish or abort it before leaving Hardware Setup.";
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// Re-raises the layout-dependent properties after the current layout selection may have
    /// changed, since _layoutId stays fixed while the context moves.
    /// </summary>
    public void RefreshCurrentLayoutBinding()
    {
        OnPropertyChanged(nameof(IsBoundToCurrentLayout));
        OnPropertyChanged(nameof(CanLearn));
        OnPropertyChanged(nameof(CanStartLearning));
        OnPropertyChanged(nameof(CanSaveLearnReviews));
        // A retained review on another layout can still be retried or aborted there, because those
        // checks do not require the layout binding. Acceptance does require it, so the status
        // message tells the user to switch back to the review's layout.
        if (!IsBoundToCurrentLayout && _durableLearnReviewOpen)
        {
            LearnStatus = "This retained review belongs to " + (LayoutName ?? "the previously selected layout")
                + ". Retry or abort its evidence here, but switch back to that layout before accepting candidates or editing hardware connections.";
        }
    }
}

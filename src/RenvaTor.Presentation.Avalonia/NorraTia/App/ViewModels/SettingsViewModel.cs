using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.Domain.Enums;

namespace NorraTia.App.ViewModels;

/// <summary>Interface + audio preferences.</summary>
public sealed partial class SettingsViewModel : ViewModelBase, IActivatableViewModel, IDisposable
{
    private readonly IUserPreferencesCatalog? _preferences;
    private readonly IInterfaceThemeProvider? _theme;
    private readonly ViewerDisplayPreferences? _display;
    private readonly ILocalClockAttestationClient? _clock;
    private readonly ILogger? _logger;
    private readonly IEngineStateProjection? _engineState;
    private readonly TimeProvider _time;

    /// <summary>When this app run learned that the local clock needs an operator's confirmation.
    /// That learning isn't stored anywhere; the page feeds it into <see cref="ClockReadiness"/> as
    /// the "since" span. <c>null</c> means no such condition is known on this run.</summary>
    private DateTimeOffset? _unverifiedSince;

    /// <summary>While true, observable-property changes are loaded state, not user actions —
    /// they don't push theme previews.</summary>
    private bool _loading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTerminalMode))]
    [NotifyPropertyChangedFor(nameof(IsCrtTuningVisible))]
    private InterfaceStyle _selectedStyle;

    [ObservableProperty]
    private TerminalPhosphorColor _selectedPhosphor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCrtTuningVisible))]
    private bool _crtEffects;

    [ObservableProperty]
    private bool _uppercaseMode;

    [ObservableProperty]
    private bool _highContrast;

    [ObservableProperty]
    private string _selectedLanguage;

    [ObservableProperty]
    private string _selectedStartup;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Whether to display layout placeholders marked as virtual. Applied live via
    /// <see cref="ViewerDisplayPreferences"/> and saved with the interface preferences.</summary>
    [ObservableProperty]
    private bool _showVirtualSignals = true;

    public IReadOnlyList<InterfaceStyle> InterfaceStyles { get; } = System.Enum.GetValues<InterfaceStyle>();
    public IReadOnlyList<TerminalPhosphorColor> PhosphorColors { get; } = System.Enum.GetValues<TerminalPhosphorColor>();

    public IReadOnlyList<string> Languages { get; } =
    [
        "English", "Deutsch", "Français", "Español", "Italiano", "Nederlands", "Polski", "Čeština", "日本語", "中文",
    ];

    public IReadOnlyList<string> StartupActions { get; } =
    [
        "Main Menu", "Resume last session", "Layout Editor",
    ];

    [ObservableProperty]
    private double _masterVolume = 80;

    [ObservableProperty]
    private string _status = "Loading preferences…";

    /// <summary>What the engine last reported about this machine's local clock. Set only by the
    /// refresh and attest paths, which are also where <see cref="_unverifiedSince"/> is tracked;
    /// readiness, the settings section and the notice are all mapped from it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClockReadiness))]
    [NotifyPropertyChangedFor(nameof(ClockReadinessMessage))]
    [NotifyPropertyChangedFor(nameof(IsClockSectionVisible))]
    [NotifyPropertyChangedFor(nameof(OffersClockConfirmation))]
    [NotifyPropertyChangedFor(nameof(ShowsClockValue))]
    [NotifyPropertyChangedFor(nameof(NeedsClockAttestation))]
    [NotifyPropertyChangedFor(nameof(RequiredClockConfirmation))]
    [NotifyPropertyChangedFor(nameof(CanSubmitClockAttestation))]
    [NotifyPropertyChangedFor(nameof(ClockAttestationNotice))]
    [NotifyPropertyChangedFor(nameof(HasClockAttestationNotice))]
    [NotifyPropertyChangedFor(nameof(IsClockAttestationNoticeAlarming))]
    [NotifyPropertyChangedFor(nameof(ClockTechnicalDetail))]
    [NotifyCanExecuteChangedFor(nameof(SubmitClockAttestationCommand))]
    private LocalClockAttestationResult _localClockStatus =
        LocalClockAttestationResult.Unavailable("Clock status has not been read yet.");

    /// <summary>Optional note this operator attaches to the clock confirmation.</summary>
    [ObservableProperty]
    private string _clockConfirmationNote = string.Empty;

    /// <summary>Whether the note field is showing at all. It stays hidden until the operator
    /// chooses to add something.</summary>
    [ObservableProperty]
    private bool _isClockNoteVisible;

    /// <summary>Whether the raw audit detail (<see cref="ClockTechnicalDetail"/>) is expanded.</summary>
    [ObservableProperty]
    private bool _isClockTechnicalDetailVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitClockAttestation))]
    [NotifyCanExecuteChangedFor(nameof(SubmitClockAttestationCommand))]
    private bool _isClockBusy;

    [ObservableProperty]
    private string? _clockActionStatus;

    /// <summary>The instant the clock-date editor is showing. Refreshed on entry and while the page
    /// is shown, because a date field frozen at load would be confidently wrong.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownClockText))]
    private DateTimeOffset _shownClock;

    public SettingsViewModel()
        : this(null, null, null)
    {
    }

    /// <summary>Constructs the runtime ViewModel. When <paramref name="crt"/> is supplied,
    /// its phosphor/scanline/glow tuning sliders are exposed (otherwise neutral defaults).</summary>
    public SettingsViewModel(
        IUserPreferencesCatalog? preferences,
        IInterfaceThemeProvider? theme = null,
        ICrtSettingsProvider? crt = null,
        ILocalClockAttestationClient? clock = null,
        ILogger? logger = null,
        IEngineStateProjection? engineState = null,
        TimeProvider? time = null,
        IPhoneThrottleSettings? phoneThrottles = null,
        IFirstRunDiagnostics? firstRun = null,
        ViewerDisplayPreferences? display = null)
    {
        _preferences = preferences;
        _theme = theme;
        _display = display;
        _clock = clock;
        _logger = logger;
        _engineState = engineState;
        _time = time ?? TimeProvider.System;
        // The shown time is seeded at construction so the date text isn't the default instant
        // before Activate runs.
        _shownClock = _time.GetLocalNow();

        _selectedStyle = default;
        _selectedPhosphor = default;
        _uppercaseMode = true;
        // Language and startup action start at the first entry of each list until preferences say
        // otherwise.
        _selectedLanguage = Languages[0];
        _selectedStartup = StartupActions[0];
        Crt = new CrtSettingsViewModel(crt);
        PhoneThrottles = new PhoneThrottleSettingsViewModel(phoneThrottles);
        FirstRun = new FirstRunDiagnosticsViewModel(firstRun);

        // Ready, not an async void ctor: the constructor fires the load, and callers that need
        // to know it finished await this.
        Ready = LoadAsync();
    }

    public Task Ready { get; }

    public CrtSettingsViewModel Crt { get; }

    /// <summary>The build this copy of RenvaTor runs, for the page's footer.</summary>
    public string VersionText { get; } = "RenvaTor " + NorraTia.RenvaTor.Contracts.PairingContract.GetBuildIdentity();
    public PhoneThrottleSettingsViewModel PhoneThrottles { get; }
    public FirstRunDiagnosticsViewModel FirstRun { get; }
    public bool IsTerminalMode => SelectedStyle == InterfaceStyle.Terminal;
    public bool IsCrtTuningVisible => IsTerminalMode && CrtEffects;

    /// <summary>A confirmation is only possible where a local clock client exists.</summary>
    public bool HasLocalClockControl => _clock is not null;

    /// <summary>The clock's readiness, measured against what the engine says about this
    /// machine's connection. The whole readiness concept lives in
    /// <see cref="ClockReadinessPresentation"/>.</summary>
    public ClockReadinessPresentation ClockReadiness
    {
        get
        {
            var clock = LocalClockStatus;
            // Reachability is null when there is no engine state, when the state is unavailable,
            // or when it carries no reachability measurement.
            var reachable = _engineState?.Current is { IsUnavailable: false } view
                ? view.CloudReachability?.MeasuredReachable
                : null;
            // Elapsed time since this run first saw a reading that needs confirmation, or zero
            // when none is known. For example, if the reading first needed confirmation at
            // 10:00:00 and it is now 10:00:12, the span is 12 s. It grows with wall time even
            // while the engine's answer stays the same.
            var since = _unverifiedSince is { } s ? _time.GetUtcNow() - s : TimeSpan.Zero;
            return ClockReadinessPresentation.Describe(clock, reachable, since);
        }
    }

    /// <summary>Why the clock is or isn't trusted. Mapped through a pure presentation rule
    /// (<see cref="ClockReadinessPresentation"/>).</summary>
    public string ClockReadinessMessage => ClockReadiness.Headline;

    /// <summary>The whole section is shown or hidden together.</summary>
    public bool IsClockSectionVisible => HasLocalClockControl && ClockReadiness.ShowsSettingsSection;

    public bool OffersClockConfirmation => ClockReadiness.OffersConfirmation;

    public bool ShowsClockValue => ClockReadiness.ShowsClockValue;

    /// <summary>The instant the clock-date editor shows, as words, qualified with the local
    /// time zone's name.</summary>
    public string ShownClockText => ShownClock.ToString("dddd, d MMMM yyyy, h:mm tt", System.Globalization.CultureInfo.CurrentCulture)
        + " (" + (_time.LocalTimeZone.IsDaylightSavingTime(ShownClock) ? _time.LocalTimeZone.DaylightName : _time.LocalTimeZone.StandardName) + ")";

    /// <summary>The raw audit detail (never the primary display): the engine's own reason string and
    /// the exact gate flags.</summary>
    public string ClockTechnicalDetail
    {
        get
        {
            // When the status is unavailable its flags are not reported, only the reason.
            if (!LocalClockStatus.Available)
                return "Clock status unavailable: " + LocalClockStatus.Reason;
            return $"Engine clock state: {LocalClockStatus.State}. " +
                $"Reported reason: {(string.IsNullOrWhiteSpace(LocalClockStatus.Reason) ? "(none)" : LocalClockStatus.Reason)}. " +
                $"Operator confirmation recorded this boot: {LocalClockStatus.OperatorAttestedThisBoot}. " +
                $"Ops sessions: {LocalClockStatus.CanStartOpsSession}; telemetry writes: {LocalClockStatus.CanWriteTelemetry}.";
        }
    }

    /// <summary>True when the local clock is genuinely blocking something: the status is available,
    /// no operator confirmation is recorded this boot, and ops sessions or telemetry writes are
    /// refused.</summary>
    public bool NeedsClockAttestation =>
        LocalClockStatus.Available
        && !LocalClockStatus.OperatorAttestedThisBoot
        && (!LocalClockStatus.CanStartOpsSession || !LocalClockStatus.CanWriteTelemetry);

    public string RequiredClockConfirmation =>
        string.IsNullOrWhiteSpace(LocalClockStatus.RequiredConfirmation)
            ? "I HAVE VERIFIED THE SYSTEM CLOCK"
            : LocalClockStatus.RequiredConfirmation;

    /// <summary>The who/when notice for this machine's clock, mapped from
    /// <see cref="LocalClockStatus"/>.</summary>
    public ClockAttestationNotice ClockAttestationNotice
        => ClockAttestationNotice.Describe(LocalClockStatus);

    public bool HasClockAttestationNotice => ClockAttestationNotice.IsVisible;
    public bool IsClockAttestationNoticeAlarming =>
        ClockAttestationNotice.Severity == ClockAttestationNoticeSeverity.Alarm;

    /// <summary>Confirming is offered exactly when readiness offers it and no clock request is
    /// in flight.</summary>
    public bool CanSubmitClockAttestation => OffersClockConfirmation && !IsClockBusy;

    private async Task LoadAsync()
    {
        // Without a preferences catalog there is nothing to load and no preview is pushed, but the
        // clock status is still read.
        if (_preferences is null)
        {
            Status = "Preferences unavailable — showing defaults.";
            await RefreshClockStatusCoreAsync();
            return;
        }

        // This suppresses the change hooks below while the stored values are assigned one by one.
        // Without it the theme would receive several half-loaded previews.
        _loading = true;
        try
        {
            var p = await _preferences.GetInterfaceAsync();
            SelectedStyle = p.InterfaceStyle;
            SelectedPhosphor = p.PhosphorColor;
            CrtEffects = p.CrtEffects;
            UppercaseMode = p.UppercaseMode;
            // The store keeps a "hide" flag while the page exposes a "show" flag, so the value is
            // inverted in both directions.
            ShowVirtualSignals = !p.HideVirtualSignals;
            // ApplyLive returns early while _loading is set, so the display filter is pushed here
            // directly from the stored value.
            _display?.Set(p.HideVirtualSignals);
            Status = "Preferences loaded.";
        }
        catch (EngineOperationUnavailableException ex)
        {
            // Fail closed: a read that can't reach the authoritative store shows defaults
            // instead of fabricating values.
            Status = "Couldn't read saved preferences: " + ex.UserMessage
                     + " Showing product defaults.";
            // The unavailable case is an expected outcome, so it is logged by operation and reason
            // without the exception.
            _logger?.LogWarning(
                "Settings — {Operation} failed closed ({Reason}) while loading preferences.",
                ex.Operation,
                ex.Reason);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Settings: reading saved preferences threw.");
            Status = OperatorFailureText.Describe("Couldn't read saved preferences", ex, "Showing product defaults.");
        }
        finally
        {
            _loading = false;
        }

        // A single preview runs once loading has finished. It also runs after a failed read, in
        // which case it pushes the defaults still held in the fields.
        ApplyLive();
        await RefreshClockStatusCoreAsync();
    }

    partial void OnSelectedStyleChanged(InterfaceStyle value) => ApplyLive();

    partial void OnSelectedPhosphorChanged(TerminalPhosphorColor value) => ApplyLive();

    partial void OnCrtEffectsChanged(bool value) => ApplyLive();

    partial void OnUppercaseModeChanged(bool value) => ApplyLive();

    partial void OnShowVirtualSignalsChanged(bool value) => ApplyLive();

    private void ApplyLive()
    {
        if (_loading) return;
        _theme?.Apply(new InterfacePreferences(
            SelectedStyle, SelectedPhosphor, CrtEffects, UppercaseMode, !ShowVirtualSignals));
        _display?.Set(!ShowVirtualSignals);
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_preferences is null)
        {
            Status = "Can't save preferences offline.";
            return;
        }

        IsBusy = true;
        try
        {
            var ok = await _preferences.SaveInterfaceAsync(new InterfacePreferences(
                SelectedStyle, SelectedPhosphor, CrtEffects, UppercaseMode, !ShowVirtualSignals));
            // A false return is a refusal by the store, as distinct from the exceptions below.
            Status = ok
                ? "Display preferences saved."
                : "Couldn't save preferences: the authoritative store refused the write.";
        }
        catch (EngineOperationUnavailableException ex)
        {
            Status = "Couldn't save preferences: " + ex.UserMessage;
            _logger?.LogWarning(
                "Settings — {Operation} failed closed ({Reason}) while saving preferences.",
                ex.Operation,
                ex.Reason);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Settings: saving preferences threw.");
            Status = OperatorFailureText.Describe("Couldn't save preferences", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Refreshes the shown clock on entry, starts the tick while shown and re-reads the
    /// engine's clock status.</summary>
    public void Activate()
    {
        UpdateShownClock();
        StartClockTick();
        // Fire-and-forget: the refresh catches its own request failures and always clears the busy
        // flag.
        _ = RefreshClockStatusCoreAsync();
    }

    public void Deactivate() => StopClockTick();

    /// <summary>
    /// Disposing only stops the tick; nothing else here is held.
    /// </summary>
    public void Dispose() => StopClockTick();

    [RelayCommand]
    private void ShowClockNote()
    {
        IsClockNoteVisible = true;
    }

    [RelayCommand]
    private void ToggleClockTechnicalDetail()
    {
        IsClockTechnicalDetailVisible = !IsClockTechnicalDetailVisible;
    }

    [RelayCommand]
    private Task RefreshClockStatus() => RefreshClockStatusCoreAsync();

    /// <summary>Asks the engine whether this machine's clock can be trusted; a failed read is
    /// shown as unavailable.</summary>
    private async Task RefreshClockStatusCoreAsync()
    {
        if (_clock is null || IsClockBusy)
            return;
        IsClockBusy = true;
        try
        {
            LocalClockStatus = await _clock.GetStatusAsync();
            ClockActionStatus = null;
        }
        catch (Exception ex)
        {
            // A failed read becomes Unavailable, which makes NeedsClockAttestation false. The
            // finally block then clears _unverifiedSince, so a transient read failure restarts the
            // span.
            LocalClockStatus = LocalClockAttestationResult.Unavailable(ex.Message);
            ClockActionStatus = null;
        }
        finally
        {
            IsClockBusy = false;
            // This runs in finally, so the span is tracked after a failed read as well as after a
            // successful one.
            TrackUnverifiedRun();
            UpdateShownClock();
        }
    }

    /// <summary>Submits the operator's confirmation. Deliberately not gated on the text the
    /// operator typed: the engine judges whether the confirmation is sufficient.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmitClockAttestation))]
    private async Task SubmitClockAttestation()
    {
        // This repeats the CanExecute check, so a call that bypasses the command still does
        // nothing when confirmation isn't offered or a request is in flight.
        if (_clock is null || !CanSubmitClockAttestation) return;
        // The description records the instant displayed when the operator submitted, not a later
        // tick's value.
        var shown = ShownClock;
        var note = ClockConfirmationNote.Trim();
        var description = "Operator confirmed the date and time shown by RenvaTor: "
            + shown.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)
            + ".";
        if (note.Length > 0)
            description += " Note: " + note;

        // While busy, submitting is disabled and the tick skips its periodic status read, so two
        // clock requests never overlap from here.
        IsClockBusy = true;
        try
        {
            // The confirmation phrase is sent as-is. Whether it suffices is decided by the engine,
            // not here.
            var result = await _clock.AttestAsync(description, RequiredClockConfirmation);
            LocalClockStatus = result;
            if (result.Accepted)
            {
                // The note is cleared and hidden only on acceptance. After a refusal the
                // operator's text stays so they can adjust and resubmit.
                ClockConfirmationNote = string.Empty;
                IsClockNoteVisible = false;
                ClockActionStatus = null;
            }
            else
            {
                // The reason's own trailing punctuation is trimmed, so the message ends with
                // exactly one period.
                ClockActionStatus = "RenvaTor did not accept that: " +
                    CacheFailureText.TrimTerminalPunctuation(
                        string.IsNullOrWhiteSpace(result.Reason)
                            ? "no reason was given"
                            : result.Reason)
                    + ".";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Settings: recording the local clock attestation threw.");
            ClockActionStatus = OperatorFailureText.Describe("RenvaTor could not record that", ex);
        }
        finally
        {
            IsClockBusy = false;
            TrackUnverifiedRun();
        }
    }

    /// <summary>Starts the run's "still unverified" clock the first time a reading needs an
    /// attestation, and clears it once a reading no longer does. Then re-evaluates
    /// <see cref="ClockReadiness"/> and the properties mapped from it.</summary>
    private void TrackUnverifiedRun()
    {
        if (NeedsClockAttestation)
        {
            // ??= keeps the first instant, so repeated readings that still need confirmation don't
            // restart the span. Only a reading that no longer needs it clears the span.
            _unverifiedSince ??= _time.GetUtcNow();
        }
        else
        {
            _unverifiedSince = null;
        }
        // _unverifiedSince is a plain field, so nothing is notified automatically when it changes.
        // These raises are what let the view see the new span.
        OnPropertyChanged(nameof(ClockReadiness));
        OnPropertyChanged(nameof(ClockReadinessMessage));
        OnPropertyChanged(nameof(IsClockSectionVisible));
        OnPropertyChanged(nameof(OffersClockConfirmation));
        OnPropertyChanged(nameof(ShowsClockValue));
        OnPropertyChanged(nameof(CanSubmitClockAttestation));
        SubmitClockAttestationCommand.NotifyCanExecuteChanged();
    }

    // ---- clock watch -------------------------------------------------------------------- //
    //
    // While Settings is the active page, the shown clock ticks every second and the engine's
    // clock status is re-read every few ticks. With no clock client there is no watch.

    private int _ticksSinceStatusRead;
    /// <summary>
    /// At the one-second tick interval this is about one status read every five seconds.
    /// </summary>
    private const int StatusReadEveryTicks = 5;      // ~5 s
    private UiTimer? _clockTick;

    private void StartClockTick()
    {
        // Stopping first means a repeated Activate never leaves two timers running.
        StopClockTick();
        if (_clock is null)
            return;

        var timer = UiDispatch.CreateTimer(
            "SettingsViewModel clock tick",
            TimeSpan.FromSeconds(1),
            Avalonia.Threading.DispatcherPriority.Background,
            OnClockTimerTick);
        // When no timer could be created, the page simply has no clock watch.
        if (timer is null)
            return;
        // The first periodic read comes about five ticks after Activate, which already does its
        // own immediate read.
        _ticksSinceStatusRead = 0;
        _clockTick = new UiTimer(timer, OnClockTimerTick, "SettingsViewModel clock tick");
        _clockTick.Start();
    }

    private void OnClockTimerTick(object? sender, EventArgs e) => OnClockTick();

    private void OnClockTick()
    {
        // Every tick refreshes the shown clock; every few ticks the engine's status is re-read,
        // unless a clock request is already in flight.
        UpdateShownClock();
        // Ticks one to four only refresh the shown time, and the fifth one reads status. The
        // counter resets even when the read is skipped for being busy, so the next attempt comes
        // five ticks later.
        if (++_ticksSinceStatusRead < StatusReadEveryTicks)
            return;
        _ticksSinceStatusRead = 0;
        if (!IsClockBusy)
            _ = RefreshClockStatusCoreAsync();
    }

    private void StopClockTick()
    {
        _clockTick?.Dispose();
        _clockTick = null;
    }

    private void UpdateShownClock()
    {
        ShownClock = _time.GetLocalNow();
        // The readiness "since" span depends on the current time rather than on any observable
        // field, so every tick re-raises readiness and everything derived from it.
        OnPropertyChanged(nameof(ClockReadiness));
        OnPropertyChanged(nameof(ClockReadinessMessage));
        OnPropertyChanged(nameof(IsClockSectionVisible));
        OnPropertyChanged(nameof(OffersClockConfirmation));
        OnPropertyChanged(nameof(ShowsClockValue));
        OnPropertyChanged(nameof(CanSubmitClockAttestation));
        SubmitClockAttestationCommand.NotifyCanExecuteChanged();
    }
}

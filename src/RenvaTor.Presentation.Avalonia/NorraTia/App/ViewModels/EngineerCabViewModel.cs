/*
 * Polls the running operating session and the hardware throttle telemetry, copies the session's
 * first train into the cab's speed, direction and function controls, and sends the operator's
 * changes back through the realtime session. Each poll runs RefreshCoreAsync in a fixed order:
 * session state first, then hardware throttles, then open switch and turntable requests, then
 * notes derived from connection state and engine liveness. Values copied from the session are set
 * while _applyingState is true, so the change handlers do not echo them back as throttle commands.
 * Every service is optional; with no realtime session the cab shows state but sends nothing. The
 * throttle, function and emergency-stop calls turn the listed network errors into advisory or hint
 * text instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The engineer cab: drives the session's controlling engine (speed, direction, functions),
/// shows the hardware throttles, the session's turnouts, open switch and turntable requests,
/// and the dispatcher radio. Polls while the cab is shown.
/// </summary>
public sealed partial class EngineerCabViewModel : PollingViewModelBase
{
    /// <summary>
    /// Sent with every attestation made from this cab as the role that confirmed the request.
    /// </summary>
    private const string RoleCode = "engineer";
    /// <summary>
    /// Function numbers below this go to the loco list and the rest up to MaxFunction to the sound
    /// list; with these values that is 9 loco slots (0 to 8) and 20 sound slots (9 to 28).
    /// </summary>
    private const int LocoFunctionCount = 9;
    private const int MaxFunction = 28;

    private readonly IHardwareTelemetryService? _telemetry;
    private readonly IOpsSessionRealtime? _realtime;
    private readonly IThrottleService? _throttles;
    private readonly ISwitchAttestationClient? _attest;
    private readonly ITurntableAttestationClient? _turntableAttest;
    private readonly IEngineProcessLivenessProbe? _engineLiveness;
    private readonly ITrainMovementControl? _movement;
    /// <summary>
    /// The session's first train as read by the last poll; speed, direction, function and diagnosis
    /// commands all target its TrainId, and a null here makes them do nothing.
    /// </summary>
    private OpsTrainState? _train;
    /// <summary>
    /// True only while RefreshCoreAsync copies session values into the bound properties, so
    /// OnThrustVolumeChanged and OnIsCabDirectionForwardChanged skip sending them back to the
    /// session.
    /// </summary>
    private bool _applyingState;
    /// <summary>
    /// Hardware speed step at which the operator dismissed the disagreement warning; -1 when no
    /// step is recorded.
    /// </summary>
    private int _dismissedGovernorSpeed = -1;

    public EngineerCabViewModel(
        IHardwareTelemetryService? telemetry,
        IOpsSessionRealtime? realtime,
        IThrottleService? throttles,
        DispatcherRadioViewModel? dispatcherRadio,
        ISwitchAttestationClient? attest,
        ITurntableAttestationClient? turntableAttest,
        IEngineProcessLivenessProbe? engineLiveness,
        ITrainMovementControl? movement)
    {
        _telemetry = telemetry;
        _realtime = realtime;
        _throttles = throttles;
        _attest = attest;
        _turntableAttest = turntableAttest;
        _engineLiveness = engineLiveness;
        _movement = movement;
        DispatcherRadio = dispatcherRadio;
        // The why-not-moving diagnosis exists only when the movement control reports itself
        // available; OpenCabWhyNotMoving does nothing without it.
        CabMovementDiagnosis = movement is { IsAvailable: true } ? new TrainMovementDiagnosisViewModel(movement) : null;
        for (var n = 0; n <= MaxFunction; n++)
        {
            // Every slot calls back into ToggleFunctionAsync; slot 0 is labelled Light and the
            // others F1 to F28.
            var slot = new CabFunctionSlot(n, n == 0 ? "Light" : "F" + n, ToggleFunctionAsync);
            (n < LocoFunctionCount ? CabLocoFunctions : CabSoundFunctions).Add(slot);
        }
    }

    public DispatcherRadioViewModel? DispatcherRadio { get; }

    public TrainMovementDiagnosisViewModel? CabMovementDiagnosis { get; }

    public ObservableCollection<CabFunctionSlot> CabLocoFunctions { get; } = [];

    public ObservableCollection<CabFunctionSlot> CabSoundFunctions { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCabThrottles))]
    private IReadOnlyList<ThrottleStateView> _cabThrottles = [];

    public bool HasCabThrottles => CabThrottles.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCabTurnoutRows), nameof(ShowCabTurnouts))]
    private IReadOnlyList<OpsTurnoutRow> _cabTurnoutRows = [];

    public bool HasCabTurnoutRows => CabTurnoutRows.Count > 0;

    public bool ShowCabTurnouts => _realtime is not null;

    public string CabTurnoutHint => HasCabTurnoutRows
        ? "Powered turnouts can be thrown from here; manual ones show their last known position."
        : "No turnouts are reported by this session yet.";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCabOpenSwitchRequests))]
    private IReadOnlyList<SwitchRequestRow> _cabOpenSwitchRequests = [];

    public bool HasCabOpenSwitchRequests => CabOpenSwitchRequests.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTurntableRequestRows))]
    private IReadOnlyList<TurntableAlignRequestRow> _turntableRequestRows = [];

    public bool HasTurntableRequestRows => TurntableRequestRows.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCabControllingEngine), nameof(CabHeadline), nameof(CabControllingEngineLabel),
        nameof(CanDriveCab), nameof(CabSubtitle), nameof(IsCabStopped), nameof(MovementHint))]
    private string? _cabTrainName;

    public bool HasCabControllingEngine => CabTrainName is not null;

    public string CabControllingEngineLabel => CabTrainName ?? "none";

    public string CabHeadline => CabTrainName is null
        ? "No engine"
        : IsCabStopped ? CabTrainName + " is stopped" : CabTrainName + " is moving";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CabSubtitle))]
    private bool _isCabControlUnreadable;

    public string CabSubtitle => _realtime is null
        ? "Join an operating session to drive from this cab."
        : CabTrainName is null
            ? "The session has no engine for this cab yet."
            : "Driving " + CabTrainName + " in the running session.";

    /// <summary>
    /// Driving needs both an engine and a session in the Connected or LocalConnected state;
    /// Connecting or Reconnecting makes this false.
    /// </summary>
    public bool CanDriveCab => _realtime is not null && CabTrainName is not null &&
        _realtime.State is OpsConnectionState.Connected or OpsConnectionState.LocalConnected;

    public bool CanStopAllAutopilots => _realtime is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCabStopped), nameof(CabHeadline), nameof(MovementHint))]
    private int _thrustVolume;

    /// <summary>
    /// Step 1 counts as stopped as well as 0, so the headline and hint read stopped at either step.
    /// </summary>
    public bool IsCabStopped => ThrustVolume <= 1;

    public string MovementHint => CabTrainName is null
        ? "Speed steps 0–128."
        : ThrustVolume <= 1 ? "Stopped. Move the slider to start." : "Speed step " + ThrustVolume + " of 128.";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CabDirectionLabel), nameof(CabDirectionHint))]
    private bool _isCabDirectionForward = true;

    /// <summary>
    /// The label names the direction the toggle would switch to, not the one the engine is running
    /// in.
    /// </summary>
    public string CabDirectionLabel => IsCabDirectionForward ? "Reverse" : "Forward";

    public string CabDirectionHint => IsCabDirectionForward
        ? "Running forward. Stop the engine before reversing."
        : "Running in reverse. Stop the engine before going forward.";

    [ObservableProperty]
    private bool _isExpandedFunctionsOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabUnconfirmedFunctionHint), nameof(ShowCabUnconfirmedFunctionFooter))]
    private string? _cabUnconfirmedFunctionHint;

    public bool ShowCabUnconfirmedFunctionHint => !string.IsNullOrEmpty(CabUnconfirmedFunctionHint);

    public bool ShowCabUnconfirmedFunctionFooter => ShowCabUnconfirmedFunctionHint && !IsExpandedFunctionsOpen;

    partial void OnIsExpandedFunctionsOpenChanged(bool value) => OnPropertyChanged(nameof(ShowCabUnconfirmedFunctionFooter));

    public bool ShowCabRadio => DispatcherRadio is not null;

    [ObservableProperty]
    private bool _cabRadioExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCabSpeedGovernorDisagreementWarning), nameof(CabSpeedGovernorDisagreementWarning))]
    private string? _cabSpeedGovernorDisagreementDetail;

    public bool HasCabSpeedGovernorDisagreementWarning => CabSpeedGovernorDisagreementDetail is not null;

    public string? CabSpeedGovernorDisagreementWarning => HasCabSpeedGovernorDisagreementWarning
        ? "The hardware throttle and the session disagree about this engine's speed."
        : null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGeneratedEngineInstructions))]
    private string? _cabMovementImplicationSummary;

    public bool ShowGeneratedEngineInstructions => CabMovementImplicationSummary is not null;

    [ObservableProperty]
    private string? _disconnectedInstructionsMovementNote;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCabMovementAdvisory))]
    private string? _cabMovementAdvisory;

    public bool HasCabMovementAdvisory => !string.IsNullOrEmpty(CabMovementAdvisory);

    protected override async Task RefreshCoreAsync()
    {
        // Only the first train in the session state is taken as this cab's engine; an empty list
        // or no session leaves _train null and clears the train name.
        var state = _realtime?.LayoutState;
        _train = state?.Trains.FirstOrDefault();
        _applyingState = true;
        try
        {
            CabTrainName = _train?.Name;
            if (_train is not null)
            {
                ThrustVolume = _train.Speed;
                if (OpsTrainRow.TryParseDirection(_train.Direction, out var direction))
                {
                    IsCabDirectionForward = direction == Direction.Forward;
                }
            }
        }
        finally
        {
            // Reset in finally, so an exception while applying state cannot leave later operator
            // changes permanently unsent.
            _applyingState = false;
        }
        // Availability is recomputed after the train name is set, because CanDriveCab depends on
        // it.
        foreach (var slot in CabLocoFunctions.Concat(CabSoundFunctions))
        {
            slot.AllowSet = CanDriveCab;
        }
        if (state is not null)
        {
            // Rows are rebuilt only when state exists, and a turnout with no reported control type
            // is treated as powered; without state the previous rows stay.
            CabTurnoutRows = state.TurnoutPositions
                .Select(t => new OpsTurnoutRow(
                    t.Key,
                    t.Value,
                    state.TurnoutControlTypes?.GetValueOrDefault(t.Key) ?? "powered",
                    state.TurnoutNames?.GetValueOrDefault(t.Key)))
                .ToList();
        }
        // Throttles are read after the train, because the disagreement check compares against
        // _train.Speed.
        await RefreshThrottlesAsync();
        await RefreshRequestsAsync(state);
        RefreshEngineNotes();
    }

    private async Task RefreshThrottlesAsync()
    {
        if (_telemetry is null)
        {
            // Without telemetry the control is flagged unreadable only when there is also no
            // session.
            IsCabControlUnreadable = _realtime is null;
            return;
        }
        try
        {
            CabThrottles = await _telemetry.GetThrottlesAsync();
            IsCabControlUnreadable = false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // On a failed read the previous throttle list and disagreement detail stay as they
            // were.
            IsCabControlUnreadable = true;
            return;
        }
        // The hardware throttle of the cab's engine (matched by cab name) must agree with the session.
        var hardware = _train is null
            ? null
            : CabThrottles.FirstOrDefault(t => t.SpeedDirectionKnown &&
                string.Equals(t.CabName, _train.Name, StringComparison.OrdinalIgnoreCase));
        // Example: the session holds step 40 and the matched throttle reports 60, so the warning
        // shows; once dismissed at 60 it stays hidden while the throttle reports 60, reappears at
        // another step such as 61, and clears when the throttle agrees at 40.
        CabSpeedGovernorDisagreementDetail =
            hardware is not null && hardware.SpeedStep != _train!.Speed && hardware.SpeedStep != _dismissedGovernorSpeed
                ? $"Throttle {hardware.ThrottleId} reports step {hardware.SpeedStep}; the session holds step {_train.Speed}."
                : null;
    }

    private async Task RefreshRequestsAsync(OpsLayoutState? state)
    {
        var now = DateTimeOffset.UtcNow;
        // Maps a request's node id text to the turnout's display name; text that is not a GUID, or
        // a turnout with no name, gives null.
        string? Label(string nodeGuid) =>
            Guid.TryParse(nodeGuid, out var id) ? state?.TurnoutNames?.GetValueOrDefault(id) : null;
        try
        {
            // A switch request whose node id is not a GUID, or whose turnout has no known control
            // type, gets an empty control type.
            if (_attest is not null)
            {
                var requests = await _attest.GetSwitchRequestsAsync();
                CabOpenSwitchRequests = requests
                    .Select(r => SwitchRequestRow.From(
                        r,
                        Guid.TryParse(r.NodeGuid, out var id) ? state?.TurnoutControlTypes?.GetValueOrDefault(id) ?? string.Empty : string.Empty,
                        now,
                        Label))
                    .ToList();
            }
            // Both reads share one try, so a failed switch-request read also skips the turntable
            // read for this poll.
            if (_turntableAttest is not null)
            {
                var requests = await _turntableAttest.GetAlignRequestsAsync();
                TurntableRequestRows = requests.Select(r => TurntableAlignRequestRow.From(r, now)).ToList();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Requests keep their last list; the next poll reads them again.
        }
    }

    private void RefreshEngineNotes()
    {
        // Only a NotRunning engine process produces the summary; Unknown, which is also the value
        // when there is no probe, shows none.
        var liveness = _engineLiveness?.Liveness ?? EngineProcessLiveness.Unknown;
        CabMovementImplicationSummary = liveness == EngineProcessLiveness.NotRunning
            ? "The engine process is not running: speed, direction and function changes from this cab are not carried out."
            : null;
        DisconnectedInstructionsMovementNote = _realtime is null || !CanDriveCab
            ? "While this cab is not connected to a running session, trains keep their last commanded speed. Stop them from the layout or a hardware throttle."
            : null;
        // Each poll sets this advisory or clears it, so a send or attestation error written to
        // CabMovementAdvisory lasts only until the next refresh.
        CabMovementAdvisory = _realtime is { State: OpsConnectionState.Reconnecting or OpsConnectionState.Connecting }
            ? "Reconnecting to the session: cab commands wait until the connection is back."
            : null;
    }

    partial void OnThrustVolumeChanged(int value)
    {
        if (!_applyingState)
        {
            // Not awaited; SendThrottleAsync catches its own network errors and reports them in
            // CabMovementAdvisory.
            _ = SendThrottleAsync();
        }
    }

    partial void OnIsCabDirectionForwardChanged(bool value)
    {
        if (!_applyingState)
        {
            _ = SendThrottleAsync();
        }
    }

    private async Task SendThrottleAsync()
    {
        // A change made while the cab cannot drive stays on screen but is not sent; the next poll
        // overwrites it with the session's value if a train is present.
        if (_realtime is null || _train is null || !CanDriveCab)
        {
            return;
        }
        try
        {
            // Speed and direction always travel together, so a direction toggle also resends the
            // current speed step and a slider move resends the direction.
            await _realtime.SetThrottleAsync(
                _train.TrainId, ThrustVolume, IsCabDirectionForward ? Direction.Forward : Direction.Reverse);
            CabMovementAdvisory = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            CabMovementAdvisory = "The speed change was not sent: " + ex.Message;
        }
    }

    private async Task ToggleFunctionAsync(CabFunctionSlot slot)
    {
        if (_realtime is null || _train is null)
        {
            return;
        }
        // The new state is the opposite of what the slot shows now, and the slot is disabled for
        // the call so a second press cannot send an overlapping request.
        var wantOn = !slot.IsActive;
        slot.AllowSet = false;
        try
        {
            var result = await _realtime.SetFunctionAsync(_train.TrainId, slot.Number, wantOn);
            // The slot shows the requested state even when the station did not confirm it;
            // IsConfirmed and the hint carry the difference.
            slot.IsActive = wantOn;
            slot.IsConfirmed = result.Success;
            CabUnconfirmedFunctionHint = result.Success
                ? null
                : $"{slot.FunctionLabel} was requested but not confirmed: {result.Error}";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            slot.IsConfirmed = false;
            CabUnconfirmedFunctionHint = $"{slot.FunctionLabel} was not sent: {ex.Message}";
        }
        finally
        {
            // Re-enabling follows CanDriveCab at the end of the call, so a cab that lost its
            // connection meanwhile stays disabled.
            slot.AllowSet = CanDriveCab;
        }
    }

    [RelayCommand]
    private Task RefreshCabControl() => RefreshNow();

    [RelayCommand]
    private Task OpenCabWhyNotMoving() =>
        CabMovementDiagnosis is not null && _train is not null
            ? CabMovementDiagnosis.OpenAsync(_train.TrainId, _train.Name)
            : Task.CompletedTask;

    [RelayCommand]
    private void ToggleCabDirection() => IsCabDirectionForward = !IsCabDirectionForward;

    [RelayCommand]
    private void ToggleExpandedFunctions() => IsExpandedFunctionsOpen = !IsExpandedFunctionsOpen;

    [RelayCommand]
    private void OpenExpandedFunctions() => IsExpandedFunctionsOpen = true;

    [RelayCommand]
    private void ToggleRadioChat() => CabRadioExpanded = !CabRadioExpanded;

    [RelayCommand]
    private void DismissSpeedGovernorDisagreement()
    {
        // The warning stays dismissed until the hardware reports another speed step.
        _dismissedGovernorSpeed = CabThrottles.FirstOrDefault(t =>
            _train is not null && string.Equals(t.CabName, _train.Name, StringComparison.OrdinalIgnoreCase))?.SpeedStep ?? -1;
        CabSpeedGovernorDisagreementDetail = null;
    }

    /// <summary>
    /// Setting step 0 goes through OnThrustVolumeChanged, which sends the stop like any slider move
    /// and only when the cab can drive.
    /// </summary>
    [RelayCommand]
    private void StopMovement() => ThrustVolume = 0;

    [RelayCommand]
    private async Task StopAllAutopilots()
    {
        if (_realtime is null)
        {
            return;
        }
        try
        {
            // Called with null rather than this cab's train id; on success the advisory reports
            // the stop as sent to every train.
            await _realtime.EmergencyStopAsync(null);
            CabMovementAdvisory = "Emergency stop sent to every train.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            CabMovementAdvisory = "The emergency stop was not sent: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task SetSwitchNormal(OpsTurnoutRow? row) => ThrowAsync(row, TurnoutPosition.Normal);

    [RelayCommand]
    private Task SetSwitchReverse(OpsTurnoutRow? row) => ThrowAsync(row, TurnoutPosition.Reverse);

    private async Task ThrowAsync(OpsTurnoutRow? row, TurnoutPosition position)
    {
        // Rows that are not commandable and a missing row are ignored; errors from the throw
        // itself are not caught here.
        if (_realtime is null || row is null || !row.IsCommandable)
        {
            return;
        }
        await _realtime.ThrowTurnoutAsync(row.NodeId, position);
    }

    [RelayCommand]
    private async Task AttestThrown(object? request)
    {
        // The command parameter may be either row type; a row whose client is missing, or any
        // other object, falls to default and returns without refreshing.
        switch (request)
        {
            case SwitchRequestRow row when _attest is not null:
                var result = await _attest.AttestAsync(row.NodeGuid, row.TargetPosition, row.RequestId, RoleCode);
                CabMovementAdvisory = result.Accepted ? null : "The attestation was not accepted: " + result.Reason;
                break;
            case TurntableAlignRequestRow row when _turntableAttest is not null:
                var aligned = await _turntableAttest.AttestAsync(row.NodeGuid, row.TargetPositionIndex, row.RequestId, RoleCode);
                CabMovementAdvisory = aligned.Accepted ? null : "The attestation was not accepted: " + aligned.Reason;
                break;
            default:
                return;
        }
        // An immediate poll follows every attestation, accepted or not, so the request lists and
        // turnout positions are read again at once.
        await RefreshNow();
    }
}

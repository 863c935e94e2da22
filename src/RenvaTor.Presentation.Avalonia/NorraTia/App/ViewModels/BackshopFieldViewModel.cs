/*
 * Drives a field board screen: it loads today's work items, sessions and counters through a read
 * client, loads detail for the selected item, and sends work logs, photos, signups and counter
 * entries through an action client. Board and detail loads share one cancellation source and a
 * generation counter, so only the latest load writes results or clears IsBusy. Work logs and
 * counter entries are built once with a fresh Guid and kept pending until the action client
 * reports success, so a retry resends the identical request until Edit as new discards it.
 * Property-change hooks re-raise the derived Can* flags whenever busy, offline or pending state
 * changes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Shared.Backshop;

namespace NorraTia.App.ViewModels;

public sealed partial class BackshopFieldViewModel : ViewModelBase, IActivatableViewModel
{
    private readonly IBackshopFieldReadClient _client;
    private readonly IBackshopFieldActionClient _actions;
    private readonly IBackshopPhotoCapture _photos;
    /// <summary>
    /// Replaced by BeginLoad and cancelled by Deactivate, so at most one load holds a live token.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Bumped by each BeginLoad and by Deactivate; a load compares its captured value through
    /// IsCurrent and drops its results once a newer load or a deactivation has moved it on.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Kept across failed sends so Retry reuses the same request id, minutes, timestamp and photo;
    /// cleared on success or by EditWorkLogAsNew.
    /// </summary>
    private PendingWorkLog? _pendingWorkLog;
    /// <summary>
    /// Same retry identity rule as the pending work log, for counter entries.
    /// </summary>
    private BackshopFieldCounterRequest? _pendingCounter;
    /// <summary>
    /// Counts sends still awaiting the action client; LoadDetailAsync reads it so a detail reload
    /// does not clear IsBusy while a send is running.
    /// </summary>
    private int _sendsInFlight;

    [ObservableProperty]
    private BackshopFieldWorkItem? selectedWorkItem;

    [ObservableProperty]
    private BackshopFieldWorkItemDetail? selectedDetail;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isOffline;

    [ObservableProperty]
    private string statusText = "Open Backshop Today to load the current field board.";

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string minutesText = "0";

    [ObservableProperty]
    private string? workNotes;

    [ObservableProperty]
    private string? photoCaption;

    [ObservableProperty]
    private bool photoIsBefore;

    [ObservableProperty]
    private bool photoIsAfter;

    [ObservableProperty]
    private BackshopFieldCapturedPhoto? capturedPhoto;

    [ObservableProperty]
    private bool hasPendingWorkLog;

    [ObservableProperty]
    private bool hasPendingCounter;

    [ObservableProperty]
    private string counterComponentKey = string.Empty;

    [ObservableProperty]
    private string counterType = "Cycles";

    [ObservableProperty]
    private string counterDeltaText = "1";

    [ObservableProperty]
    private string counterReason = string.Empty;

    public ObservableCollection<BackshopFieldWorkItem> WorkItems { get; } = new();
    public ObservableCollection<BackshopFieldSession> Sessions { get; } = new();
    public ObservableCollection<BackshopFieldCounter> Counters { get; } = new();

    public BackshopFieldViewModel(
        IBackshopFieldReadClient? client = null,
        IBackshopFieldActionClient? actions = null,
        IBackshopPhotoCapture? photos = null)
    {
        // Missing dependencies fall back to the Unavailable implementations, so HasActions and
        // CanCapturePhoto then follow those objects' IsAvailable flags.
        _client = client ?? new UnavailableBackshopFieldReadClient();
        _actions = actions ?? new UnavailableBackshopFieldActionClient();
        _photos = photos ?? new UnavailableBackshopPhotoCapture();
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasSelection => SelectedDetail is not null;
    public bool HasActions => _actions.IsAvailable;
    public string SurfaceDescription =>
        HasActions
            ? "Native field board with work logging, photos, session signup, and counters."
            : "Read-only field board and work-item history.";

    /// <summary>
    /// Every send checks this gate; the edit flags below also lock the inputs while an entry awaits
    /// retry, so they cannot drift from what Retry resends.
    /// </summary>
    public bool CanMutate => HasActions && !IsOffline && !IsBusy;
    public bool CanEditWorkLog => CanMutate && !HasPendingWorkLog;
    public bool CanEditCounter => CanMutate && !HasPendingCounter;
    public bool CanCapturePhoto => CanEditWorkLog && _photos.IsAvailable;
    public bool HasCapturedPhoto => CapturedPhoto is not null;
    public string CapturedPhotoLabel => CapturedPhoto is null
        ? string.Empty
        : "Photo ready: " + CapturedPhoto.FileName;
    public string OfflineNotice => IsOffline
        ? "Read-only verified snapshot. Logging, signup, counters, and cloud AI are unavailable offline."
        : string.Empty;

    /// <summary>
    /// The refresh task is discarded; RefreshAsync swallows only cancellation, so any other
    /// exception stays on that discarded task.
    /// </summary>
    public void Activate() => _ = RefreshAsync();

    public void Deactivate()
    {
        // Bumping the generation before cancelling makes any load still awaiting treat itself as
        // stale, so it neither writes results nor touches IsBusy afterwards.
        Interlocked.Increment(ref _loadGeneration);
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        IsBusy = false;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        (long generation, CancellationToken cancellationToken) = BeginLoad();
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            BackshopFieldReadResult<BackshopFieldTodayResponse> result =
                await _client.GetTodayAsync(cancellationToken);
            // A newer load or a deactivation has taken over and owns the results and IsBusy.
            if (!IsCurrent(generation)) return;
            IsOffline = result.IsOffline;
            ErrorMessage = result.Error;
            // Clearing the selection runs OnSelectedWorkItemChanged, which drops the detail; a
            // null value starts no detail load.
            SelectedWorkItem = null;

            WorkItems.Clear();
            Sessions.Clear();
            Counters.Clear();
            // Value can be null alongside an error or offline flag; the lists then stay empty and
            // the status reports the board as unavailable.
            if (result.Value is not null)
            {
                foreach (BackshopFieldWorkItem item in result.Value.WorkItems) WorkItems.Add(item);
                foreach (BackshopFieldSession item in result.Value.Sessions) Sessions.Add(item);
                foreach (BackshopFieldCounter item in result.Value.Counters) Counters.Add(item);
            }

            StatusText = result.Value is null
                ? "Backshop Today is unavailable."
                : $"{WorkItems.Count} open work item(s) · {Sessions.Count} session(s) today";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // A stale load leaves IsBusy to the load that replaced it.
            if (IsCurrent(generation)) IsBusy = false;
        }
    }

    partial void OnSelectedWorkItemChanged(BackshopFieldWorkItem? value)
    {
        SelectedDetail = null;
        // This detail load goes through BeginLoad and so cancels a board refresh that is still
        // running.
        if (value is not null) _ = LoadDetailAsync(value.Id);
    }

    private async Task LoadDetailAsync(Guid workItemId)
    {
        (long generation, CancellationToken cancellationToken) = BeginLoad();
        IsBusy = true;
        try
        {
            BackshopFieldReadResult<BackshopFieldWorkItemDetail> result =
                await _client.GetWorkItemAsync(workItemId, cancellationToken);
            // The selection check covers deselection, which bumps no generation: select A, then
            // clear the selection before A's detail returns, and A's result is dropped.
            if (IsCurrent(generation) && SelectedWorkItem?.Id == workItemId)
            {
                // OR-assigned so a detail result cannot clear an offline state set by the board
                // load.
                IsOffline |= result.IsOffline;
                ErrorMessage = result.Error;
                SelectedDetail = result.Value;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // A send in progress owns IsBusy until it finishes.
            if (IsCurrent(generation) && _sendsInFlight == 0) IsBusy = false;
        }
    }
    /// <summary>
    /// Busy and offline both feed every Can* flag, so each change re-raises all of them.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyActionState();
    partial void OnIsOfflineChanged(bool value)
    {
        OnPropertyChanged(nameof(OfflineNotice));
        NotifyActionState();
    }
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));
    partial void OnSelectedDetailChanged(BackshopFieldWorkItemDetail? value) =>
        OnPropertyChanged(nameof(HasSelection));
    partial void OnCapturedPhotoChanged(BackshopFieldCapturedPhoto? value)
    {
        OnPropertyChanged(nameof(HasCapturedPhoto));
        OnPropertyChanged(nameof(CapturedPhotoLabel));
    }

    /// <summary>
    /// A pending entry affects only the edit and capture flags; CanMutate is unchanged, so Retry
    /// stays enabled.
    /// </summary>
    partial void OnHasPendingWorkLogChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditWorkLog));
        OnPropertyChanged(nameof(CanCapturePhoto));
    }

    partial void OnHasPendingCounterChanged(bool value) =>
        OnPropertyChanged(nameof(CanEditCounter));

    [RelayCommand]
    private async Task CapturePhotoAsync()
    {
        // CanCapturePhoto also blocks capture while a work log awaits retry, because the pending
        // entry already holds its photo.
        if (!CanCapturePhoto) return;
        IsBusy = true;
        ErrorMessage = null;
        try { CapturedPhoto = await _photos.CaptureAsync(CancellationToken.None); }
        catch (Exception) { ErrorMessage = "The camera could not capture a work photo."; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task LogWorkAsync()
    {
        if (!CanMutate) return;
        // Validation and request construction run only on the first attempt; a retry resends the
        // stored entry even if the fields were edited.
        if (_pendingWorkLog is null)
        {
            // Minutes "15" passes, while "-5" or "abc" fails, as does a 501-character caption or
            // both photo flags set.
            if (SelectedDetail is null || !int.TryParse(MinutesText, out int minutes) || minutes < 0 ||
                PhotoCaption?.Length > 500 || (PhotoIsBefore && PhotoIsAfter))
            {
                // Checked in the order caption, before/after, minutes, so a missing selection also
                // shows the minutes message.
                ErrorMessage = PhotoCaption?.Length > 500
                    ? "A work photo caption cannot exceed 500 characters."
                    : PhotoIsBefore && PhotoIsAfter
                        ? "A photo cannot be both before and after."
                        : "Enter valid non-negative work minutes.";
                return;
            }
            // The new Guid is the retry identity, and the UtcNow timestamp is captured once, so
            // every retry carries the original time.
            _pendingWorkLog = new PendingWorkLog(SelectedDetail.WorkItem.Id,
                new BackshopFieldLogRequest(Guid.NewGuid(), minutes, WorkNotes, DateTime.UtcNow,
                    PhotoCaption, PhotoIsBefore, PhotoIsAfter), CapturedPhoto);
            HasPendingWorkLog = true;
        }

        PendingWorkLog pending = _pendingWorkLog;
        IsBusy = true;
        // Counted before the await, so a detail load finishing meanwhile leaves IsBusy set.
        _sendsInFlight++;
        ErrorMessage = null;
        try
        {
            var response = await _actions.LogWorkAsync(
                pending.WorkItemId, pending.Request, pending.Photo, CancellationToken.None);
            if (response.Success)
            {
                _pendingWorkLog = null;
                HasPendingWorkLog = false;
                CapturedPhoto = null;
                WorkNotes = null;
                PhotoCaption = null;
                PhotoIsBefore = false;
                PhotoIsAfter = false;
                // Awaited while this send is still counted, so the reload leaves clearing IsBusy
                // to this method's finally.
                await LoadDetailAsync(pending.WorkItemId);
            }
            else ErrorMessage = PendingRetryMessage("work log", response.Error);
        }
        catch (Exception) { ErrorMessage = PendingRetryMessage("work log"); }
        finally { _sendsInFlight--; IsBusy = false; }
    }

    [RelayCommand]
    private void EditWorkLogAsNew()
    {
        // Refused while busy, so the pending entry cannot be dropped while its send is still
        // awaiting an answer.
        if (IsBusy) return;
        _pendingWorkLog = null;
        HasPendingWorkLog = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private async Task SignupAsync(BackshopFieldSession? session)
    {
        // Signup keeps no pending identity; on failure only the error is shown, and trying again
        // makes a new call.
        if (!CanMutate || session is null) return;
        IsBusy = true;
        _sendsInFlight++;
        ErrorMessage = null;
        try
        {
            var response = await _actions.SignupAsync(session.Id, CancellationToken.None);
            ErrorMessage = response.Success ? null : response.Error;
            // A full refresh reloads the sessions so the signup shows up.
            if (response.Success) await RefreshAsync();
        }
        catch (Exception) { ErrorMessage = "The session signup could not be saved."; }
        finally { _sendsInFlight--; IsBusy = false; }
    }

    [RelayCommand]
    private async Task RecordCounterAsync()
    {
        if (!CanMutate) return;
        if (_pendingCounter is null)
        {
            // The delta parses with invariant culture, so "1.5" reads as 1.5 on any locale; a
            // comma counts as a thousands separator, and there is no range check on the value.
            if (string.IsNullOrWhiteSpace(CounterComponentKey) ||
                string.IsNullOrWhiteSpace(CounterType) ||
                string.IsNullOrWhiteSpace(CounterReason) ||
                !decimal.TryParse(CounterDeltaText, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal delta))
            {
                ErrorMessage = "Enter a component, counter type, numeric delta, and reason.";
                return;
            }
            // Trimmed values are stored; RollingStockId and WorkLocationId are always null from
            // this screen.
            _pendingCounter = new BackshopFieldCounterRequest(Guid.NewGuid(),
                CounterComponentKey.Trim(), CounterType.Trim(), delta, CounterReason.Trim(),
                RollingStockId: null, WorkLocationId: null);
            HasPendingCounter = true;
        }
        BackshopFieldCounterRequest request = _pendingCounter;
        IsBusy = true;
        _sendsInFlight++;
        ErrorMessage = null;
        try
        {
            var response = await _actions.RecordCounterAsync(request, CancellationToken.None);
            if (response.Success)
            {
                _pendingCounter = null;
                HasPendingCounter = false;
                // Only the reason is cleared; component, type and delta stay filled for repeated
                // entries.
                CounterReason = string.Empty;
                await RefreshAsync();
            }
            else ErrorMessage = PendingRetryMessage("counter entry", response.Error);
        }
        catch (Exception) { ErrorMessage = PendingRetryMessage("counter entry"); }
        finally { _sendsInFlight--; IsBusy = false; }
    }

    [RelayCommand]
    private void EditCounterAsNew()
    {
        if (IsBusy) return;
        _pendingCounter = null;
        HasPendingCounter = false;
        ErrorMessage = null;
    }

    private void NotifyActionState()
    {
        OnPropertyChanged(nameof(CanMutate));
        OnPropertyChanged(nameof(CanEditWorkLog));
        OnPropertyChanged(nameof(CanEditCounter));
        OnPropertyChanged(nameof(CanCapturePhoto));
    }

    /// <summary>
    /// A detail of " Timeout " yields "Timeout The work log could not be confirmed. …", and a null
    /// or blank detail yields the sentence with no prefix.
    /// </summary>
    private static string PendingRetryMessage(string operation, string? detail = null)
        => (string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim() + " ")
            + "The " + operation + " could not be confirmed. Retry sends the identical entry; choose Edit as new to discard this retry identity.";
    private (long Generation, CancellationToken Token) BeginLoad()
    {
        // A load awaiting the old token may end in OperationCanceledException, which its catch
        // filter swallows.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        // Interlocked.Increment returns the new value, which becomes this load's generation for
        // IsCurrent.
        return (Interlocked.Increment(ref _loadGeneration), _loadCancellation.Token);
    }

    private bool IsCurrent(long generation) => Interlocked.Read(ref _loadGeneration) == generation;

    /// <summary>
    /// Keeps the target item with the request and photo, so a retry goes to the same item even
    /// after the selection changes.
    /// </summary>
    private sealed record PendingWorkLog(
        Guid WorkItemId,
        BackshopFieldLogRequest Request,
        BackshopFieldCapturedPhoto? Photo);
}

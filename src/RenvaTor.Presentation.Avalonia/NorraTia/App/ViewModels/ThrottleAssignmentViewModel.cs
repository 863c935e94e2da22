/*
 * Drives the throttle assignment screen, where a physical cab is bound to a train's virtual
 * address through an optional throttle service. RefreshCoreAsync reads the service's board and
 * copies its assignments, trains and selectable cabs into observable collections, keeping each
 * selection by key across refreshes. Assign and Release send requests to the service and then
 * refresh. If the board reports a decoder of the chosen train held by another controller, Assign
 * stores the request and asks for confirmation instead of sending it. Every selection change and
 * every refresh checks whether that stored takeover still matches the current train, cab and
 * board, and drops it if not.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

public sealed partial class ThrottleAssignmentViewModel : PollingViewModelBase, IDisposable
{
    private readonly IThrottleService? _throttles;
    private readonly IEngineProcessLivenessProbe? _engineLiveness;
    /// <summary>
    /// Set only when an assignment is accepted, together with _assignmentSentence;
    /// RenderAssignmentVerdict writes nothing unless both are set. Assign and Release clear both.
    /// </summary>
    private Guid? _assignedCabDeviceId;
    private string? _assignmentSentence;
    /// <summary>
    /// Holds the takeover request built by Assign, with AllowDecoderTakeover set, until the user
    /// confirms or cancels or the request no longer matches the current state.
    /// </summary>
    private AssignThrottleRequest? _pendingTakeoverRequest;
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    [NotifyPropertyChangedFor(nameof(SuggestedVirtualAddress))]
    [NotifyPropertyChangedFor(nameof(AssignmentInstructions))]
    [NotifyPropertyChangedFor(nameof(PendingCabIdentificationText))]
    [NotifyPropertyChangedFor(nameof(HasPendingCabIdentification))]
    private ThrottleAssignmentBoardView? _board;

    [ObservableProperty] private string _statusText = "Loading throttle assignments…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActionResult))]
    private string? _actionResultText;

    /// <summary>
    /// The contested decoders shown in the takeover prompt; a non-empty list is what makes
    /// IsTakeoverPending true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTakeoverPending))]
    [NotifyPropertyChangedFor(nameof(HasActionResult))]
    private IReadOnlyList<ThrottleContestedDecoderView>? _pendingTakeover;

    /// <summary>
    /// Most of the screen's derived text depends on the chosen train, so changing it re-raises
    /// those properties and re-evaluates both commands that depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    [NotifyPropertyChangedFor(nameof(RequiredVirtualAddress))]
    [NotifyPropertyChangedFor(nameof(HasRequiredVirtualAddress))]
    [NotifyPropertyChangedFor(nameof(AssignmentInstructions))]
    [NotifyPropertyChangedFor(nameof(AssignmentBlockedText))]
    [NotifyPropertyChangedFor(nameof(HasAssignmentBlocked))]
    [NotifyPropertyChangedFor(nameof(PendingCabIdentificationText))]
    [NotifyPropertyChangedFor(nameof(HasPendingCabIdentification))]
    [NotifyCanExecuteChangedFor(nameof(WhyNotMovingCommand))]
    private ConsistOptionView? _selectedConsist;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    [NotifyPropertyChangedFor(nameof(AssignmentBlockedText))]
    [NotifyPropertyChangedFor(nameof(HasAssignmentBlocked))]
    private ThrottleCabCandidateView? _selectedCabCandidate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReleaseCommand))]
    private ThrottleAssignmentView? _selectedAssignment;

    public ObservableCollection<ThrottleAssignmentView> Assignments { get; } = [];
    public ObservableCollection<ConsistOptionView> Consists { get; } = [];
    public ObservableCollection<ThrottleCabCandidateView> CabCandidates { get; } = [];
    /// <summary>
    /// HasActionResult depends on this. While a takeover is pending, ActionResultText holds the
    /// takeover prompt rather than an ordinary result.
    /// </summary>
    public bool IsTakeoverPending => PendingTakeover?.Count is > 0;
    public TrainMovementDiagnosisViewModel? TrainMovementDiagnosis { get; }
    /// <summary>
    /// TrainMovementDiagnosis is created only when a movement control is passed and reports
    /// IsAvailable, so the diagnosis entry point exists only in that case.
    /// </summary>
    public bool ShowWhyNotMoving => TrainMovementDiagnosis is not null;

    public ThrottleAssignmentViewModel(
        IThrottleService? throttles = null,
        IEngineProcessLivenessProbe? engineLiveness = null,
        ITrainMovementControl? movement = null)
    {
        _throttles = throttles;
        // The diagnosis view model must exist before the first refresh, because CanAskWhyNotMoving
        // reads it.
        if (movement is { IsAvailable: true })
            TrainMovementDiagnosis = new TrainMovementDiagnosisViewModel(movement);
        _engineLiveness = engineLiveness;
        RefreshNow();
    }

    /// <summary>
    /// Requires the train id to parse as a non-empty Guid. A train whose ConsistId is not a Guid
    /// can still be assigned but cannot be diagnosed.
    /// </summary>
    private bool CanAskWhyNotMoving() =>
        TrainMovementDiagnosis is not null &&
        SelectedConsist is not null &&
        Guid.TryParse(SelectedConsist.ConsistId, out var consistId) &&
        consistId != Guid.Empty;

    [RelayCommand(CanExecute = nameof(CanAskWhyNotMoving))]
    private Task WhyNotMoving() =>
        SelectedConsist is { } consist
        && Guid.TryParse(consist.ConsistId, out var consistId)
        && TrainMovementDiagnosis is { } diagnosis
            ? diagnosis.OpenAsync(consistId, consist.TrainName)
            : Task.CompletedTask;
    /// <summary>
    /// -1 means the board offered no free address or no board has been loaded. BoardStatus treats a
    /// negative suggestion as having no free addresses.
    /// </summary>
    public int SuggestedVirtualAddress => Board?.SuggestedVirtualAddress ?? -1;
    /// <summary>
    /// -1 also covers a train without a virtual address. Several members treat a negative value as
    /// "cannot bind", so a negative address must never be sent in a request.
    /// </summary>
    public int RequiredVirtualAddress => SelectedConsist?.VirtualAddress ?? -1;
    public bool HasRequiredVirtualAddress => RequiredVirtualAddress >= 0;
    public string AssignmentInstructions => SelectedConsist is null
        ? "Step 1: choose the train you are about to run. This screen then shows the virtual address that train answers to, which is the address to set your physical throttle to."
        : RequiredVirtualAddress < 0
            ? $"{SelectedConsist.TrainName} is not registered on a drive-by-wire virtual address, so no physical cab can be bound to it from here. Build its software consist first."
            : $"Step 2: set your physical throttle to virtual address {RequiredVirtualAddress} and " +
              $"acquire it (on a Digitrax throttle: LOCO, {RequiredVirtualAddress}, LOCO again). " +
              "Step 3: move the knob. The engine identifies the cab from that movement and it appears in the detected cab list. Step 4: select that detected cab and assign it.";
    /// <summary>
    /// Null when the selection is incomplete or already matches. For example, a train on address 12
    /// and a cab running 7 gives the mismatch sentence, and CanAssign is false for the same reason.
    /// </summary>
    public string? AssignmentBlockedText =>
        SelectedConsist is null || SelectedCabCandidate is null ? null :
        RequiredVirtualAddress < 0
            ? $"{SelectedConsist.TrainName} is not registered on a virtual address, so nothing can be bound to it here."
            : SelectedCabCandidate.VirtualAddress != RequiredVirtualAddress
                ? $"{SelectedCabCandidate.CabDisplayName} is running address {SelectedCabCandidate.VirtualAddress}, but {SelectedConsist.TrainName} answers to " +
                  $"address {RequiredVirtualAddress}. Set that throttle to {RequiredVirtualAddress} " +
                  $"and acquire it, or choose the train that answers to {SelectedCabCandidate.VirtualAddress}."
                : null;
    public bool HasAssignmentBlocked => AssignmentBlockedText is not null;

    public bool HasActionResult =>
        !string.IsNullOrWhiteSpace(ActionResultText) && !IsTakeoverPending;

    /// <summary>The board's unassigned activity, narrowed to the address the selected train needs
    /// and to addresses no detected cab covers yet. Null when nothing qualifies.</summary>
    public string? PendingCabIdentificationText
    {
        get
        {
            // With no train selected, RequiredVirtualAddress is -1 and the first filter keeps
            // every address. Activity [9, 4, 4, 12] with one cab already on 12 gives "addresses 4,
            // 9". With a train on 4 selected, the same activity gives "address 4".
            IReadOnlyList<int>? addresses = Board?.UnassignedActivity;
            if (addresses is null || addresses.Count == 0) return null;

            List<int> pending = addresses
                .Where(address => RequiredVirtualAddress < 0 || address == RequiredVirtualAddress)
                .Where(address => CabCandidates.All(candidate => candidate.VirtualAddress != address))
                .Distinct()
                .OrderBy(address => address)
                .ToList();
            return pending.Count switch
            {
                0 => null,
                1 => $"Activity seen at address {pending[0]}; cab identification pending.",
                _ => $"Activity seen at addresses {string.Join(", ", pending)}; cab identification pending.",
            };
        }
    }

    public bool HasPendingCabIdentification => PendingCabIdentificationText is not null;
    public bool IsOffline => !IsLoading && Board is null;

    [RelayCommand(CanExecute = nameof(CanAssign))]
    private async Task Assign()
    {
        // Checked again because the command can run after the selection has changed. The
        // null-forgiving reads below rely on this check.
        if (!CanAssign()) return;
        ConsistOptionView consist = SelectedConsist!;
        ThrottleCabCandidateView candidate = SelectedCabCandidate!;
        // A new attempt discards any earlier takeover prompt and any earlier verdict, so an older
        // result cannot remain beside the new one.
        ClearTakeoverConfirmation();
        _assignedCabDeviceId = null;
        _assignmentSentence = null;
        ActionResultText = null;
        List<ThrottleContestedDecoderView>? contested = Board?.ContestedDecoders
            ?.Where(row => row.ConsistId == consist.ConsistId)
            .ToList();
        // Only contested decoders of this train count. Decoders held elsewhere for other trains do
        // not trigger the prompt.
        if (contested is { Count: > 0 })
        {
            // The takeover flag is set only on this stored request. The direct path below sends a
            // request without it, so a decoder is never taken over without confirmation.
            _pendingTakeoverRequest = new AssignThrottleRequest(
                candidate.VirtualAddress,
                consist.ConsistId,
                consist.TrainName,
                candidate.CabDeviceId,
                candidate.CabDisplayName,
                AllowDecoderTakeover: true);
            PendingTakeover = contested;
            ActionResultText = string.Join(" ", contested.Select(row =>
                    $"Decoder {row.RealDccAddress} on {row.ConnectionName} is held by another controller.")) +
                $" Confirm to take over and assign {candidate.CabDisplayName} to {consist.TrainName}. RenvaTor will bring the locomotive to a stop first; track power is not changed.";
            return;
        }
        await SubmitAssignmentAsync(new AssignThrottleRequest(
            candidate.VirtualAddress,
            consist.ConsistId,
            consist.TrainName,
            candidate.CabDeviceId,
            candidate.CabDisplayName));
    }

    private async Task SubmitAssignmentAsync(AssignThrottleRequest request)
    {
        // Without a service the method returns silently and skips the refresh. CanAssign already
        // keeps Assign from reaching this point in that case.
        if (_throttles is null) return;
        AssignThrottleResultView result = await _throttles.AssignAsync(
            request);
        // Any verdict other than the two takeover verdicts adds nothing to the sentence. The
        // sentence reports result.VirtualAddress, which is the address the service returned rather
        // than the one requested.
        if (result.Accepted)
        {
            // This surface knows only that the assignment reached the sidecar. It must not claim
            // crew authority because of that.
            _assignmentSentence =
                $"Assigned {request.CabDisplayName} to {request.TrainName} at address {result.VirtualAddress}." +
                (result.Verdict switch
                {
                    "decoder_takeover_exclusive" => " The decoder was taken over exclusively and the locomotive brought to a stop.",
                    "decoder_takeover_shared_possible" => " The decoder was taken over and the locomotive brought to a stop; this station runs legacy slots, so the previous controller may still be able to send commands.",
                    _ => ""
                });
            // This id must be set before RenderAssignmentVerdict runs, because that method writes
            // nothing while the id is null.
            _assignedCabDeviceId = request.CabDeviceId;
            RenderAssignmentVerdict();
        }
        else
        {
            // Project the boundary's plain reason (and, when it names one, its origin) instead of
            // surfacing a raw failure as this screen's own rejection.
            ActionResultText = ThrottleAssignmentRefusalText.Assign(
                request.CabDisplayName,
                request.TrainName,
                request.VirtualAddress,
                result.Reason,
                result.ReasonOrigin);
        }
        // The refresh runs after both outcomes. ProjectBoard then writes the verdict again after
        // the rows are rebuilt.
        await RefreshNow();
    }

    /// <summary>
    /// Requires a selectable cab, meaning a non-empty device id and a non-negative address, and a
    /// cab address equal to the train's. For example, train 12 with cab 12 passes, but train -1
    /// with cab -1 fails on RequiredVirtualAddress.
    /// </summary>
    private bool CanAssign() =>
        _throttles is not null && SelectedConsist is not null &&
        SelectedCabCandidate is { VirtualAddress: >= 0 } && SelectedCabCandidate.CabDeviceId != Guid.Empty &&
        RequiredVirtualAddress >= 0 &&
        SelectedCabCandidate.VirtualAddress == RequiredVirtualAddress;

    [RelayCommand]
    private Task ConfirmTakeoverAssign()
    {
        // Checked again at confirmation time, because the selection or the board may have changed
        // after the prompt was shown.
        if (!TakeoverConfirmationIsCurrent())
        {
            InvalidateTakeoverConfirmation();
            return Task.CompletedTask;
        }
        // The request is copied before ClearTakeoverConfirmation sets the field to null.
        AssignThrottleRequest request = _pendingTakeoverRequest!;
        ClearTakeoverConfirmation();
        return SubmitAssignmentAsync(request);
    }

    [RelayCommand]
    private void CancelTakeoverAssign()
    {
        ClearTakeoverConfirmation();
        ActionResultText = "Nothing was assigned. The decoder stays with its current controller.";
    }

    /// <summary>
    /// A stored takeover stays current only while the same train and cab are selected and the board
    /// still reports a decoder of that train held by another controller.
    /// </summary>
    private bool TakeoverConfirmationIsCurrent() =>
        _pendingTakeoverRequest is { } request
        && SelectedConsist?.ConsistId == request.ConsistId
        && SelectedCabCandidate is { } cab
        && cab.CabDeviceId == request.CabDeviceId
        && cab.VirtualAddress == request.VirtualAddress
        && Board?.ContestedDecoders?.Any(row => row.ConsistId == request.ConsistId) == true;

    private void ClearTakeoverConfirmation()
    {
        _pendingTakeoverRequest = null;
        PendingTakeover = null;
    }

    private void InvalidateTakeoverConfirmation()
    {
        // Does nothing when no prompt is shown, so any other ActionResultText already on screen is
        // not overwritten.
        if (!IsTakeoverPending) return;
        ClearTakeoverConfirmation();
        ActionResultText = "The train, cab or decoder ownership changed. Choose Assign again to review the current selection.";
    }

    partial void OnSelectedConsistChanged(ConsistOptionView? value)
    {
        if (IsTakeoverPending && !TakeoverConfirmationIsCurrent())
        {
            InvalidateTakeoverConfirmation();
        }
        // The status sentence depends on the chosen train. During a refresh, ProjectBoard sets the
        // status itself after the rows are rebuilt, so it is skipped here.
        if (Board is { } board && !IsLoading)
        {
            StatusText = BoardStatus(board);
        }
    }

    partial void OnSelectedCabCandidateChanged(ThrottleCabCandidateView? value)
    {
        if (IsTakeoverPending && !TakeoverConfirmationIsCurrent())
        {
            InvalidateTakeoverConfirmation();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRelease))]
    private async Task Release()
    {
        if (_throttles is null || SelectedAssignment is null) return;
        // The address is read before the await, because the refresh can change or clear
        // SelectedAssignment.
        int address = SelectedAssignment.VirtualAddress;
        _assignedCabDeviceId = null;
        _assignmentSentence = null;
        ActionResultText = null;
        // The text is cleared first, so a result from an earlier action cannot remain visible
        // while the release is in progress.
        ReleaseThrottleResultView result = await _throttles.ReleaseAsync(address);
        // Any outcome other than Released is shown as a refusal.
        ActionResultText = result.Outcome == ThrottleReleaseOutcome.Released
            ? $"Released address {address}."
            : ThrottleAssignmentRefusalText.Release(address, result.Outcome, result.Reason);
        await RefreshNow();
    }

    private bool CanRelease() => _throttles is not null && SelectedAssignment is not null;
    /// <summary>
    /// IsLoading stays true throughout, which keeps IsOffline false and stops
    /// OnSelectedConsistChanged from writing the status while rows are being replaced.
    /// </summary>
    protected override async Task RefreshCoreAsync()
    {
        IsLoading = true;
        try
        {
            if (_throttles is null)
            {
                Board = null;
                ClearRows();
                StatusText = "Sidecar not configured.";
                return;
            }
            ThrottleAssignmentBoardView? board = await _throttles.GetBoardAsync();
            // Board is assigned before ProjectBoard runs, so the derived properties it raises
            // already read the new board.
            Board = board;
            if (board is null)
            {
                ClearRows();
                // When no liveness probe is given, the sentence is built as if the engine process
                // were running.
                StatusText = EngineReachabilityProjection.UnreadableSentence(
                    _engineLiveness?.Liveness ?? EngineProcessLiveness.Running,
                    "throttle assignment unavailable.");
                return;
            }
            ProjectBoard(board);
        }
        finally
        {
            // This check runs in finally, so a board that disappeared or changed also removes a
            // stale takeover prompt, including when the read throws.
            if (IsTakeoverPending && !TakeoverConfirmationIsCurrent())
            {
                InvalidateTakeoverConfirmation();
            }
            // Changes to the contents of CabCandidates raise no property change, so the command
            // state and the pending-identification text are raised by hand here.
            AssignCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PendingCabIdentificationText));
            OnPropertyChanged(nameof(HasPendingCabIdentification));
            IsLoading = false;
        }
    }
    private void ProjectBoard(ThrottleAssignmentBoardView board)
    {
        ReplaceRows(() =>
        {
            Sync(Assignments, board.Assignments, assignment => assignment.VirtualAddress);
            // The verdict is rewritten after the assignments sync, so an accepted assignment keeps
            // its sentence through later refreshes.
            if (_assignmentSentence is not null) RenderAssignmentVerdict();
            Sync(Consists, board.Consists, consist => consist.ConsistId);
            // Cabs without an id, without a name or with a negative address are dropped. Each cab
            // is keyed by device and address, and a row is replaced only when its display name
            // changes.
            Sync(CabCandidates, (board.CabCandidates ?? Array.Empty<ThrottleCabCandidateView>()).Where(IsSelectable),
                candidate => (candidate.CabDeviceId, candidate.VirtualAddress),
                (existing, incoming) => existing.CabDisplayName == incoming.CabDisplayName);
        });
        StatusText = BoardStatus(board);
    }

    private void ReplaceRows(Action replaceRows)
    {
        // The selections are saved by key rather than by instance, because Sync can replace or
        // remove the selected objects.
        string? consistId = SelectedConsist?.ConsistId;
        var cabKey = SelectedCabCandidate is null
            ? ((Guid Id, int Address)?)null
            : (SelectedCabCandidate.CabDeviceId, SelectedCabCandidate.VirtualAddress);
        int? assignmentAddress = SelectedAssignment?.VirtualAddress;

        replaceRows();

        // If a key is no longer present, the selection becomes null. Setting these properties
        // raises their change hooks, which may also drop a takeover prompt.
        SelectedConsist = consistId is null
            ? null
            : Consists
                .FirstOrDefault(consist => consist.ConsistId == consistId);
        SelectedCabCandidate = cabKey is null
            ? null
            : CabCandidates.FirstOrDefault(candidate =>
                candidate.CabDeviceId == cabKey.Value.Id &&
                candidate.VirtualAddress == cabKey.Value.Address);
        SelectedAssignment = assignmentAddress is null
            ? null
            : Assignments.FirstOrDefault(assignment => assignment.VirtualAddress == assignmentAddress);
    }

    private string BoardStatus(ThrottleAssignmentBoardView board) =>
        board.SuggestedVirtualAddress < 0 && Assignments.Count > 0
            ? "No virtual addresses are free; release an assignment before adding another cab."
        : CabCandidates.Count > 0
            ? $"{Assignments.Count} assigned · {CabCandidates.Count} detected cab(s) ready"
        : SelectedConsist is null
            ? $"{Assignments.Count} assigned · no cab detected yet; choose the train you are " +
              "about to run and this screen shows the address to set your throttle to."
        : RequiredVirtualAddress >= 0
            ? $"{Assignments.Count} assigned · no cab detected yet; set your throttle to address {RequiredVirtualAddress}, acquire it and move the knob."
            : $"{Assignments.Count} assigned · no cab detected yet; {SelectedConsist.TrainName} is not " +
              "registered on a virtual address, so no cab can be bound to it here.";

    private static bool IsSelectable(ThrottleCabCandidateView candidate) =>
        candidate.CabDeviceId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(candidate.CabDisplayName) &&
        candidate.VirtualAddress >= 0;

    private void ClearRows() => ReplaceRows(() =>
    {
        Assignments.Clear();
        Consists.Clear();
        CabCandidates.Clear();
    });

    private static void Sync<TItem, TKey>(
        ObservableCollection<TItem> target,
        IEnumerable<TItem> source,
        Func<TItem, TKey> key,
        Func<TItem, TItem, bool>? unchanged = null) where TKey : notnull
    {
        // Brings target into the same order and contents as source with the fewest edits. Rows
        // whose key is gone are removed first, working backwards so indexes stay valid.
        List<TItem> ordered = source.ToList();
        var received = new HashSet<TKey>(ordered.Select(key));
        for (int index = target.Count - 1; index >= 0; index--)
            if (!received.Contains(key(target[index]))) target.RemoveAt(index);
        // For each source position, the matching key is searched from that position onward,
        // because earlier slots are already final. For example, target [A, B, C] and source [C,
        // A]: B is removed, giving [A, C]. C is found at 1 and moved to 0, and A is then already
        // at 1.
        for (int index = 0; index < ordered.Count; index++)
        {
            TItem item = ordered[index];
            TKey itemKey = key(item);
            int existing = -1;
            for (int position = index; position < target.Count; position++)
                if (EqualityComparer<TKey>.Default.Equals(key(target[position]), itemKey)) { existing = position; break; }
            if (existing < 0) target.Insert(index, item);
            else
            {
                TItem current = target[existing];
                // Without a comparer, the default equality of the item type decides. An existing
                // row is replaced only when it differs, which keeps unchanged instances in place.
                if (unchanged is null ? !EqualityComparer<TItem>.Default.Equals(current, item) : !unchanged(current, item))
                    target[existing] = item;
                if (existing != index) target.Move(existing, index);
            }
        }
    }

    private void RenderAssignmentVerdict()
    {
        if (_assignmentSentence is null || _assignedCabDeviceId is null) return;

        // The readiness disclaimer is always added after the sentence.
        ActionResultText = _assignmentSentence +
            " This computer has not been told whether the crew authority for this cab is in order, so drive-by-wire is not claimed ready.";
    }
    public void Dispose()
    {
        // A second call returns at once, so Deactivate runs only on the first Dispose.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Deactivate();
    }
}

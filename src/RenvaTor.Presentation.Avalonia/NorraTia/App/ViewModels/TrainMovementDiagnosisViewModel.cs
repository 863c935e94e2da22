/*
 * Drives the dialog that explains why one train is not moving, built on a polling base that is
 * given a two-second interval. OpenAsync resets every field and activates polling; each
 * RefreshCoreAsync reads a diagnosis from the control, and Apply rebuilds the rows only when the
 * diagnosis revision changes. The generation counter is bumped on every open and close, and each
 * awaited read or step checks it, so results from an earlier opening never reach the current one.
 * Steps go through PerformAsync, except an unlink step, which only raises a confirmation prompt
 * that ConfirmAsync later runs. TrainMovementRefusalText turns the control's refusal codes into
 * sentences shown in Error or StepMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

// The "why isn't this train moving?" dialog. A pure reader until the operator performs a step:
// each 🔧 step goes to the provider, and the consist unlink only runs after its own confirmation
// prompt. There is no step here that changes the railroad silently.
public sealed partial class TrainMovementDiagnosisViewModel : PollingViewModelBase
{
    /// <summary>
    /// Reads diagnoses, reports whether a step can run, and performs steps and consist unlinks.
    /// </summary>
    private readonly ITrainMovementControl control;
    private readonly ILogger? logger;
    /// <summary>
    /// Each async read or step captures this value and drops its result if it has changed. For
    /// example, if a read starts at generation 3 and Close moves it to 4, the read's answer is
    /// thrown away.
    /// </summary>
    private long generation;
    /// <summary>
    /// This holds the revision of the last diagnosis that was applied. It is reset on every open,
    /// so the first read for a newly opened train is not skipped as "same answer".
    /// </summary>
    private long revision = -1;
    private Guid trainId;

    public TrainMovementDiagnosisViewModel(ITrainMovementControl control, ILogger? logger = null) : base(TimeSpan.FromSeconds(2))
    {
        this.control = control;
        this.logger = logger;
    }

    public ObservableCollection<TrainMovementCheckRow> Checks { get; } = new();

    public bool HasAnswer => Answer is not null;

    public bool ShowNextStep => Answer?.CanPerform == true;

    public bool HasError => !string.IsNullOrEmpty(Error);

    public bool HasStepMessage => !string.IsNullOrEmpty(StepMessage);

    /// <summary>
    /// This is the row whose unlink is waiting for the operator's yes. It is null when no prompt is
    /// showing.
    /// </summary>
    private TrainMovementCheckRow? confirming;

    public string ConfirmationText
    {
        get
        {
            var check = confirming?.Check;
            // A prompt only has text when the check names a consist member address. Otherwise the
            // prompt reads as empty.
            if (check?.ConsistMemberAddress is not { } member)
            {
                return string.Empty;
            }

            return $"Unlink {member} from {ConsistTop(check)}? " +
                   "The command station takes " + member + " out of the consist, so it runs on its own. "
                   + "Track power and speeds are not changed. Cancel leaves the consist as it is.";
        }
    }

    public bool HasConfirmation => confirming is not null;

    /// <summary>
    /// The top address is preferred when there is one. For example, address 3 gives "3"; no address
    /// and slot 12 gives "slot 12".
    /// </summary>
    private static string ConsistTop(TrainMovementCheck check) =>
        check.ConsistTopAddress is { } address ? address.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "slot " + check.ConsistTopSlot?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// This reads Guid.Empty while the dialog is closed, so nothing bound to it still sees the last
    /// train.
    /// </summary>
    public Guid TrainId => IsOpen ? trainId : Guid.Empty;

    public TrainMovementDiagnosis? Diagnosis { get; private set; }

    // Await-able for the UI test seam: the most recent perform operation, copied onto the
    // surface. Nothing suspends on it.
    public Task LastStep { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// An empty train id is ignored and the dialog stays as it was. The returned task is the base's
    /// latest refresh, so a caller can await the first read.
    /// </summary>
    public Task OpenAsync(Guid train, string? name)
    {
        if (train == Guid.Empty)
        {
            return Task.CompletedTask;
        }

        // Bumping first makes any read or step still running for the previous train discard its
        // result.
        generation++;
        trainId = train;
        revision = -1;
        Diagnosis = null;
        Checks.Clear();
        Answer = null;
        Error = null;
        StepMessage = null;
        // This is reset here because a step cut off by Close skips its own reset once the
        // generation has moved on.
        IsPerforming = false;
        // SetConfirming is used rather than the field so the prompt's bindings are notified.
        SetConfirming(null);
        BlockName = null;
        Summary = string.Empty;
        Title = "Why isn't " + Display(name) + " moving?";
        IsOpen = true;
        // TrainId is computed from IsOpen, so its change has to be raised by hand.
        OnPropertyChanged(nameof(TrainId));
        Activate();
        return LastRefresh ?? Task.CompletedTask;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private bool isOpen;

    [ObservableProperty] private string title;
    [ObservableProperty] private string summary;
    [ObservableProperty] private string? blockName;
    /// <summary>
    /// A new answer refreshes both derived flags and whether the main step button is enabled.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAnswer), nameof(ShowNextStep))]
    [NotifyCanExecuteChangedFor(nameof(PerformNextStepCommand))]
    private TrainMovementCheckRow? answer;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? error;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasStepMessage))] private string? stepMessage;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PerformNextStepCommand))]
    private bool isPerforming;

    private bool CanClose() => IsOpen;

    [RelayCommand(CanExecute = nameof(CanClose))]
    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        // Bumping here stops pending reads and steps from writing into a closed dialog.
        generation++;
        SetConfirming(null);
        IsOpen = false;
        OnPropertyChanged(nameof(TrainId));
        Deactivate();
    }

    /// <summary>
    /// Bails out while closed. A failed or refused read sets Error but keeps the current rows on
    /// screen.
    /// </summary>
    protected override async Task RefreshCoreAsync()
    {
        if (!IsOpen || trainId == Guid.Empty)
        {
            return;
        }

        var request = generation;
        TrainMovementResult result;
        try
        {
            // The continuation stays on the UI context because it sets bound properties.
            result = await control.DiagnoseAsync(trainId).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // An exception from a stale request is dropped without logging.
            if (request != generation)
            {
                return;
            }

            logger?.LogWarning(exception, "Train movement: the diagnosis read threw for train {Train}.", trainId);
            Error = OperatorFailureText.Describe("The diagnosis could not be read", exception);
            return;
        }

        // The generation is checked again because the dialog may have been closed or reopened
        // during the await.
        if (request != generation || !IsOpen)
        {
            return;
        }

        if (!(result.Success && result.Diagnosis is { } diagnosis))
        {
            logger?.LogWarning(
                "Train movement: the diagnosis was refused for train {Train}: {Reason}.",
                trainId, result.ErrorMessage);
            Error = TrainMovementRefusalText.Describe(result.ErrorMessage);
            return;
        }

        Error = null;
        // An unchanged revision keeps the existing row objects, so bindings and the pending prompt
        // row stay intact.
        if (diagnosis.Revision == revision)
        {
            // Same answer, nothing re-made — the dialog leaves its buttons exactly as they are.
            return;
        }

        revision = diagnosis.Revision;
        Apply(diagnosis);
    }

    private void Apply(TrainMovementDiagnosis diagnosis)
    {
        Diagnosis = diagnosis;
        Title = "Why isn't " + Display(diagnosis.TrainName) + " moving?";
        Summary = diagnosis.Summary;
        BlockName = diagnosis.BlockName;
        // A row can perform only if its check has a next step and the control accepts that step.
        var rows = diagnosis.Checks.Select(check => new TrainMovementCheckRow(check, check.Next is { } step
            && control.CanPerform(step))).ToArray();
        // The answer is picked out only while the train is not moving. For example, with four
        // checks, FirstBlocking 2 and Moving false, rows[2] becomes Answer and the other three
        // fill Checks; when Moving is true, all four go to Checks.
        Answer = diagnosis.FirstBlocking is { } index && !diagnosis.Moving ? rows[index] : null;
        Checks.Clear();
        // The answer row is filtered out so it does not appear twice.
        foreach (var row in rows.Where(row => row != Answer))
        {
            Checks.Add(row);
        }
    }

    private bool CanPerformNextStep() => IsOpen && !IsPerforming && Answer?.CanPerform == true;

    /// <summary>
    /// The task is kept in LastStep so tests can await it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPerformNextStep))]
    private Task PerformNextStep() => LastStep = PerformAsync(Answer?.Next);

    /// <summary>
    /// This command has no CanExecute, so PerformAsync's own guards decide whether anything runs.
    /// </summary>
    [RelayCommand]
    private Task PerformStep(TrainMovementNextStep? step) => LastStep = PerformAsync(step);

    private void SetConfirming(TrainMovementCheckRow? row)
    {
        confirming = row;
        OnPropertyChanged(nameof(ConfirmationText));
        OnPropertyChanged(nameof(HasConfirmation));
    }

    [RelayCommand]
    private Task ConfirmStep() => LastStep = ConfirmAsync();

    [RelayCommand]
    private void CancelConfirmation() => SetConfirming(null);

    /// <summary>
    /// The prompt is cleared before the await, so a second click finds no row and returns. Nothing
    /// runs while another step is performing.
    /// </summary>
    public async Task ConfirmAsync()
    {
        var row = confirming;
        if (row is null || !IsOpen || IsPerforming)
        {
            return;
        }

        var request = generation;
        SetConfirming(null);
        IsPerforming = true;
        StepMessage = null;
        try
        {
            // The unlink gets the confirmed row's check, not whatever the current answer is by
            // then.
            var outcome = await control.UnlinkConsistAsync(trainId, row.Check).ConfigureAwait(true);
            if (request != generation)
            {
                return;
            }

            // A message is shown only when the control did not perform the step.
            StepMessage = outcome.Performed ? null : outcome.Message;
        }
        catch (Exception exception)
        {
            if (request != generation)
            {
                return;
            }

            logger?.LogWarning(exception, "Train movement: the consist unlink threw.");
            StepMessage = OperatorFailureText.Describe(row.NextText, exception);
        }
        finally
        {
            // Only the current opening clears the busy flag; OpenAsync resets it otherwise.
            if (request == generation)
            {
                IsPerforming = false;
            }
        }

        // The diagnosis is read again after success or failure, so the dialog shows what the step
        // changed.
        if (IsOpen)
        {
            await RefreshNow().ConfigureAwait(true);
        }
    }

    public async Task PerformAsync(TrainMovementNextStep? step)
    {
        if (step is null || !IsOpen || IsPerforming)
        {
            return;
        }

        // An unlink step only opens the prompt for the row whose Next equals this step, checking
        // Answer first and then Checks. If no row matches, confirming is set to null and no prompt
        // appears.
        if (step.Token == "unlink_consist")
        {
            // The one step this panel never runs behind one button: the operator confirms the
            // named consequence on its own prompt first. The prompt's own buttons run it.
            SetConfirming((new[] { Answer }.Concat(Checks)).FirstOrDefault(row => row?.Next == step));
            return;
        }

        var request = generation;
        IsPerforming = true;
        StepMessage = null;
        try
        {
            var outcome = await control.PerformAsync(step).ConfigureAwait(true);
            if (request != generation)
            {
                return;
            }

            StepMessage = outcome.Performed ? null : outcome.Message;
            // After a successful navigate step the dialog closes at once. Close moves the
            // generation, so the finally block leaves the busy flag for the next OpenAsync to
            // reset.
            if (outcome.Performed && step.Kind == "navigate")
            {
                // Where the step went is the entire answer; the dialog in the way is not needed.
                Close();
                return;
            }
        }
        catch (Exception exception)
        {
            if (request != generation)
            {
                return;
            }

            logger?.LogWarning(exception, "Train movement: the step {Step} threw.", step.Token);
            StepMessage = OperatorFailureText.Describe(step.Text, exception);
        }
        finally
        {
            if (request == generation)
            {
                IsPerforming = false;
            }
        }

        if (IsOpen)
        {
            await RefreshNow().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// A blank or null name reads as "this train". Other names are trimmed.
    /// </summary>
    private static string Display(string? name) => string.IsNullOrWhiteSpace(name) ? "this train" : name.Trim();
}

// The one table from every refusal answer this control carries to one sentence the operator can
// act on. Anything unmapped reads as one truthful sentence, never as nothing.
public static class TrainMovementRefusalText
{
    /// <summary>
    /// A null or unknown code falls to the last arm, so the operator always gets a sentence. Two
    /// pairs of codes share one sentence each.
    /// </summary>
    public static string Describe(string? reason) => reason switch
    {
        "train_movement_runtime_unavailable" => "Nothing is running this layout on this computer. "
            + "Start the simulation, or start control on the Run page.",
        "train_movement_train_unknown" => "This railroad does not carry that train now. Choose a train from "
            + "the railroad that is running.",
        "native_train_movement_no_layout" => "No layout is open. Open a layout first.",
        "layout_data_mismatch" => "The railroad running here is for another layout. Open the layout that is running.",
        "account_disconnected" or "account_stopping" => "RenvaTor's backend is not connected. Reopen RenvaTor if it stays this way.",
        "account_payload_invalid" => "The backend's answer could not be read. Send us the log so we can see why.",
        "account_outcome_uncertain" => "The backend did not answer in time. The panel reads it again every second while it is open.",
        "loconet_consist_unlink_refused" => "The command station refused to unlink the decoder, so it is still linked in the consist.",
        "loconet_consist_unlink_not_taken" => "The command station answered but kept the decoder in the consist, so it is still linked.",
        "loconet_consist_unlink_speed_left" => "The decoder is unlinked, but the command station still shows a speed for it. Set its throttle to stop before running it.",
        "loconet_consist_top_changed" or "loconet_consist_not_linked" => "The consist changed since this was shown. The panel reads the train again, so look at the new answer.",
        "loconet_consist_member_not_this_train" => "That decoder is not one of this train's. The panel reads the train again, so look at the new answer.",
        "native_physical_control_claim_required" => "Claim this train's throttle on the Run page first, then unlink the decoder.",
        "native_physical_control_inactive" => "Start control on the Run page first, then unlink the decoder.",
        "follow_on_timeout" => "The command station did not answer the unlink, so RenvaTor closed the connection. Connect it again on the Hardware connections panel.",
        "account_busy" => "RenvaTor is finishing another request. Unlink the decoder again once it is done.",
        _ => "The diagnosis is not available right now. The panel reads it again every second while it is open.",
    };
}

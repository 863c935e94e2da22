/*
 * Builds the maintenance-of-way panel's text, choice lists and commands from
 * PhysicalTrackWorkLedger and the selected work, and rebuilds every string and list on each read
 * instead of caching it. The chosen blocks and the selected work are the only state kept here. A
 * change to either, or to the form fields in the work file, goes through
 * NotifyPhysicalTrackWorkState, which ends in NotifyPhysicalTrackWorkViewState. That method raises
 * change for each derived property and asks each command to check again whether it can run. Every
 * command calls BeginPhysicalTrackWorkAsync with an action string, and the seven commands other
 * than request open only when that same string is in the current work's AllowedActions.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalTrackWorkView reads of maintenance-of-way on the physical layout: the authored
/// blocks and saved work of the ledger the backend reported (PhysicalTrackWorkLedger), the request
/// and report form, and the actions sent through BeginPhysicalTrackWorkAsync.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// A plain expand flag for the panel; changing it raises only its own change, not the
    /// track-work notifications.
    /// </summary>
    public bool PhysicalTrackWorkIsExpanded
    {
        get => physicalTrackWorkExpanded;
        set => SetProperty(ref physicalTrackWorkExpanded, value);
    }

    /// <summary>
    /// With no ledger in scope the text asks for blocks to be loaded. Otherwise it names the
    /// revision, says whether it matches SavedRevision, and lists protected blocks only when there
    /// are some. Example: Revision 4, SavedRevision 3 and no protected ids give "Loaded
    /// Maintenance-of-way revision 4, with unsaved restrictions."
    /// </summary>
    public string PhysicalTrackWorkSummary => PhysicalTrackWorkLedger is not { } ledger
        ? "Load authored blocks before requesting unprotected work."
        : "Loaded Maintenance-of-way revision " + ledger.Revision.ToString(CultureInfo.InvariantCulture)
          + (ledger.SavedRevision == ledger.Revision ? ", saved locally." : ", with unsaved restrictions.")
          + (ledger.ProtectedBlockIds.IsDefaultOrEmpty ? "" : " Protected limits: " + PhysicalTrackWorkBlockNames(ledger.ProtectedBlockIds) + ".");

    /// <summary>
    /// Goes through ExplainPhysicalTrackWork, so with no ledger the null reason gives "" unless
    /// PackageDoorProtocol.Words returns text for it.
    /// </summary>
    public string PhysicalTrackWorkRequestReason => ExplainPhysicalTrackWork(PhysicalTrackWorkLedger?.RequestReason);

    /// <summary>The blocks chosen among PhysicalTrackWorkBlocks for a new request; the list keeps their ids.</summary>
    public ObservableCollection<SimulationTrackWorkBlock> PhysicalTrackWorkChosenBlocks
    {
        get
        {
            // Built on first read, so the handler is attached once for the life of the view model.
            if (field is null)
            {
                field = [];
                field.CollectionChanged += (_, _) =>
                {
                    // Each add or remove rebuilds physicalTrackWorkBlockIds from the whole list,
                    // in list order, so the id array always matches the collection; the request
                    // gate and the Limits text read that array, not the collection.
                    physicalTrackWorkBlockIds = [.. PhysicalTrackWorkChosenBlocks.Select(static block => block.BlockId)];
                    NotifyPhysicalTrackWorkState();
                };
            }
            return field;
        }
    }

    /// <summary>
    /// Selected saved work shows its own BlockIds; the blocks chosen for a new request are shown
    /// only when no work is selected.
    /// </summary>
    public string PhysicalTrackWorkLimits => CurrentPhysicalTrackWork is { } work
        ? "Work limits: " + PhysicalTrackWorkBlockNames(work.BlockIds)
        : physicalTrackWorkBlockIds.IsEmpty
            ? "Choose one or more named blocks for a new unprotected request."
            : "Requested limits: " + PhysicalTrackWorkBlockNames(physicalTrackWorkBlockIds);

    // ---- The selection, declared before its choices ----

    /// <summary>
    /// Announced before the choices: work the page selects (a new request) reaches the box while it still lists the
    /// earlier choices, so the box clears and shows it again, rather than taking its earlier choice back from the new list.
    /// </summary>
    public SimulationTrackWorkChoice? PhysicalTrackWorkSelection
    {
        // While this property is being reshown the getter gives null, so the box clears. Otherwise
        // it returns the row of PhysicalTrackWorkChoices with the stored id, because that list is
        // rebuilt on each read and the stored instance is not one of its rows.
        get => physicalIndustryReshowing == nameof(PhysicalTrackWorkSelection)
            ? null
            : PhysicalTrackWorkChoices.FirstOrDefault(row => row.Id == physicalTrackWorkSelection?.Id);
        set
        {
            // A null written while a work is held and no other reshow is running is taken as the
            // box dropping its row on a list swap, so the choice is shown again instead of being
            // cleared.
            if (value is null && physicalIndustryReshowing is null && physicalTrackWorkSelection is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalTrackWorkSelection));
            }
            // Null never clears the selection, and a row with the same id as the held one changes
            // nothing, so replaced lists cause no repeated notifications.
            if (value is null || value.Id == physicalTrackWorkSelection?.Id)
            {
                return;
            }
            physicalTrackWorkSelection = value;
            NotifyPhysicalTrackWorkState();
        }
    }

    /// <summary>
    /// New choice objects on every read, each with the work id and PhysicalTrackWorkTitle, so rows
    /// are matched by Id, never by reference.
    /// </summary>
    public ImmutableArray<SimulationTrackWorkChoice> PhysicalTrackWorkChoices => PhysicalTrackWorkLedger is { Work.IsDefault: false } ledger
        ? [.. ledger.Work.Select(work => new SimulationTrackWorkChoice(work.WorkId, PhysicalTrackWorkTitle(work)))]
        : ImmutableArray<SimulationTrackWorkChoice>.Empty;

    /// <summary>
    /// Checks run in order and the first match wins: no work, a finished status, an owner equal to
    /// this user, another owner, a restricting status, and last an unassigned request that is not
    /// protected.
    /// </summary>
    public string PhysicalTrackWorkAssignment => CurrentPhysicalTrackWork is not { } work
        ? "Request unprotected work, then claim responsibility before dispatcher protection."
        : SimulationTrackWorkProtocol.Finished(work.Status) ? "This work is closed. There is no active foreman assignment."
        : work.AssignedOperatorId is { } owner && owner == observation.Snapshot.UserId ? "Foreman assignment: claimed by you."
        : work.AssignedOperatorId is not null ? "Foreman assignment: claimed by another operator."
        : SimulationTrackWorkProtocol.Restricts(work.Status) ? "Foreman assignment is available. Protection remains in force while unassigned."
        : "Foreman assignment is available. This request is not protected.";

    public string PhysicalTrackWorkStatus => CurrentPhysicalTrackWork is not { } work
        ? "Select saved work to review its protection and history."
        : PhysicalTrackWorkTitle(work) + ". " + SimulationSessionViewModel.TrackWorkStatusWords(work.Status);

    /// <summary>
    /// Keyed on the raw status; null (no current work) and any status not listed fall to the
    /// general confirmation.
    /// </summary>
    public string PhysicalTrackWorkConfirmationText => CurrentPhysicalTrackWork?.Status switch
    {
        "requested" => "I confirm dispatcher protection of these requested limits, or cancellation of this unprotected request",
        "protected" => "I confirm starting work inside the saved protected limits",
        "working" => "I confirm all workers and equipment are clear and the track can return to normal service",
        "clear-reported" => "I confirm dispatcher release of this work's protection only",
        _ => "I confirm this safety-sensitive Maintenance-of-way action",
    };

    /// <summary>
    /// One line per event, in ledger order, for example action title · role title · You: text; the
    /// text part is left off when the event has none.
    /// </summary>
    public ImmutableArray<string> PhysicalTrackWorkHistoryLines => CurrentPhysicalTrackWork is { Events.IsDefault: false } work
        ? [.. work.Events.Select(entry => SimulationSessionViewModel.TrackWorkActionTitle(entry.Action) + " · "
            + SimulationSessionViewModel.TrackWorkRoleTitle(entry.Role) + " · "
            + (entry.OperatorId == observation.Snapshot.UserId ? "You" : "Another operator")
            + (entry.Text is null ? "" : ": " + entry.Text))]
        : ImmutableArray<string>.Empty;

    // ---- Commands ----

    public IAsyncRelayCommand RequestPhysicalTrackWorkCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalTrackWorkAsync("request"), () => MayRequestPhysicalTrackWork);

    /// <summary>
    /// field ??= builds each command on first read and keeps that instance, so
    /// NotifyCanExecuteChanged reaches the command the view bound.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalTrackWorkCommand => field ??= PhysicalTrackWorkCommand("claim");

    public IAsyncRelayCommand RelinquishPhysicalTrackWorkCommand => field ??= PhysicalTrackWorkCommand("release-assignment");

    public IAsyncRelayCommand ProtectPhysicalTrackWorkCommand => field ??= PhysicalTrackWorkCommand("protect");

    public IAsyncRelayCommand StartPhysicalTrackWorkCommand => field ??= PhysicalTrackWorkCommand("start");

    public IAsyncRelayCommand ReportPhysicalTrackWorkClearCommand => field ??= PhysicalTrackWorkCommand("report-clear");

    public IAsyncRelayCommand ReleasePhysicalTrackWorkProtectionCommand => field ??= PhysicalTrackWorkCommand("release-protection");

    public IAsyncRelayCommand CancelPhysicalTrackWorkCommand => field ??= PhysicalTrackWorkCommand("cancel");

    /// <summary>
    /// The action string goes to BeginPhysicalTrackWorkAsync, and MayPhysicalTrackWorkAction looks
    /// for the same string in AllowedActions.
    /// </summary>
    private IAsyncRelayCommand PhysicalTrackWorkCommand(string action) =>
        new AsyncRelayCommand(() => BeginPhysicalTrackWorkAsync(action), () => MayPhysicalTrackWorkAction(action));

    // ---- Helpers ----

    private string PhysicalTrackWorkBlockNames(ImmutableArray<Guid> ids) =>
        ids.IsDefaultOrEmpty ? "none" : string.Join(", ", ids.Select(TrackWorkBlockName));

    /// <summary>
    /// An empty description becomes "Track work"; for example, an empty description, status
    /// requested and no blocks give "Track work · requested · none".
    /// </summary>
    private string PhysicalTrackWorkTitle(SimulationTrackWork work) =>
        (work.Description.Length == 0 ? "Track work" : work.Description) + " · " + work.Status + " · " + PhysicalTrackWorkBlockNames(work.BlockIds);

    /// <summary>
    /// Raises change for the nine derived properties, then asks all eight action commands to check
    /// again; reading those command properties here also builds any not yet built.
    /// </summary>
    private void NotifyPhysicalTrackWorkViewState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalTrackWorkSummary), nameof(PhysicalTrackWorkRequestReason), nameof(PhysicalTrackWorkLimits),
                     nameof(PhysicalTrackWorkSelection), nameof(PhysicalTrackWorkChoices), nameof(PhysicalTrackWorkAssignment),
                     nameof(PhysicalTrackWorkStatus), nameof(PhysicalTrackWorkConfirmationText), nameof(PhysicalTrackWorkHistoryLines),
                 })
        {
            OnPropertyChanged(property);
        }
        foreach (var command in new[]
                 {
                     RequestPhysicalTrackWorkCommand, ClaimPhysicalTrackWorkCommand, RelinquishPhysicalTrackWorkCommand,
                     ProtectPhysicalTrackWorkCommand, StartPhysicalTrackWorkCommand, ReportPhysicalTrackWorkClearCommand,
                     ReleasePhysicalTrackWorkProtectionCommand, CancelPhysicalTrackWorkCommand,
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }
}

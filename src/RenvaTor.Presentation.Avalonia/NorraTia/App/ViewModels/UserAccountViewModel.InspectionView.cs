/*
 * Exposes car inspection on the control train to the inspection view: work and finding choices
 * taken from the ledger, fixed form options, status texts and one command per action. Every list
 * and text is recomputed on each read and raises no change event of its own.
 * NotifyPhysicalInspectionViewState raises those events and re-queries each command's CanExecute.
 * Each command sends its action string to BeginPhysicalInspectionAsync and is enabled by
 * MayPhysicalInspectionAction, together with PhysicalInspectionReportReady for the actions that
 * save a report.
 */
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalInspectionView reads of car inspection on the control train: the inspection work,
/// cars and findings of the ledger the backend reported (physicalInspection), the choices of the
/// form, and the actions sent through BeginPhysicalInspectionAsync (PhysicalInspectionCommit, .WorkCommits).
/// </summary>
public sealed partial class UserAccountViewModel
{
    public bool PhysicalInspectionIsExpanded
    {
        get => physicalInspectionExpanded;
        // SetProperty writes the backing field and raises PropertyChanged only when the value
        // actually changed.
        set => SetProperty(ref physicalInspectionExpanded, value);
    }

    /// <summary>
    /// A new selection is built on every read, so it carries the work, car and finding chosen at
    /// that moment; each id is null where nothing is chosen.
    /// </summary>
    private PhysicalInspectionSelection PhysicalInspectionSelected => new()
    {
        owner = this, workId = physicalInspectionWork?.Id, carId = physicalInspectionCar?.Id, findingId = physicalInspectionFinding?.Id,
    };

    /// <summary>The control train's inspections, numbered in the ledger's order.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalInspectionWorks => PhysicalInspectionLedger is { Work.IsDefault: false } ledger
        ? [.. ledger.Work.Where(PhysicalInspectionSelected.IsControlTrainWork)
            .Select(static (work, index) => new SimulationInspectionChoice(work.InspectionId, $"Inspection {index + 1} · {work.Status}"))]
        : ImmutableArray<SimulationInspectionChoice>.Empty;

    /// <summary>The findings on the cars that can be inspected.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalInspectionFindings => PhysicalInspectionLedger is { Findings.IsDefault: false } ledger
        ? [.. ledger.Findings.Where(new FindingCarFilter { carIds = [.. PhysicalInspectionCars.Select(static car => car.Id)] }.Includes)
            .Select(PhysicalInspectionSelected.ToFindingChoice)]
        : ImmutableArray<SimulationInspectionChoice>.Empty;

    /// <summary>
    /// Fixed list for the focus picker; it is created once per instance and never changes.
    /// </summary>
    public ImmutableArray<string> PhysicalInspectionFocusOptions { get; } =
        ["Full", "Brakes", "Wheels", "Couplers", "Body", "Load securement", "Hazmat placard", "Air hose"];

    public ImmutableArray<string> PhysicalInspectionOutcomeOptions { get; } = ["Observed clear", "Defect found"];

    /// <summary>
    /// Read from the protocol on each access rather than copied into this view model.
    /// </summary>
    public ImmutableArray<string> PhysicalInspectionSeverityOptions => SimulationInspectionProtocol.Severities;

    /// <summary>
    /// The checks run in order, so a completed report shows the closed text even when it is still
    /// assigned to this user; only then is the assignee compared with the signed-in user id, and a
    /// null assignee means the work is open to take.
    /// </summary>
    public string PhysicalInspectionAssignment => CurrentPhysicalInspectionWork is not { } work
        ? "Create an inspection for this stopped train, then take the work."
        : work.Status == "completed"
            ? "Inspection report closed. Findings and handoff history are retained."
            : work.AssignedOperatorId == observation.Snapshot.UserId
                ? "Car Inspector: assigned to you."
                : work.AssignedOperatorId is not null
                    ? "Car Inspector: assigned to another operator."
                    : "Inspection assignment is available. Saved protection and findings still apply.";

    /// <summary>
    /// Prefers the current work's reason and falls back to the ledger's create reason; when both
    /// are null, null is what ExplainPhysicalInspection receives.
    /// </summary>
    public string PhysicalInspectionReason => ExplainPhysicalInspection(CurrentPhysicalInspectionWork?.Reason ?? PhysicalInspectionLedger?.CreateReason);

    /// <summary>
    /// Applies only when the current work has a focus car; if that car is not in
    /// PhysicalInspectionCars, the text shows "Captured car" instead of a title.
    /// </summary>
    public string PhysicalInspectionFocusStatus => CurrentPhysicalInspectionWork is { FocusCarId: { } car } work
        ? $"Current check: {PhysicalInspectionCars.FirstOrDefault(row => row.Id == car)?.Title ?? "Captured car"} · {work.Focus}"
        : "Begin the selected car check before recording its outcome.";

    // ---- Commands ----

    public IAsyncRelayCommand CreatePhysicalInspectionCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalInspectionAsync("create"), () => MayCreatePhysicalInspection);

    /// <summary>
    /// Each command is built on first read and cached in its backing field, so bindings and
    /// NotifyPhysicalInspectionViewState reach the same instance.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalInspectionCommand => field ??= PhysicalInspectionCommand("claim");
    public IAsyncRelayCommand ReleasePhysicalInspectionCommand => field ??= PhysicalInspectionCommand("release");
    public IAsyncRelayCommand ProtectPhysicalInspectionCommand => field ??= PhysicalInspectionCommand("protect");
    public IAsyncRelayCommand ReleasePhysicalInspectionProtectionCommand => field ??= PhysicalInspectionCommand("release-protection");
    public IAsyncRelayCommand FocusPhysicalInspectionCommand => field ??= PhysicalInspectionCommand("focus");
    public IAsyncRelayCommand ObservePhysicalInspectionCommand => field ??= PhysicalInspectionCommand("observe");
    public IAsyncRelayCommand RecordPhysicalInspectionResolutionCommand => field ??= PhysicalInspectionCommand("record-resolution");
    public IAsyncRelayCommand ReinspectPhysicalInspectionCommand => field ??= PhysicalInspectionCommand("reinspect");
    public IAsyncRelayCommand CompletePhysicalInspectionCommand => field ??= PhysicalInspectionCommand("complete");

    /// <summary>An action of the chosen inspection; one that saves a report waits for the confirmed report.</summary>
    private AsyncRelayCommand PhysicalInspectionCommand(string action) => new(
        () => BeginPhysicalInspectionAsync(action),
        () => MayPhysicalInspectionAction(action)
              && (action is not ("observe" or "record-resolution" or "reinspect" or "complete") || PhysicalInspectionReportReady));

    /// <summary>
    /// Re-announces the derived inspection properties and re-evaluates every command, since none of
    /// them tracks the ledger or the selection itself.
    /// </summary>
    private void NotifyPhysicalInspectionViewState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalInspectionWorks), nameof(PhysicalInspectionWork), nameof(PhysicalInspectionCars), nameof(PhysicalInspectionCar),
                     nameof(PhysicalInspectionFindings), nameof(PhysicalInspectionFinding), nameof(PhysicalInspectionAssignment),
                     nameof(PhysicalInspectionReason), nameof(PhysicalInspectionFocusStatus),
                 })
        {
            OnPropertyChanged(property);
        }
        // Reading these properties here also creates any command not built yet.
        foreach (var command in new[]
                 {
                     CreatePhysicalInspectionCommand, ClaimPhysicalInspectionCommand, ReleasePhysicalInspectionCommand,
                     ProtectPhysicalInspectionCommand, ReleasePhysicalInspectionProtectionCommand, FocusPhysicalInspectionCommand,
                     ObservePhysicalInspectionCommand, RecordPhysicalInspectionResolutionCommand, ReinspectPhysicalInspectionCommand,
                     CompletePhysicalInspectionCommand,
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }
}

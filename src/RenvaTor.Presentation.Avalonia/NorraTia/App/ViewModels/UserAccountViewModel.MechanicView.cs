/*
 * Presents the mechanical ledger the backend reported for the chosen train's power. It turns the
 * ledger's locomotives, work orders, conditions, protections and events into choices and status
 * texts, all filtered by the chosen unit and work in physicalMechanicUnit and
 * physicalMechanicWork. Nine commands each send one action string to BeginPhysicalMechanicAsync,
 * guarded by MayPhysicalMechanic with the same string. NotifyPhysicalMechanicViewState raises
 * every shown property and re-evaluates every command, so it must run after the ledger or
 * selection changes.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalMechanicView reads of mechanical work on the chosen train's actual power: the
/// locomotives, work orders, conditions and protections of the ledger the backend reported
/// (PhysicalMechanicLedger), the work order form, and the actions sent through
/// BeginPhysicalMechanicAsync.
/// </summary>
public sealed partial class UserAccountViewModel
{
    public bool PhysicalMechanicIsExpanded
    {
        get => physicalMechanicExpanded;
        set => SetProperty(ref physicalMechanicExpanded, value);
    }

    /// <summary>
    /// With no ledger it prompts for a load. Otherwise a SavedRevision behind Revision reports
    /// unsaved observations: Revision 7 with SavedRevision 5 gives "Last loaded mechanical revision
    /// 7, with unsaved observations." The ceiling uses "0.##", so 25.5 shows as "25.5" and 40.0 as
    /// "40".
    /// </summary>
    public string PhysicalMechanicReadSummary => PhysicalMechanicLedger is not { } mechanic
        ? "Load actual power and its retained mechanical work before recording observations."
        : "Last loaded mechanical revision " + mechanic.Revision.ToString(CultureInfo.InvariantCulture)
          + (mechanic.SavedRevision == mechanic.Revision ? ", saved locally." : ", with unsaved observations.")
          + (mechanic.MaximumSpeedMph is { } limit ? " Last-read power speed ceiling: " + limit.ToString("0.##", CultureInfo.InvariantCulture) + " mph." : "")
          + " Refresh for current unit condition and work details.";

    public ImmutableArray<string> PhysicalMechanicKinds { get; } = ["corrective", "maintenance"];

    /// <summary>
    /// The systems, outcomes and serviceabilities lists each begin with an empty entry, so the form
    /// can show no choice; the kinds list has none.
    /// </summary>
    public ImmutableArray<string> PhysicalMechanicSystems { get; } = ["", "Prime mover", "Traction electrical", "Air brakes", "Running gear", "Valve gear", "Turbo", "PC panel", "Other"];

    public ImmutableArray<string> PhysicalMechanicOutcomes { get; } = ["", "Test passed", "Test failed"];

    public ImmutableArray<string> PhysicalMechanicServiceabilities { get; } = ["", "Serviceable", "Restricted speed"];

    // ---- Choices and the work chosen ----

    /// <summary>The locomotives of the chosen train, whose work orders are read.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalMechanicUnits => PhysicalMechanicLedger is { Equipment.IsDefault: false } ledger
        ? [.. ledger.Equipment.Where(static car => car.IsLocomotive)
            .Select(static car => new SimulationInspectionChoice(car.RollingStockId, SimulationSessionViewModel.EquipmentTitle(car)))]
        : ImmutableArray<SimulationInspectionChoice>.Empty;

    /// <summary>Announced before its choices, as the track work's selection is.</summary>
    public SimulationInspectionChoice? PhysicalMechanicWork
    {
        // Reads null while this property's name is being reshown; otherwise it is the first listed
        // work that the current selection marks as chosen.
        get => physicalIndustryReshowing == nameof(PhysicalMechanicWork) ? null : PhysicalMechanicWorks.FirstOrDefault(PhysicalMechanicChosen.IsSelectedWork);
        set
        {
            // A null from the view while a work is held, and no reshow already underway, reshows
            // the choice instead of clearing it.
            if (value is null && physicalIndustryReshowing is null && physicalMechanicWork is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalMechanicWork));
            }
            // Null and the already held id both stop here, so neither clears the work nor raises
            // notifications.
            if (value is null || value.Id == physicalMechanicWork?.Id)
            {
                return;
            }
            physicalMechanicWork = value;
            NotifyPhysicalMechanicState();
        }
    }

    /// <summary>
    /// Only work orders of the selected locomotive are listed, labelled as kind · system area ·
    /// status.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalMechanicWorks => PhysicalMechanicLedger is { Work.IsDefault: false } ledger
        ? [.. ledger.Work.Where(PhysicalMechanicChosen.IsSelectedUnitWork)
            .Select(static work => new SimulationInspectionChoice(work.WorkOrderId, work.WorkKind + " · " + work.SystemArea + " · " + work.Status))]
        : ImmutableArray<SimulationInspectionChoice>.Empty;

    /// <summary>
    /// Any status other than unknown, held or restricted reads as a serviceable release. The speed
    /// limit and a summary on its own line are added only when present.
    /// </summary>
    public string PhysicalMechanicConditionText => PhysicalMechanicLedger?.Conditions.FirstOrDefault(IsSelectedMechanicCondition) is not { } condition
        ? "Select an actual locomotive to review its last-read condition."
        : "Last-read unit condition: " + condition.Status switch
          {
              "unknown" => "No recorded serviceability decision",
              "held" => "Held for mechanical work",
              "restricted" => "Restricted speed",
              _ => "Serviceable release recorded",
          }
          + (condition.MaximumSpeedMph is { } limit ? " · " + limit.ToString("0.##", CultureInfo.InvariantCulture) + " mph maximum" : "")
          + (condition.Summary is null ? "" : "\n" + condition.Summary);

    /// <summary>
    /// Gives one sentence per protection flag on the selected locomotive, naming the signed-in user
    /// or another operator as owner. It is empty with no ledger, no protections list or no unit.
    /// </summary>
    public string PhysicalMechanicProtectionText => PhysicalMechanicLedger is { Protections.IsDefault: false } ledger && physicalMechanicUnit is { } unit
        ? string.Join(" ", ledger.Protections.Where(flag => flag.LocomotiveId == unit.Id).Select(flag => flag.OwnerOperatorId == observation.Snapshot.UserId
            ? "Mechanical worker protection is owned by you."
            : "Mechanical worker protection is owned by another operator."))
        : "";

    /// <summary>
    /// Assignment to the signed-in user is checked before the released status, so released work
    /// assigned to you still reads as assigned to you.
    /// </summary>
    public string PhysicalMechanicAssignment => CurrentPhysicalMechanicWork is not { } work
        ? "Create corrective or maintenance work for the selected locomotive."
        : work.AssignedOperatorId is { } owner && owner == observation.Snapshot.UserId ? "Locomotive Mechanic: assigned to you."
        : work.Status == "released" ? "This work has an explicit release-to-service record."
        : work.AssignedOperatorId is not null ? "Locomotive Mechanic: assigned to another operator."
        : "Mechanic assignment available. Protection and prior findings remain.";

    /// <summary>
    /// Any status outside the five listed ones, including a release, reads as "Release to service
    /// recorded".
    /// </summary>
    public string PhysicalMechanicWorkStatus => CurrentPhysicalMechanicWork is not { } work
        ? ""
        : work.WorkKind + " · " + work.SystemArea + " · " + work.Status switch
        {
            "reported" => "Symptom reported",
            "diagnosed" => "Diagnosis recorded",
            "repair-recorded" => "Observed repair recorded",
            "test-passed" => "Test passed; release to service still required",
            "test-failed" => "Test failed; power remains held",
            _ => "Release to service recorded",
        };

    /// <summary>
    /// The chosen work's reason wins; the ledger's create reason is used when there is no current
    /// work or it has no reason.
    /// </summary>
    public string PhysicalMechanicReason => ExplainPhysicalMechanic(CurrentPhysicalMechanicWork?.Reason ?? PhysicalMechanicLedger?.CreateReason);

    public ImmutableArray<string> PhysicalMechanicHistoryLines => CurrentPhysicalMechanicWork is { Events.IsDefault: false } work
        ? [.. work.Events.Select(MechanicEntryText)]
        : ImmutableArray<string>.Empty;

    // ---- Commands ----

    public IAsyncRelayCommand CreatePhysicalMechanicCommand => field ??= PhysicalMechanicCommand("create");

    /// <summary>
    /// Like the create command, each command is built once into its backing field on first read and
    /// carries its own action string.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalMechanicCommand => field ??= PhysicalMechanicCommand("claim");

    public IAsyncRelayCommand ReleasePhysicalMechanicCommand => field ??= PhysicalMechanicCommand("release");

    public IAsyncRelayCommand ProtectPhysicalMechanicCommand => field ??= PhysicalMechanicCommand("protect");

    public IAsyncRelayCommand ReleasePhysicalMechanicProtectionCommand => field ??= PhysicalMechanicCommand("release-protection");

    public IAsyncRelayCommand DiagnosePhysicalMechanicCommand => field ??= PhysicalMechanicCommand("diagnose");

    public IAsyncRelayCommand RecordPhysicalMechanicRepairCommand => field ??= PhysicalMechanicCommand("record-repair");

    public IAsyncRelayCommand TestPhysicalMechanicCommand => field ??= PhysicalMechanicCommand("test");

    public IAsyncRelayCommand ReleasePhysicalMechanicToServiceCommand => field ??= PhysicalMechanicCommand("release-to-service");

    /// <summary>
    /// The same action string goes to both BeginPhysicalMechanicAsync and MayPhysicalMechanic, so a
    /// new action must be known to both.
    /// </summary>
    private IAsyncRelayCommand PhysicalMechanicCommand(string action) =>
        new AsyncRelayCommand(() => BeginPhysicalMechanicAsync(action), () => MayPhysicalMechanic(action));

    // ---- Helpers ----

    private PhysicalMechanicSelection PhysicalMechanicChosen =>
        new() { owner = this, unitId = physicalMechanicUnit?.Id, workId = physicalMechanicWork?.Id };

    /// <summary>
    /// Raises every derived text and list, then re-evaluates all nine commands.
    /// </summary>
    private void NotifyPhysicalMechanicViewState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalMechanicReadSummary), nameof(PhysicalMechanicUnits), nameof(PhysicalMechanicWork),
                     nameof(PhysicalMechanicWorks), nameof(PhysicalMechanicConditionText), nameof(PhysicalMechanicProtectionText),
                     nameof(PhysicalMechanicAssignment), nameof(PhysicalMechanicWorkStatus), nameof(PhysicalMechanicReason),
                     nameof(PhysicalMechanicHistoryLines),
                 })
        {
            OnPropertyChanged(property);
        }
        // Reading these properties builds any command not created yet, so the first call creates
        // all nine.
        foreach (var command in new[]
                 {
                     CreatePhysicalMechanicCommand, ClaimPhysicalMechanicCommand, ReleasePhysicalMechanicCommand,
                     ProtectPhysicalMechanicCommand, ReleasePhysicalMechanicProtectionCommand, DiagnosePhysicalMechanicCommand,
                     RecordPhysicalMechanicRepairCommand, TestPhysicalMechanicCommand, ReleasePhysicalMechanicToServiceCommand,
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }
}

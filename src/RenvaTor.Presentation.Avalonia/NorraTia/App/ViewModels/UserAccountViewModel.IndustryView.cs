/*
 * Exposes the industry snapshot to PhysicalIndustryView as lists, status text and held choices,
 * and binds the start form and four change commands. Each selection setter stores a choice only
 * when it differs from the held one, then withdraws the initial confirmation through
 * ChangePhysicalIndustryStart. That leads to NotifyPhysicalIndustryState, whose first step
 * ReconcilePhysicalIndustryChoices re-finds every choice in the current lists before the view is
 * told. Two flags work with the bindings: physicalIndustryReconciling makes setters ignore writes
 * during reconciliation, and physicalIndustryReshowing lets ReshowPhysicalIndustryChoice show
 * again a choice that a replaced list cleared. The commands are created on first use and all send
 * through BeginPhysicalIndustryAsync.
 */
using System.Collections.Immutable;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalIndustryView reads of industry service on the physical layout: the sites, saved
/// spots, measured tracks and standing cuts of the industry snapshot the backend reported
/// (physicalIndustry), the start form, the saved work and its operating cycles, and the
/// Start/Advance/Complete/Cancel requests sent through BeginPhysicalIndustryAsync.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The chosen entry of PhysicalIndustryCarChoices; its Id is null for the leading all-cars
    /// entry, which PhysicalIndustrySelectedCarIds reads as every car of the cut.
    /// </summary>
    private SimulationIndustryChoice? physicalIndustryCar;
    /// <summary>
    /// True only while ReconcilePhysicalIndustryChoices rewrites the fields; every setter below
    /// discards writes during that time.
    /// </summary>
    private bool physicalIndustryReconciling;
    /// <summary>
    /// Name of the one selection property whose getter answers null during
    /// ReshowPhysicalIndustryChoice; null otherwise.
    /// </summary>
    private string? physicalIndustryReshowing;

    /// <summary>
    /// Follows HasPhysicalControl alone, so the section shows even before any snapshot has been
    /// read.
    /// </summary>
    public bool IsSimulationPhysicalIndustryVisible => HasPhysicalControl;

    public bool PhysicalIndustryIsExpanded
    {
        get => physicalIndustryExpanded;
        set => SetProperty(ref physicalIndustryExpanded, value);
    }

    /// <summary>
    /// For example, revision 7 with 3 sites, 2 cuts and work statuses working, ready and completed
    /// reads "Industry revision 7: 3 sites, 2 cuts standing with no engine, 2 industry work in
    /// progress.", with the change reason appended when CanChange is false.
    /// </summary>
    public string PhysicalIndustryStatus => physicalIndustry is not { } industry
        ? "Refresh industry service to see sites and current car conditions."
        : $"Industry revision {industry.Industry.Revision}: {PhysicalIndustryLedgerSites.Length} sites, "
          + $"{PhysicalIndustryCutChoices.Length} cuts standing with no engine, "
          + $"{PhysicalIndustryWorkRows.Count(static work => work.Status is "working" or "ready")} industry work in progress."
          + (industry.CanChange ? "" : " " + ExplainPhysicalIndustry(industry.ChangeReason));

    /// <summary>
    /// Length is shown with up to three decimals, e.g. 1234.5 as "1234.5 mm".
    /// </summary>
    public string PhysicalIndustryCutContext => physicalIndustryCut is { } cut
        ? $"{cut.Cars.Length} cars standing with no engine, {cut.LengthMm:0.###} mm."
        : "Choose cars standing with no engine before starting industry service.";

    /// <summary>
    /// False before the first snapshot, so the no-sites message appears only once an answer has
    /// shown an empty site list.
    /// </summary>
    public bool HasNoPhysicalIndustrySites => physicalIndustry is not null && PhysicalIndustryLedgerSites.IsEmpty;

    // ---- Choices: declared before the selections they hold ----

    public ImmutableArray<PhysicalIndustryCut> PhysicalIndustryCutChoices =>
        physicalIndustry is { Cuts.IsDefault: false } industry ? industry.Cuts : ImmutableArray<PhysicalIndustryCut>.Empty;

    /// <summary>
    /// The same list the reconciliation searches, so the box and the held site always come from one
    /// source.
    /// </summary>
    public ImmutableArray<SimulationIndustrySite> PhysicalIndustrySites => PhysicalIndustryLedgerSites;

    /// <summary>
    /// The spots of the chosen site; empty with no site or with an unset array.
    /// </summary>
    public ImmutableArray<IndustrySpotDefinition> PhysicalIndustrySpotChoices =>
        physicalIndustrySite is { Spots.IsDefault: false } site ? site.Spots : ImmutableArray<IndustrySpotDefinition>.Empty;

    public ImmutableArray<SimulationPlacementEdge> PhysicalIndustryEdges =>
        physicalIndustrySite is { Edges.IsDefault: false } site ? site.Edges : ImmutableArray<SimulationPlacementEdge>.Empty;

    /// <summary>The leading choice with no id stands for every car of the chosen cut.</summary>
    public ImmutableArray<SimulationIndustryChoice> PhysicalIndustryCarChoices => physicalIndustryCut is { Cars.IsDefault: false } cut
        ? [new SimulationIndustryChoice(null, "All of these cars"),
            .. cut.Cars.Select(static car => new SimulationIndustryChoice(car.RollingStockId, SimulationSessionViewModel.EquipmentTitle(car)))]
        : ImmutableArray<SimulationIndustryChoice>.Empty;

    /// <summary>
    /// Fixed list for the operation box; MayStartPhysicalIndustry itself does not check the value.
    /// </summary>
    public ImmutableArray<string> PhysicalIndustryOperations => ["load", "unload"];

    /// <summary>
    /// One choice per work row, in snapshot order; reconciliation falls back to the last of these.
    /// </summary>
    public ImmutableArray<SimulationIndustryChoice> PhysicalIndustryWorkChoices => [.. PhysicalIndustryWorkRows.Select(IndustryWorkChoice)];

    // ---- Selections ----

    public PhysicalIndustryCut? PhysicalIndustryCutChoice
    {
        // Answers null only during a reshow of this property, so the box sees a change before the
        // held cut is raised again.
        get => physicalIndustryReshowing == nameof(PhysicalIndustryCutChoice) ? null : physicalIndustryCut;
        set
        {
            // A null written while a cut is held comes from a cleared box, so the held cut is
            // shown again later rather than dropped.
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustryCut is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustryCutChoice));
            }
            // Nulls, writes during reconciliation and the cut already held end here, leaving the
            // choice and the confirmation untouched.
            if (physicalIndustryReconciling || value is null || value.CutId == physicalIndustryCut?.CutId)
            {
                return;
            }
            physicalIndustryCut = value;
            // The car choice belonged to the previous cut; with it cleared, the reconciliation run
            // by ChangePhysicalIndustryStart falls to the first car choice, the all-cars entry.
            physicalIndustryCar = null;
            ChangePhysicalIndustryStart();
        }
    }

    public SimulationIndustrySite? PhysicalIndustrySite
    {
        get => physicalIndustryReshowing == nameof(PhysicalIndustrySite) ? null : physicalIndustrySite;
        set
        {
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustrySite is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustrySite));
            }
            if (physicalIndustryReconciling || value is null || value.NodeId == physicalIndustrySite?.NodeId)
            {
                return;
            }
            // The spot, track and measured range belong to the previous site.
            physicalIndustrySite = value;
            physicalIndustrySpot = null;
            physicalIndustryEdge = null;
            physicalIndustryFrom = null;
            physicalIndustryTo = null;
            // The reconciliation this triggers picks the new site's first spot and edge, and a
            // spot's profile then refills the range, operation, commodity and cycles.
            ChangePhysicalIndustryStart();
        }
    }

    public bool HasPhysicalIndustrySpotChoices => !PhysicalIndustrySpotChoices.IsEmpty;

    public IndustrySpotDefinition? PhysicalIndustrySpot
    {
        get => physicalIndustryReshowing == nameof(PhysicalIndustrySpot) ? null : physicalIndustrySpot;
        set
        {
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustrySpot is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustrySpot));
            }
            if (physicalIndustryReconciling || value is null || value.SpotId == physicalIndustrySpot?.SpotId)
            {
                return;
            }
            physicalIndustrySpot = value;
            ChangePhysicalIndustryStart();
        }
    }

    /// <summary>
    /// For example, a spot with capacity 4 and no accepted types reads "...capacity 4 cars.
    /// Accepted types: Any."
    /// </summary>
    public string PhysicalIndustrySpotDescription => physicalIndustrySpot is { } spot
        ? $"{spot.Name}: capacity {spot.CapacityCars} cars. Accepted types: {(spot.AcceptedCarTypes.IsDefaultOrEmpty ? "Any" : string.Join(", ", spot.AcceptedCarTypes))}. Capacity checks all cars occupying this spot. Saved settings apply to new work."
        : HasPhysicalIndustrySpotChoices ? "Choose a saved spot for this service." : "No saved spots here. Enter the measured service interval and settings.";

    public SimulationIndustryChoice? PhysicalIndustryCarChoice
    {
        get => physicalIndustryReshowing == nameof(PhysicalIndustryCarChoice) ? null : physicalIndustryCar;
        set
        {
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustryCar is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustryCarChoice));
            }
            // Compares the choice objects with == rather than by id, unlike the other selections.
            if (physicalIndustryReconciling || value is null || value == physicalIndustryCar)
            {
                return;
            }
            physicalIndustryCar = value;
            ChangePhysicalIndustryStart();
        }
    }

    /// <summary>
    /// The track, range, operation, commodity and cycles are entered by hand only at a site with no
    /// saved spots; a saved spot supplies them otherwise.
    /// </summary>
    public bool CanChoosePhysicalIndustrySpot => physicalIndustrySite is { } site && site.Spots.IsDefaultOrEmpty;

    public SimulationPlacementEdge? PhysicalIndustryEdge
    {
        get => physicalIndustryReshowing == nameof(PhysicalIndustryEdge) ? null : physicalIndustryEdge;
        set
        {
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustryEdge is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustryEdge));
            }
            if (physicalIndustryReconciling || value is null || value.EdgeId == physicalIndustryEdge?.EdgeId)
            {
                return;
            }
            physicalIndustryEdge = value;
            ChangePhysicalIndustryStart();
        }
    }

    public decimal? PhysicalIndustryMeasuredFromMillimetres
    {
        get => physicalIndustryFrom;
        set
        {
            // While a saved spot is chosen, the reconciliation this triggers rewrites the value
            // from the spot's FromMm, so a typed value reverts; hand values hold only at a site
            // with no spots.
            if (!physicalIndustryReconciling && SetProperty(ref physicalIndustryFrom, value))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    public decimal? PhysicalIndustryMeasuredToMillimetres
    {
        get => physicalIndustryTo;
        set
        {
            if (!physicalIndustryReconciling && SetProperty(ref physicalIndustryTo, value))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    public string PhysicalIndustryOperation
    {
        get => physicalIndustryOperationKind;
        set
        {
            // A null write is ignored and the last operation kept.
            if (!physicalIndustryReconciling && value is not null && SetProperty(ref physicalIndustryOperationKind, value))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    public string PhysicalIndustryCommodity
    {
        get => physicalIndustryCommodity;
        set
        {
            // Null is stored as "", which the start gate's whitespace check refuses.
            if (!physicalIndustryReconciling && SetProperty(ref physicalIndustryCommodity, value ?? ""))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    public decimal? PhysicalIndustryMinimumOperatingCycles
    {
        get => physicalIndustryMinimum;
        set
        {
            // The start gate needs Minimum of at least zero and no more than Maximum; either left
            // empty disables Start.
            if (!physicalIndustryReconciling && SetProperty(ref physicalIndustryMinimum, value))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    public decimal? PhysicalIndustryMaximumOperatingCycles
    {
        get => physicalIndustryMaximum;
        set
        {
            if (!physicalIndustryReconciling && SetProperty(ref physicalIndustryMaximum, value))
            {
                ChangePhysicalIndustryStart();
            }
        }
    }

    /// <summary>
    /// Any value other than "load" shows the unload wording.
    /// </summary>
    public string PhysicalIndustryInitialConfirmationText => physicalIndustryOperationKind == "load"
        ? "I have observed that the selected cars are empty and correctly placed for loading"
        : "I have observed that the selected cars are loaded with this commodity and correctly placed for unloading";

    public SimulationIndustryChoice? PhysicalIndustryWork
    {
        get => physicalIndustryReshowing == nameof(PhysicalIndustryWork) ? null : physicalIndustryWork;
        set
        {
            if (value is null && !physicalIndustryReconciling && physicalIndustryReshowing is null && physicalIndustryWork is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalIndustryWork));
            }
            if (physicalIndustryReconciling || value is null || value.Id == physicalIndustryWork?.Id)
            {
                return;
            }
            // Choosing other work withdraws only the completion confirmation.
            physicalIndustryWork = value;
            // This setter notifies only if the confirmation was set, so the next line re-evaluates
            // the commands in every case.
            PhysicalIndustryCompleteConfirmed = false;
            NotifyPhysicalIndustryState();
        }
    }

    /// <summary>
    /// Any status other than working, ready or completed reads as cancelled.
    /// </summary>
    public string PhysicalIndustryWorkStatus => SelectedPhysicalIndustryWork is { } work
        ? PhysicalIndustryWorkTitle(work) + ". " + work.Status switch
        {
            "working" => $"{work.RemainingCycles} operating cycles remain.",
            "ready" => "Ready for explicit completion. These cars remain held until completion or cancellation.",
            "completed" => "Completion saved. The resulting load condition is available to the next pickup.",
            _ => "Cancelled. The incoming load condition is preserved.",
        }
        : "Select saved industry work to see its status.";

    /// <summary>The cars of the chosen work, each with the load condition the industry holds for it.</summary>
    public ImmutableArray<string> PhysicalIndustryCarConditionLines => SelectedPhysicalIndustryWork is { Service.CarIds.IsDefault: false } work
        ? [.. work.Service.CarIds.Select(id => PhysicalIndustryCarName(id) + " · " + PhysicalIndustryLoadText(id))]
        : ImmutableArray<string>.Empty;

    /// <summary>
    /// Empty when the snapshot has no cycle list, which hides the line.
    /// </summary>
    public string PhysicalIndustryCycleStatus => physicalIndustry is { Industry.Cycles.IsDefault: false } industry
        ? $"{industry.Industry.Cycles.Length} operating cycles recorded. Advance applies once to all pending industry work in this session."
        : "";

    /// <summary>
    /// One history line per work row, in snapshot order.
    /// </summary>
    public ImmutableArray<string> PhysicalIndustryHistoryLines => [.. PhysicalIndustryWorkRows.Select(IndustryWorkText)];

    // ---- Commands ----

    public IAsyncRelayCommand StartPhysicalIndustryCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalIndustryAsync("start"),
        () => MayStartPhysicalIndustry && physicalIndustry!.CanChange && physicalIndustryInitialConfirmed
            && !PhysicalIndustrySelectedCarIds.Any(PhysicalIndustryCarHeld));

    /// <summary>
    /// The ! follows MayAdvancePhysicalIndustry, which has already required a snapshot before
    /// &amp;&amp; reaches the dereference.
    /// </summary>
    public IAsyncRelayCommand AdvancePhysicalIndustryCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalIndustryAsync("advance"),
        () => MayAdvancePhysicalIndustry && physicalIndustry!.CanChange && physicalIndustryCycleConfirmed);

    /// <summary>
    /// Complete needs the selected work to be "ready"; Start also needs no selected car held by
    /// working or ready work.
    /// </summary>
    public IAsyncRelayCommand CompletePhysicalIndustryCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalIndustryAsync("complete"),
        () => MayCompletePhysicalIndustry && physicalIndustry!.CanChange && physicalIndustryCompleteConfirmed
            && SelectedPhysicalIndustryWork?.Status == "ready");

    /// <summary>
    /// Cancel accepts "working" or "ready"; completed or cancelled work cannot be cancelled.
    /// </summary>
    public IAsyncRelayCommand CancelPhysicalIndustryCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalIndustryAsync("cancel"),
        () => MayCancelPhysicalIndustry && physicalIndustry!.CanChange
            && SelectedPhysicalIndustryWork?.Status is "working" or "ready");

    // ---- Helpers ----

    private ImmutableArray<SimulationIndustryWork> PhysicalIndustryWorkRows =>
        physicalIndustry?.Industry.Work is { IsDefault: false } work ? work : ImmutableArray<SimulationIndustryWork>.Empty;

    /// <summary>
    /// The first row IsSelectedIndustryWork accepts, or null when none does.
    /// </summary>
    private SimulationIndustryWork? SelectedPhysicalIndustryWork => PhysicalIndustryWorkRows.FirstOrDefault(IsSelectedIndustryWork);

    /// <summary>A car already held by working or ready industry work cannot be served a second time.</summary>
    private bool PhysicalIndustryCarHeld(Guid id) => PhysicalIndustryWorkRows.Any(new WorkCarScope { id = id }.HoldsCar);

    /// <summary>
    /// Searches every standing cut, not only the chosen one; a car found in none gets the fallback
    /// text.
    /// </summary>
    private string PhysicalIndustryCarName(Guid id) =>
        PhysicalIndustryCutChoices.Where(static cut => !cut.Cars.IsDefault).SelectMany(static cut => cut.Cars)
            .FirstOrDefault(car => car.RollingStockId == id) is { } car
            ? SimulationSessionViewModel.EquipmentTitle(car)
            : "Car no longer standing with no engine";

    /// <summary>
    /// LoadState "empty" reads "Empty"; any other state reads as loaded with its commodity.
    /// </summary>
    private string PhysicalIndustryLoadText(Guid id) =>
        physicalIndustry?.Industry.Cars is { IsDefault: false } cars && cars.FirstOrDefault(new IndustryCarMatch { id = id }.Matches) is { } car
            ? car.LoadState == "empty" ? "Empty" : "Loaded: " + car.Commodity
            : "Condition not recorded";

    /// <summary>
    /// A bound list replaced under a held choice clears its box and writes null back, which is not
    /// taken as a choice. Once the list has settled the held choice is shown again: the box is
    /// told of no choice, then of the held one, so its binding takes it up anew.
    /// </summary>
    private void ReshowPhysicalIndustryChoice(string property) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Marks the property first, so the getter answers null and the box sees its value
            // change; while the mark is set, a null the box writes back does not schedule another
            // reshow.
            physicalIndustryReshowing = property;
            OnPropertyChanged(property);
            physicalIndustryReshowing = null;
            // The mark is cleared, so this second notice raises the held choice and the binding
            // takes it up anew.
            OnPropertyChanged(property);
        });

    /// <summary>Any change to what a start would serve withdraws the operator's earlier observation.</summary>
    private void ChangePhysicalIndustryStart()
    {
        // Setting false notifies only if it was true; the next line notifies and reconciles in
        // every case.
        PhysicalIndustryInitialConfirmed = false;
        NotifyPhysicalIndustryState();
    }

    /// <summary>
    /// Re-finds every choice by id in the lists of the current industry snapshot (a lost site,
    /// track, spot or car choice falls to the first entry, lost work to the last, a lost cut to
    /// none); a saved spot then supplies the track, range, operation, commodity and cycles.
    /// </summary>
    private void ReconcilePhysicalIndustryChoices()
    {
        // Bindings write back while lists change during the notices that follow; the flag makes
        // setters discard those writes, and finally clears it even if a lookup throws.
        physicalIndustryReconciling = true;
        try
        {
            // The cut comes first because the car choices below are built from it.
            physicalIndustryCut = PhysicalIndustryCutChoices.FirstOrDefault(new IndustryCutMatch { cutId = physicalIndustryCut?.CutId }.Matches);
            // Ids are captured before any field is replaced, since replacing the site changes the
            // edge and spot lists.
            var match = new IndustrySelectionMatch
            {
                siteId = physicalIndustrySite?.NodeId,
                edgeId = physicalIndustryEdge?.EdgeId,
                spotId = physicalIndustrySpot?.SpotId,
                carId = physicalIndustryCar?.Id,
                workId = physicalIndustryWork?.Id,
            };
            // The site comes before the edge and spot because their lists read
            // physicalIndustrySite. For example, a site missing from the new snapshot falls to the
            // first site, and its edges then replace the old ones.
            physicalIndustrySite = PhysicalIndustrySites.FirstOrDefault(match.MatchesSite) ?? PhysicalIndustrySites.FirstOrDefault();
            physicalIndustryEdge = PhysicalIndustryEdges.FirstOrDefault(match.MatchesEdge) ?? PhysicalIndustryEdges.FirstOrDefault();
            physicalIndustrySpot = PhysicalIndustrySpotChoices.FirstOrDefault(match.MatchesSpot) ?? PhysicalIndustrySpotChoices.FirstOrDefault();
            if (physicalIndustrySpot is { } profile)
            {
                match.profile = profile;
                // No fallback here: if the profile's edge is not among the site's edges, the edge
                // becomes null and Start stays disabled.
                physicalIndustryEdge = PhysicalIndustryEdges.FirstOrDefault(match.MatchesProfileEdge);
                // The profile overwrites any hand-entered range, operation, commodity and cycles
                // on every reconciliation while a spot is chosen.
                physicalIndustryFrom = (decimal)profile.FromMm;
                physicalIndustryTo = (decimal)profile.ToMm;
                physicalIndustryOperationKind = profile.Operation;
                physicalIndustryCommodity = profile.Commodity;
                physicalIndustryMinimum = profile.MinimumCycles;
                physicalIndustryMaximum = profile.MaximumCycles;
            }
            // Built from the cut chosen above, so the all-cars entry leads and is the fallback.
            var cars = PhysicalIndustryCarChoices;
            physicalIndustryCar = cars.FirstOrDefault(match.MatchesCar) ?? cars.FirstOrDefault();
            var works = PhysicalIndustryWorkChoices;
            // Lost work falls to the last choice, or null when there is no work.
            physicalIndustryWork = works.FirstOrDefault(match.MatchesWork) ?? works.LastOrDefault();
        }
        finally
        {
            physicalIndustryReconciling = false;
        }
    }

    private void NotifyPhysicalIndustryViewState()
    {
        // Reconciliation runs first, so every getter notified below reads settled choices.
        ReconcilePhysicalIndustryChoices();
        foreach (string property in new[]
                 {
                     nameof(IsSimulationPhysicalIndustryVisible), nameof(PhysicalIndustryStatus), nameof(PhysicalIndustryCutContext),
                     nameof(HasNoPhysicalIndustrySites), nameof(PhysicalIndustryCutChoices), nameof(PhysicalIndustrySites),
                     nameof(PhysicalIndustrySpotChoices), nameof(PhysicalIndustryEdges), nameof(PhysicalIndustryCarChoices),
                     nameof(PhysicalIndustryWorkChoices), nameof(PhysicalIndustryCutChoice), nameof(PhysicalIndustrySite),
                     nameof(HasPhysicalIndustrySpotChoices), nameof(PhysicalIndustrySpot), nameof(PhysicalIndustrySpotDescription),
                     nameof(PhysicalIndustryCarChoice), nameof(CanChoosePhysicalIndustrySpot), nameof(PhysicalIndustryEdge),
                     nameof(PhysicalIndustryMeasuredFromMillimetres), nameof(PhysicalIndustryMeasuredToMillimetres),
                     nameof(PhysicalIndustryOperation), nameof(PhysicalIndustryCommodity),
                     nameof(PhysicalIndustryMinimumOperatingCycles), nameof(PhysicalIndustryMaximumOperatingCycles),
                     nameof(PhysicalIndustryInitialConfirmationText), nameof(PhysicalIndustryWork), nameof(PhysicalIndustryWorkStatus),
                     nameof(PhysicalIndustryCarConditionLines), nameof(PhysicalIndustryCycleStatus), nameof(PhysicalIndustryHistoryLines),
                 })
        {
            OnPropertyChanged(property);
        }
        // Accessing these properties creates the commands on first call; each CanExecute is
        // re-read after the choices settle.
        StartPhysicalIndustryCommand.NotifyCanExecuteChanged();
        AdvancePhysicalIndustryCommand.NotifyCanExecuteChanged();
        CompletePhysicalIndustryCommand.NotifyCanExecuteChanged();
        CancelPhysicalIndustryCommand.NotifyCanExecuteChanged();
    }
}

/*
 * Runs the simulation's industry service from the session view model: five commands (read, start,
 * advance, complete, cancel) are each gated by a computed Can property and sent through
 * IndustryAsync as one SimulationIndustryCommand. An accepted reply replaces the industry
 * snapshot. NotifyIndustry then rebuilds the site, edge, spot, car and work lists from that
 * snapshot, keeps earlier choices by id and copies a chosen spot's saved settings into the draft.
 * It then raises change notices and re-queries every command. ResetIndustry clears all of it when
 * the session scope no longer matches. The track-work properties at the end write through
 * NotifyTrackWork, except while that pass is already running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Start needs a snapshot for the current session, and site, edge and spot objects that are
    /// still in the current lists, so stale objects from before a refresh fail Contains. No chosen
    /// car may be held by open work. The range is in millimetres: on a 12,000 mm edge, 0 to 12,000
    /// passes, but 12,000 to 12,000 and 0 to 12,001 fail, and 1,000,000 is an absolute cap. Cycle
    /// counts must be whole numbers from 0 to 365, with the maximum not below the minimum.
    /// </summary>
    public bool CanStartIndustry => IndustryActive && session?.Status == "running" && industry?.SessionId == session.SessionId
        && SelectedFreightCut is not null && IndustrySite is not null && IndustrySites.Contains(IndustrySite)
        && IndustryEdge is not null && IndustryEdges.Contains(IndustryEdge)
        && (!HasIndustrySpots || (industrySpot is not null && IndustrySpots.Contains(industrySpot)))
        && !IndustrySelectedCarIds.IsEmpty && !IndustrySelectedCarIds.Any(IndustryCarHeld) && IndustryInitialConfirmed
        && IndustryFrom is decimal from && from >= 0 && IndustryTo is decimal to && to > from
        && to <= (decimal)IndustryEdge.LengthMm && to <= 1_000_000 && SimulationIndustryValidation.Commodity(IndustryCommodity.Trim())
        && IndustryOperation is "load" or "unload" && ValidCycles(IndustryMinimumCycles)
        && ValidCycles(IndustryMaximumCycles) && IndustryMaximumCycles >= IndustryMinimumCycles;

    /// <summary>
    /// Advance names no work item, needs the cycle tick, and is refused once 512 cycles are
    /// recorded.
    /// </summary>
    public bool CanAdvanceIndustry => IndustryActive && session?.Status == "running" && industry is not null
        && (IndustryCycleConfirmed) && industry.Cycles.Length < 512;

    /// <summary>
    /// Only the selected work in "ready" can be completed, and only after its tick is set.
    /// </summary>
    public bool CanCompleteIndustry => IndustryActive && session?.Status == "running" && SelectedIndustryWork?.Status == "ready"
        && (IndustryCompleteConfirmed);

    public bool CanCancelIndustry => IndustryActive && session?.Status == "running" && SelectedIndustryWork?.Status is "working" or "ready";

    /// <summary>
    /// True when open work ("working" or "ready") in this session's snapshot already lists the car,
    /// so one car cannot join two services at once.
    /// </summary>
    private bool IndustryCarHeld(Guid id) => industry?.SessionId == session?.SessionId
        && industry?.Work.Any(work => work.Status is "working" or "ready" && work.Service.CarIds.Contains(id)) == true;
    /// <summary>
    /// Null fails the range pattern, so .Value runs only for a value from 0 to 365; 2.5 then fails
    /// because it truncates to 2.
    /// </summary>
    private static bool ValidCycles(decimal? count) => count is >= 0 and <= 365 && count == decimal.Truncate(count.Value);

    public AsyncRelayCommand ReadIndustryCommand { get; private set; } = default!;
    public AsyncRelayCommand StartIndustryCommand { get; private set; } = default!;
    public AsyncRelayCommand AdvanceIndustryCommand { get; private set; } = default!;
    public AsyncRelayCommand CompleteIndustryCommand { get; private set; } = default!;
    public AsyncRelayCommand CancelIndustryCommand { get; private set; } = default!;

    /// <summary>
    /// Every can-execute delegate reads the same property that IndustryAsync checks again;
    /// NotifyIndustry re-queries all five after each pass.
    /// </summary>
    private void InitializeIndustry()
    {
        ReadIndustryCommand = new(() => IndustryAsync("read"), () => CanReadIndustry);
        StartIndustryCommand = new(() => IndustryAsync("start"), () => CanStartIndustry);
        AdvanceIndustryCommand = new(() => IndustryAsync("advance"), () => CanAdvanceIndustry);
        CompleteIndustryCommand = new(() => IndustryAsync("complete"), () => CanCompleteIndustry);
        CancelIndustryCommand = new(() => IndustryAsync("cancel"), () => CanCancelIndustry);
    }

    public async Task IndustryAsync(string action)
    {
        // Reads and writes bound view state, so it runs on the UI thread only.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // The guard is checked again because the command may run after the state moved on; an
        // unknown action does nothing.
        if (!(action switch { "read" => CanReadIndustry, "start" => CanStartIndustry, "advance" => CanAdvanceIndustry,
                "complete" => CanCompleteIndustry, "cancel" => CanCancelIndustry, _ => false })) return;
        var reading = action == "read";
        // The scope carries the snapshot held before sending, and SendAsync later fills its
        // response.
        var scope = new IndustryCommandScope { owner = this, prior = industry! };
        // A read sends revision 0 and nothing else; start sends the drafted service with a fresh
        // work id; complete and cancel name the selected work; advance names none.
        scope.intent = new SimulationIndustryCommand(session!.SessionId, reading ? 0 : industry!.Revision, action,
            action == "start"
                ? new SimulationIndustryServiceRequest(Guid.NewGuid(), IndustrySite!.NodeId, SelectedFreightCut!.Cut.CutId,
                    IndustrySelectedCarIds, IndustryEdge!.EdgeId, (double)IndustryFrom!.Value, (double)IndustryTo!.Value,
                    IndustryOperation, IndustryCommodity.Trim(), (int)IndustryMinimumCycles!.Value, (int)IndustryMaximumCycles!.Value)
                { SpotId = industrySpot?.SpotId }
                : null,
            action is "complete" or "cancel" ? SelectedIndustryWork!.Service.WorkId : null,
            !reading);
        // The waiting message is pushed at once, so the screen shows progress during the await.
        industryMessage = reading ? "Loading industry sites and current car conditions." : "Waiting for the industry service to be acknowledged and saved.";
        NotifyIndustry();
        // Control returns here only after the send ends; anything in the view may have changed in
        // between.
        await BeginCommand(scope.SendAsync, scope.intent.SessionId, false);
        // A late reply for another session, or after the view left, is dropped.
        if (disposed || !ScopeCurrent || session?.SessionId != scope.intent.SessionId) return;
        // A reply counts only if it succeeded, carries industry state, names the session still
        // shown, and the view is observed. A missing reply, or a success without usable state,
        // leaves the outcome unknown; a failure is explained from its error code.
        if (scope.response?.Success == true && scope.response.Industry is { } accepted && scope.response.Session == session && observed)
        {
            // The new snapshot also supplies the revision that the next non-read command sends.
            industry = accepted;
            // Through the properties, so the screen's ticks clear with them.
            if (action == "start") IndustryInitialConfirmed = false;
            if (action == "advance") IndustryCycleConfirmed = false;
            if (action == "complete") IndustryCompleteConfirmed = false;
            industryMessage = reading ? "Industry service refreshed." : "Industry service saved.";
        }
        else industryMessage = scope.response is null || scope.response.Success ? "The industry outcome is unknown. Refresh industry service before choosing again." : ExplainIndustry(scope.response.ErrorMessage);
        // Rebuilds every list against the accepted snapshot and clears choices that no longer
        // exist.
        NotifyIndustry();
    }

    /// <summary>Read-only saved work. Applied-car consequences remain with conductor-owned equipment, not this scope.</summary>
    private string WorkTitle(SimulationIndustryWork work) =>
        $"{industry?.Sites.FirstOrDefault(site => site.NodeId == work.Service.IndustryNodeId)?.Name ?? "Industry"}: {(work.Service.Operation == "load" ? "Load" : "Unload")} · {work.Status}";

    /// <summary>
    /// Writes backing fields directly, so no setter side effects run during the wipe; both cycle
    /// bounds return to 1.
    /// </summary>
    private void ResetIndustry()
    {
        var minimum = 1m;
        (industry, industrySite, industrySpot) = (null, null, null);
        IndustrySpots.Clear();
        (industryEdge, industryCar, industryWork, industryCutScope, industryTrainScope) = (null, null, null, null, null);
        IndustrySites.Clear(); IndustryEdges.Clear(); IndustryCars.Clear(); IndustryWorks.Clear();
        (industryFrom, industryTo, industryCommodity, industryMinimum, industryMaximum) = (null, null, "", minimum, minimum);
        industryInitialConfirmed = industryCompleteConfirmed = industryCycleConfirmed = false;
        industryMessage = "Refresh industry service to see sites and current car conditions.";
    }

    private void NotifyIndustry()
    {
        // A pass already under way returns at once, so change notices raised below cannot start a
        // nested rebuild.
        if (notifyingIndustry) return;
        notifyingIndustry = true;
        // Captured before any change, so the loop at the end raises notices only for inputs that
        // really moved.
        var inputs = IndustryInputs();
        try
        {
            // A snapshot from another session, or a scope that is no longer current, is cleared
            // before anything is rebuilt from it.
            if (!ScopeCurrent || (industry is not null && industry.SessionId != session?.SessionId)) ResetIndustry();
            var cutId = SelectedFreightCut?.Cut.CutId; var trainId = SelectedTrain?.TrainId;
            // The cycle tick is not cleared here; only car, range and the start and complete ticks
            // depend on the cut and train.
            if (cutId != industryCutScope || trainId != industryTrainScope)
            {
                // Car, range and confirmation choices are only valid for their cut and train context.
                (industryCutScope, industryTrainScope, industryCar, industryInitialConfirmed,
                    industryCompleteConfirmed, industryFrom, industryTo) = (cutId, trainId, null, false, false, null, null);
            }
            var siteId = industrySite?.NodeId; var spotId = industrySpot?.SpotId; var edgeId = industryEdge?.EdgeId;
            // Lists that still match keep their objects. This keeps the Contains checks in
            // CanStartIndustry true, while any changed spot data still forces a replacement.
            var sites = industry?.Sites.ToArray() ?? []; if (IndustrySites.Count != sites.Length
                || !IndustrySites.Zip(sites).All(pair => IndustrySpotsValidation.SameSite(pair.First, pair.Second)))
                Replace(IndustrySites, sites); // Identity alone can hide measured retroactive spot edits.
            // Keeps the earlier site by node id, or falls back to the first site, or to null when
            // there are none.
            industrySite = IndustrySites.FirstOrDefault(site => site.NodeId == siteId) ?? IndustrySites.FirstOrDefault();
            Replace(IndustryEdges, industrySite?.Edges.ToArray() ?? []);
            // The edge list is always rebuilt for the chosen site, and the earlier edge is kept
            // only if its id is still listed.
            industryEdge = IndustryEdges.FirstOrDefault(edge => edge.EdgeId == edgeId) ?? IndustryEdges.FirstOrDefault();
            var spots = industrySite?.Spots.ToArray() ?? [];
            if (IndustrySpots.Count != spots.Length || !IndustrySpots.Zip(spots).All(pair => IndustrySpotsValidation.SameSpot(pair.First, pair.Second)))
                Replace(IndustrySpots, spots);
            industrySpot = IndustrySpots.FirstOrDefault(spot => spot.SpotId == spotId) ?? IndustrySpots.FirstOrDefault();
            // A saved spot overrides the draft edge, range, operation, commodity and cycle bounds.
            // If the spot's edge is not among the site's edges, the edge becomes null and start
            // stays disabled.
            if (industrySpot is { } profile)
            {
                industryEdge = IndustryEdges.FirstOrDefault(edge => edge.EdgeId == profile.EdgeId);
                industryFrom = (decimal)profile.FromMm; industryTo = (decimal)profile.ToMm; industryOperation = profile.Operation;
                industryCommodity = profile.Commodity; industryMinimum = profile.MinimumCycles; industryMaximum = profile.MaximumCycles;
            }
            var carId = industryCar?.Id;
            // The leading choice has a null id and stands for the whole cut; without a selected
            // cut the list is empty.
            Replace(IndustryCars, SelectedFreightCut is not { } cut ? [] : [new(null, "All of these cars"), .. cut.Cut.Cars.Select(car =>
                new SimulationIndustryChoice(car.RollingStockId, EquipmentTitle(car)))]);
            industryCar = IndustryCars.FirstOrDefault(car => car.Id == carId) ?? IndustryCars.FirstOrDefault();
            var workId = industryWork?.Id;
            Replace(IndustryWorks, industry?.Work.Select(work => new SimulationIndustryChoice(work.Service.WorkId, WorkTitle(work))).ToArray() ?? []);
            // With no earlier work choice, the last listed work is selected.
            industryWork = IndustryWorks.FirstOrDefault(work => work.Id == workId) ?? IndustryWorks.LastOrDefault();
            // Pairs by position, so IndustryInputs must keep the same order between its two calls.
            foreach (var (current, next) in inputs.Zip(IndustryInputs()))
                if (!Equals(current.Value, next.Value)) OnPropertyChanged(next.Name);
            // Derived properties are always raised, because any input above may change them.
            foreach (var name in new[] { nameof(HasIndustrySpots), nameof(CanEditIndustrySettings), nameof(IndustrySpotDescription), nameof(HasIndustry),
                    nameof(HasIndustrySites), nameof(NoIndustrySites), nameof(IndustryMessage), nameof(IndustryCutContext), nameof(IndustryInitialConfirmation),
                    nameof(IndustrySelectedCarLines), nameof(IndustryWorkStatus), nameof(IndustryHistory), nameof(IndustryCycleStatus),
                    nameof(CanReadIndustry), nameof(CanStartIndustry), nameof(CanAdvanceIndustry), nameof(CanCompleteIndustry),
                    nameof(CanCancelIndustry) }) OnPropertyChanged(name);
            ReadIndustryCommand.NotifyCanExecuteChanged(); StartIndustryCommand.NotifyCanExecuteChanged(); AdvanceIndustryCommand.NotifyCanExecuteChanged();
            CompleteIndustryCommand.NotifyCanExecuteChanged(); CancelIndustryCommand.NotifyCanExecuteChanged();
        }
        finally { notifyingIndustry = false; }
    }

    /// <summary>
    /// The names are the public property names, so each entry must map the right backing field to
    /// its property.
    /// </summary>
    private (string Name, object? Value)[] IndustryInputs() =>
    [
        (nameof(IndustrySpot), industrySpot), (nameof(IndustrySite), industrySite), (nameof(IndustryEdge), industryEdge), (nameof(IndustryCar), industryCar),
        (nameof(IndustryWork), industryWork), (nameof(IndustryOperation), industryOperation), (nameof(IndustryCommodity), industryCommodity),
        (nameof(IndustryFrom), industryFrom), (nameof(IndustryTo), industryTo), (nameof(IndustryMinimumCycles), industryMinimum),
        (nameof(IndustryMaximumCycles), industryMaximum), (nameof(IndustryInitialConfirmed), industryInitialConfirmed),
        (nameof(IndustryCompleteConfirmed), industryCompleteConfirmed), (nameof(IndustryCycleConfirmed), industryCycleConfirmed)
    ];

    /// <summary>
    /// Known server codes get specific guidance, a missing reason means the service could not be
    /// reached, and any other code gets a general checklist.
    /// </summary>
    private static string ExplainIndustry(string reason) => reason switch
    {
        "simulation_industry_spot_selection_required" or "simulation_industry_spot_unknown" or "simulation_industry_spot_changed" => "Refresh industry service and choose the current saved spot. Existing work keeps its original service settings.",
        "simulation_industry_spot_car_type_refused" => "A car occupying this spot has a type that the saved spot does not accept.",
        "simulation_industry_spot_capacity_exceeded" => "The cars occupying this spot exceed its saved capacity.",
        "simulation_payload_invalid" => "The saved industry acknowledgement could not be verified. Refresh industry service before choosing again.",
        "simulation_industry_revision_changed" => "Industry work changed. Refresh its current car conditions and work before continuing.",
        null => "Industry service is unavailable. Refresh its current state before continuing.",
        _ => "Industry service could not be accepted. Check the selected cars, incoming load condition, measured spot, commodity and operating cycles, then refresh."
    };

    public ObservableCollection<SimulationTrackWorkBlockChoice> TrackWorkBlocks { get; } = [];
    public ObservableCollection<SimulationTrackWorkChoice> TrackWorkItems { get; } = [];
    public SimulationTrackWorkChoice? TrackWorkSelection
    {
        get => trackWorkSelection;
        set
        {
            // A change made while track work is being rebuilt is ignored. A real user change
            // clears the confirmation, so an earlier tick cannot carry over to different work.
            if (notifyingTrackWork || !SetProperty(ref trackWorkSelection, value, nameof(TrackWorkSelection))) return;
            ResetTrackWorkConfirmation();
            trackWorkMessage = "Saved work selected. Review its current status and limits.";
            NotifyTrackWork();
        }
    }
    public string TrackWorkRequestText
    {
        get => trackWorkRequestText;
        set
        {
            // Null becomes an empty string, so later length checks never see null.
            if (!notifyingTrackWork && SetProperty(ref trackWorkRequestText, value ?? "", nameof(TrackWorkRequestText)))
                NotifyTrackWork();
        }
    }
    public string TrackWorkReportText
    {
        get => trackWorkReportText;
        set
        {
            if (!notifyingTrackWork && SetProperty(ref trackWorkReportText, value ?? "", nameof(TrackWorkReportText)))
                NotifyTrackWork();
        }
    }
    public bool TrackWorkConfirmed
    {
        get => trackWorkConfirmed;
        set
        {
            if (!notifyingTrackWork && SetProperty(ref trackWorkConfirmed, value, nameof(TrackWorkConfirmed)))
                NotifyTrackWork();
        }
    }
    /// <summary>
    /// Shown only when the client supports track work, a session exists and the view is not
    /// disposed.
    /// </summary>
    public bool ShowTrackWork => !disposed && client is ISimulationTrackWorkClient && HasSession;
    public bool HasTrackWork => trackWork is not null;
    public bool HasTrackWorkBlocks => TrackWorkBlocks.Count > 0;
    /// <summary>
    /// Separates a loaded snapshot with no blocks from one that has not been loaded yet.
    /// </summary>
    public bool NoTrackWorkBlocks => HasTrackWork && !HasTrackWorkBlocks;
    public bool HasTrackWorkItems => TrackWorkItems.Count > 0;
    public string TrackWorkMessage => trackWorkMessage;
    public string TrackWorkRequestReason => ExplainTrackWork(trackWork?.RequestReason, null);
    /// <summary>
    /// The explanation is tested by length, so an empty explanation means there is no reason to
    /// show.
    /// </summary>
    public bool HasTrackWorkRequestReason => TrackWorkRequestReason.Length > 0;
    /// <summary>
    /// Looks up the selected work by id in the current snapshot; it is null when nothing is
    /// selected or the work has disappeared.
    /// </summary>
    private SimulationTrackWork? CurrentTrackWork => trackWork?.Work.FirstOrDefault(work => work.WorkId == trackWorkSelection?.Id);
}

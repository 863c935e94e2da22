/*
 * Handles the virtual-run usage record for the selected train's actual power unit: reading the
 * saved totals, saving distance and hour intervals, and opening or linking maintenance work. It
 * also holds the hostler plan inputs for moving power to a ready spot. The usage commands go
 * through UsageAsync, which builds one SimulationUsageCommand, sends it through BeginCommand and
 * checks the acknowledgement. It adopts the returned snapshot only if the session and train scope
 * are unchanged when the call returns. NotifyUsage owns the draft fields: it clears them when the
 * scope changes, fills the intervals from the displayed unit's saved plan, and raises change
 * notices for every derived property. The hostler setters all lead into NotifyHostler, and
 * HostlerDraft turns the current inputs into a SimulationHostlerPlan.
 */
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using System.Buffers;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;

namespace NorraTia.App.ViewModels;

/// <summary>Maintains frozen usage inspection, virtual travel totals, preventive planning, and explicit maintenance linkage.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>Presents freshness and the virtual-travel methodology in ordinary language.</summary>
    public string UsageReadSummary => usage is null ? ""
        : $"{(usage.SavedRevision == usage.Revision && usage.SavedUsageSequence == usage.UsageSequence ? "Displayed usage is saved locally." : "Some displayed usage is waiting for the next local save.")} Totals cover recorded virtual movement across sessions.";

    /// <summary>Presents the exact maintenance link or the no-link disposition.</summary>
    public string UsageLink => CurrentUsage is { } unit
        ? unit.LinkedWorkOrderId is { } id
            ? "Maintenance work is linked" + (mechanic?.Work.FirstOrDefault(work => work.WorkOrderId == id) is { } work
                ? $": {work.SystemArea} · {work.Status}"
                : ". Refresh mechanical work to see its current stage.")
            : "No active maintenance work is linked. Opening work applies the normal mechanical hold."
        : "";

    /// <summary>Explains that movement and maintenance readiness are separate from service credit.</summary>
    public string UsageCredit => CurrentUsage?.LastMaintenance is { } credit
        ? $"Last maintenance credit: explicit release by {(credit.OperatorId == Context.Account.UserId ? "you" : "another mechanic")} in {(credit.SessionId == session?.SessionId ? "this session" : "an earlier session")}, at {Number(credit.ScaleMiles)} cumulative scale miles and {Number(credit.RunSeconds / 3600d)} moving hours. Lifetime totals are retained."
        : "No maintenance release has been credited to this usage record.";

    /// <summary>Displays append-only usage, plan, link, and release history for the selected actual unit.</summary>
    public string[] UsageHistory => usage?.Events
        .Where(entry => entry.LocomotiveId == MechanicUnit?.Id)
        .Select(entry => $"{(entry.Kind is "configure" ? "Intervals saved" : entry.Kind is "open-maintenance" ? "Maintenance work opened" : entry.Kind is "link-maintenance" ? "Existing maintenance linked" : "Explicit maintenance release credited")} · {(entry.OperatorId == Context.Account.UserId ? "You" : "Another operator")} · {(entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")}")
        .ToArray() ?? [];

    /// <summary>Loads the selected actual unit's revisioned totals, plan, due signals, and maintenance link.</summary>
    public AsyncRelayCommand ReadUsageCommand { get; private set; } = null!;

    /// <summary>Saves positive distance and elapsed-time intervals without changing totals or credit.</summary>
    public AsyncRelayCommand ConfigureUsageCommand { get; private set; } = null!;

    /// <summary>Opens new work for this actual unit and links it in the same confirmed usage revision.</summary>
    public AsyncRelayCommand OpenUsageMaintenanceCommand { get; private set; } = null!;

    /// <summary>Links the displayed mechanical work to this actual unit after normal work verification.</summary>
    public AsyncRelayCommand LinkUsageMaintenanceCommand { get; private set; } = null!;

    /// <summary>Refreshes and inspects the exact work linked to the displayed actual unit.</summary>
    public AsyncRelayCommand ShowUsageMaintenanceCommand { get; private set; } = null!;

    /// <summary>
    /// The command properties stay null until this runs, and NotifyUsage calls
    /// NotifyCanExecuteChanged on each of them, so this must run before the first NotifyUsage.
    /// </summary>
    void InitializeUsage()
    {
        ReadUsageCommand = new(ReadUsageAsync, () => CanReadUsage);
        // Configure, open and link share UsageAsync and differ only by the action string, which
        // UsageAsync also uses to choose its guard and which intent fields to fill.
        ConfigureUsageCommand = new(() => UsageAsync("configure"), () => CanConfigureUsage);
        OpenUsageMaintenanceCommand = new(() => UsageAsync("open-maintenance"), () => CanOpenUsageMaintenance);
        LinkUsageMaintenanceCommand = new(() => UsageAsync("link-maintenance"), () => CanLinkUsageMaintenance);
        ShowUsageMaintenanceCommand = new(ShowUsageMaintenanceAsync, () => CanShowUsageMaintenance);
    }

    /// <summary>Refreshes saved usage for the selected train's actual power-unit identity.</summary>
    public async Task ReadUsageAsync()
    {
        // The guard is repeated because the method is public and can be called without going
        // through the command's CanExecute.
        if (!CanReadUsage)
            return;
        // The loading message is shown before the await so the view updates at once; UsageAsync
        // then sets the same text again for a read.
        usageMessage = "Loading saved virtual-run usage.";
        NotifyUsage();
        await UsageAsync("read");
    }

    /// <summary>Opens the exact linked maintenance after refreshing its normal mechanical representation.</summary>
    public async Task ShowUsageMaintenanceAsync()
    {
        if (!CanShowUsageMaintenance)
            return;
        // Points the mechanical view at the linked work-order id, then reuses the normal
        // mechanical read to refresh and display that work.
        mechanicWork = new(CurrentUsage!.LinkedWorkOrderId!.Value, "");
        await MechanicAsync("read");
    }

    /// <summary>Sends a usage read, configuration save, or maintenance linkage without using another mechanical authority.</summary>
    public async Task UsageAsync(string action)
    {
        // Throws if called off the UI thread; the usage fields below are changed without locking,
        // so all access must stay on that thread.
        Dispatcher.UIThread.VerifyAccess();
        // Unknown action strings map to false, so they are dropped quietly instead of being sent.
        bool allowed = action switch
        {
            "read" => CanReadUsage,
            "configure" => CanConfigureUsage,
            "open-maintenance" => CanOpenUsageMaintenance,
            "link-maintenance" => CanLinkUsageMaintenance,
            _ => false
        };
        if (!allowed)
            return;
        // The snapshot is captured before the await so the acknowledgement is checked against the
        // state the request was built from, not any later state.
        SimulationUsageSnapshot? previous = usage;
        bool read = action is "read", configure = action is "configure", open = action is "open-maintenance";
        // Fields are filled per action. A read sends revision 0 and no unit. Configure sends only
        // the two intervals. Open sends a new client-made work-order id, the mechanical revision,
        // the system and the trimmed text. Link sends the displayed work's id and the mechanical
        // revision with no text. The last argument is false only for a read.
        var intent = new SimulationUsageCommand(
            session!.SessionId, read ? 0 : usage!.Revision, action, SelectedTrain!.TrainId,
            read ? null : CurrentUsage!.LocomotiveId, configure ? (double?)UsageMilesInterval : null,
            configure ? (double?)UsageHoursInterval : null, read || configure ? null : open ? Guid.NewGuid() : CurrentMechanicWork!.WorkOrderId,
            read || configure ? null : mechanic!.Revision, open ? UsageSystemValue : null,
            open ? UsageText.Trim() : null, !read);
        // Set inside the delegate so the outcome survives past BeginCommand; if it is still null
        // afterwards, the outcome is reported as unknown.
        SimulationSessionResult? response = null;
        usageMessage = read ? "Loading saved virtual-run usage."
            : "Waiting for usage settings or maintenance linkage to be saved.";
        await BeginCommand(async () =>
        {
            var result = await client.SendSimulationUsageAsync(intent);
            // A success is changed into a "simulation_payload_invalid" failure when the account
            // changed or the acknowledgement does not match the intent and previous snapshot. Any
            // result, success or not, that echoes a different session id is treated the same way.
            if ((result.Success && (result.Account != Context.Account ||
                !SimulationUsageValidation.MatchesAcknowledgement(result, intent, Context.Account.UserId, previous))) ||
                (result.Session is { } echoed && echoed.SessionId != intent.SessionId))
                result = new(false, result.Account, null, "simulation_payload_invalid");
            response = result;
            return result;
        }, intent.SessionId);
        // By the time the await returns, the user may have moved to another session or train, or
        // the view model may be disposed; applying the reply then would put one train's usage on
        // another, so it is dropped.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedTrain?.TrainId != intent.TrainId)
            return;
        // The snapshot is adopted only when the reply carries usage, its session equals the
        // current one, and observed is set; every other case goes to the error message.
        if (response is { Success: true, Usage: { } confirmed } && response.Session == session && observed)
        {
            usage = confirmed;
            if (configure)
            {
                // The draft is marked clean only if the fields still hold the values that were
                // sent. If the user typed 300 miles while 250 was being saved, the draft stays
                // dirty.
                if ((double?)UsageMilesInterval == intent.MilesInterval &&
                    (double?)UsageHoursInterval == intent.HoursInterval)
                    usageDirty = false;
            }
            // The note text is cleared only if it is unchanged since sending, so text typed during
            // the await is kept.
            if (open && UsageText.Trim() == intent.Text) usageText = "";
            // Each saved decision needs a fresh confirmation before the next one.
            usageConfirmed = false;
            usageMessage = read ? "Virtual-run usage refreshed."
                : configure ? "Usage intervals saved. Totals and maintenance credit are unchanged."
                : "Maintenance linkage saved. Complete the existing mechanical workflow and explicit release before service is credited.";
            // The new snapshot is published before the mechanical read so the link text shows at
            // once, even while the work detail is still loading.
            NotifyUsage();
            // After open or link, the intent's work-order id is loaded into the mechanical view;
            // for open this is the id made on the client above.
            if (!read && !configure)
            {
                mechanicWork = new(intent.WorkOrderId!.Value, "");
                await MechanicAsync("read");
            }
        }
        else
            usageMessage = response is null || response.Success ? "The usage outcome is unknown. Refresh before choosing again." : ExplainUsage(response.ErrorMessage);
        // This runs on every path that reaches it, so on success NotifyUsage runs twice; the
        // second call also publishes any failure message.
        NotifyUsage();
    }

    /// <summary>
    /// Marking the draft dirty stops NotifyUsage from overwriting the typed intervals with the
    /// saved plan on the next refresh.
    /// </summary>
    void UsageEdited()
    {
        usageDirty = true;
        // Any edit withdraws a prior confirmation, so the user must confirm the changed values.
        usageConfirmed = false;
        NotifyUsage();
    }

    /// <summary>
    /// The scope is null unless the scope is current and both a session and a selected train exist.
    /// </summary>
    void NotifyUsage()
    {
        (Guid SessionId, Guid TrainId)? scope = ScopeCurrent && session is not null && SelectedTrain is not null
            ? (session.SessionId, SelectedTrain.TrainId) : null;
        // Any change of scope, including to or from null, discards the snapshot and every draft
        // field, so nothing carries over to a different session or train.
        if (usageScope != scope)
        {
            usageScope = scope;
            usage = null;
            usageDraftUnit = null;
            usageDirty = false;
            usageConfirmed = false;
            usageText = "";
            usageMilesInterval = null;
            usageHoursInterval = null;
            usageSystem = "General";
            usageMessage = "Load virtual-run usage for the actual power in this train.";
        }
        // A newly refreshed unit supplies its saved plan while an unsaved maintenance/plan draft remains the human's.
        if (CurrentUsage is { } displayed && (usageDraftUnit != displayed.LocomotiveId || !usageDirty))
        {
            // When a different unit is displayed, its text, confirmation and dirty flag are reset.
            // When the same unit is displayed and it is not dirty, only the intervals below are
            // reloaded. For example, a dirty draft of 500 miles on the same unit survives a
            // refresh that shows a saved 400.
            if (usageDraftUnit != displayed.LocomotiveId)
            {
                usageText = "";
                usageConfirmed = false;
                usageDirty = false;
            }
            usageDraftUnit = displayed.LocomotiveId;
            // A unit with no saved plan leaves both intervals empty rather than zero.
            usageMilesInterval = displayed.Plan is { } plan ? (decimal)plan.MilesInterval : null;
            usageHoursInterval = displayed.Plan is { } plannedHours ? (decimal)plannedHours.HoursInterval : null;
        }
        // All of these are computed from the shared fields, so each is raised on every call rather
        // than tracked on its own.
        foreach (string property in new[] { nameof(UsageMilesInterval), nameof(UsageHoursInterval), nameof(UsageText), nameof(UsageSystem), nameof(UsageConfirmed),
            nameof(HasUsage), nameof(UsageHasDraft), nameof(CanReadUsage), nameof(CanConfigureUsage), nameof(CanOpenUsageMaintenance), nameof(CanLinkUsageMaintenance), nameof(CanShowUsageMaintenance),
            nameof(UsageMessage), nameof(UsageTotals), nameof(UsageSinceService), nameof(UsageDue), nameof(UsageSavedPlan), nameof(UsageReadSummary),
            nameof(UsageLink), nameof(UsageCredit), nameof(UsageHistory) })
            OnPropertyChanged(property);
        // CanExecute depends on the same state, so buttons are re-evaluated together with the
        // properties.
        foreach (var command in new[] { ReadUsageCommand, ConfigureUsageCommand, OpenUsageMaintenanceCommand, LinkUsageMaintenanceCommand, ShowUsageMaintenanceCommand })
            command.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Uses the invariant culture and at most three decimals: 12.34567 gives "12.346" and 5.0 gives
    /// "5".
    /// </summary>
    static string Number(double number) => number.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Order matters: the payload code is checked first, and "revision" is checked before
    /// "maintenance" or "work". A code containing both "work" and "revision" therefore gets the
    /// refresh-both message. A null code yields empty text, and unmatched codes go to the shared
    /// Explain.
    /// </summary>
    static string ExplainUsage(string? code) => code switch
    {
        "simulation_payload_invalid" => "The saved usage receipt could not be verified. Refresh usage before choosing again.",
        not null when code.Contains("revision", StringComparison.Ordinal) => "Usage or mechanical work changed. Refresh both before saving this decision.",
        not null when code.Contains("maintenance", StringComparison.Ordinal) || code.Contains("work", StringComparison.Ordinal) => "Choose active maintenance for this actual locomotive, or open new maintenance when no mechanical work is active.",
        not null when code.StartsWith("simulation_usage_", StringComparison.Ordinal) => "Refresh actual power usage and review its configured intervals and maintenance link.",
        null => "",
        _ => Explain(code)
    };

    /// <summary>Menu-first edges being assembled for the current train's temporary move to a hostler ready spot.</summary>
    public ObservableCollection<SimulationPlacementEdge> HostlerTerminalEdges { get; } = [];

    /// <summary>Every actual train member retains its place in the temporary power-train order.</summary>
    public ObservableCollection<SimulationFormationChoice> HostlerUnits { get; } = [];

    /// <summary>
    /// Writes to the edge, unit and service selections are ignored while notifyingHostler is set;
    /// the number, flag and text setters below have no such gate.
    /// </summary>
    public SimulationPlacementEdge? HostlerEdge { get => hostlerEdge; set { if (!notifyingHostler && SetProperty(ref hostlerEdge, value)) NotifyHostler(); } }
    public SimulationPlacementEdge? HostlerTerminalEdge { get => hostlerTerminalEdge; set { if (!notifyingHostler && SetProperty(ref hostlerTerminalEdge, value)) NotifyHostler(); } }
    /// <summary>
    /// Choosing a different service edge clears both service distances, so offsets entered for the
    /// old edge are not sent with the new one.
    /// </summary>
    public SimulationPlacementEdge? HostlerServiceEdge { get => hostlerServiceEdge; set { if (!notifyingHostler && SetProperty(ref hostlerServiceEdge, value)) { hostlerServiceFrom = hostlerServiceTo = null; NotifyHostler(); } } }
    /// <summary>
    /// Likewise, a new ready edge clears the ready distances.
    /// </summary>
    public SimulationPlacementEdge? HostlerReadyEdge { get => hostlerReadyEdge; set { if (!notifyingHostler && SetProperty(ref hostlerReadyEdge, value)) { hostlerReadyFrom = hostlerReadyTo = null; NotifyHostler(); } } }
    /// <summary>
    /// Changing the unit or service clears the entered evidence.
    /// </summary>
    public SimulationFormationChoice? HostlerUnit { get => hostlerUnit; set { if (!notifyingHostler && SetProperty(ref hostlerUnit, value)) { hostlerEvidence = ""; NotifyHostler(); } } }
    public string HostlerService { get => hostlerService; set { if (!notifyingHostler && SetProperty(ref hostlerService, value ?? "")) { hostlerEvidence = ""; NotifyHostler(); } } }
    /// <summary>
    /// Evidence and briefing update without the notifyingHostler gate, so NotifyHostler can still
    /// change them.
    /// </summary>
    public string HostlerEvidence { get => hostlerEvidence; set { if (SetProperty(ref hostlerEvidence, value ?? "")) NotifyHostler(); } }
    public string HostlerBriefing { get => hostlerBriefing; set { if (SetProperty(ref hostlerBriefing, value ?? "")) NotifyHostler(); } }
    public decimal? HostlerServiceFrom { get => hostlerServiceFrom; set { if (SetProperty(ref hostlerServiceFrom, value)) NotifyHostler(); } }
    public decimal? HostlerServiceTo { get => hostlerServiceTo; set { if (SetProperty(ref hostlerServiceTo, value)) NotifyHostler(); } }
    public decimal? HostlerReadyFrom { get => hostlerReadyFrom; set { if (SetProperty(ref hostlerReadyFrom, value)) NotifyHostler(); } }
    public decimal? HostlerReadyTo { get => hostlerReadyTo; set { if (SetProperty(ref hostlerReadyTo, value)) NotifyHostler(); } }
    public decimal? HostlerMaximumSpeed { get => hostlerMaximumSpeed; set { if (SetProperty(ref hostlerMaximumSpeed, value)) NotifyHostler(); } }
    public bool HostlerFuel { get => hostlerFuel; set { if (SetProperty(ref hostlerFuel, value)) NotifyHostler(); } }
    public bool HostlerSand { get => hostlerSand; set { if (SetProperty(ref hostlerSand, value)) NotifyHostler(); } }
    public bool HostlerWater { get => hostlerWater; set { if (SetProperty(ref hostlerWater, value)) NotifyHostler(); } }
    public bool HostlerFluids { get => hostlerFluids; set { if (SetProperty(ref hostlerFluids, value)) NotifyHostler(); } }

    /// <summary>Returns the current server job without inventing any local job progress.</summary>
    SimulationHostlerJobObservation? ActiveHostler(Guid trainId) => session?.Operations?.HostlerJobs.FirstOrDefault(
        job => job.TrainId == trainId && job.Stage != "handed-off");

    /// <summary>Returns only the accountable read for the exact plan being inspected.</summary>
    public SimulationHostlerJobObservation? HostlerJob => hostlerNewPlan ? null
        : session?.Operations?.HostlerJobs.FirstOrDefault(job => job.HostlerJobId == hostlerViewedJob);

    /// <summary>
    /// False while a new plan is being set up, because HostlerJob returns null whenever
    /// hostlerNewPlan is set.
    /// </summary>
    public bool HasHostlerJob => HostlerJob is not null;

    /// <summary>Reports whether a selected train can begin an original plan while no active plan exists.</summary>
    public bool CanPlanHostler => CanControlOperations && SelectedTrain is not null &&
        ActiveHostler(SelectedTrain.TrainId) is null && HostlerJob is null;

    /// <summary>Reports whether a handed-off inspection may be reset locally before submitting a new plan.</summary>
    public bool CanNewHostlerPlan => CanControlOperations && HostlerJob is { Stage: "handed-off" } &&
        ActiveHostler(SelectedTrain!.TrainId) is null;

    /// <summary>Reports whether the currently selected edge may be added once, keeping the list a bounded menu-built sequence.</summary>
    public bool CanAddHostlerEdge => CanPlanHostler && HostlerEdge is not null && PlacementEdges.Contains(HostlerEdge) &&
        HostlerTerminalEdges.Count < 64 && !HostlerTerminalEdges.Any(edge => edge.EdgeId == HostlerEdge.EdgeId);

    /// <summary>Allows removing the selected menu edge during plan assembly.</summary>
    public bool CanRemoveHostlerEdge => CanPlanHostler && HostlerTerminalEdge is not null && HostlerTerminalEdges.Contains(HostlerTerminalEdge);

    /// <summary>Projects the bounded plan, using -1 for any distance that has not been entered.</summary>
    SimulationHostlerPlan HostlerDraft => new([.. HostlerTerminalEdges.Select(edge => edge.EdgeId)],
        HostlerServiceEdge?.EdgeId ?? Guid.Empty, (double?)HostlerServiceFrom ?? -1, (double?)HostlerServiceTo ?? -1,
        HostlerReadyEdge?.EdgeId ?? Guid.Empty, (double?)HostlerReadyFrom ?? -1, (double?)HostlerReadyTo ?? -1,
        (double?)HostlerMaximumSpeed ?? 0,
        [.. SimulationHostlerProtocol.Services.Where(kind => kind is "fuel" ? HostlerFuel : kind is "sand" ? HostlerSand : kind is "water" ? HostlerWater : HostlerFluids)]);
}

/*
 * Builds the display strings and selection checks for the usage, hostler and yardmaster rows of
 * the simulation session view model. Each log summary joins an action title, "You" or "Another
 * operator" depending on whether the entry's operator is the signed-in account, and "Current
 * session" or "Earlier session", all separated by " · ". Optional parts are appended only when
 * present. The checks match row identifiers against the current selection.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Any kind other than the three listed, including unknown ones, is titled as an explicit
    /// maintenance release. While no session is loaded, every entry reads "Earlier session".
    /// </summary>
    private string UsageTitle(SimulationUsageEvent entry) => (entry.Kind switch
    {
        "configure" => "Intervals saved",
        "open-maintenance" => "Maintenance work opened",
        "link-maintenance" => "Existing maintenance linked",
        _ => "Explicit maintenance release credited",
    }) + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator")
    + " · " + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session");

    private bool IsHostlerJobViewed(SimulationHostlerJobObservation job) =>
        hostlerViewedJob.HasValue && job.HostlerJobId == hostlerViewedJob.Value;

    /// <summary>
    /// A run counts as selected only while its status is none of the five listed end states.
    /// </summary>
    private bool IsSelectedTrainScheduleRun(SimulationScheduleRunObservation run) =>
        run.TrainId == SelectedTrain?.TrainId
        && run.Status is not "completed" and not "cancelled" and not "taken-over"
            and not "failed" and not "expired";

    /// <summary>
    /// HostlerJob must already be set. A unit missing from that job's equipment is shown as
    /// "Unavailable locomotive".
    /// </summary>
    private string HostlerUnitSummary(SimulationHostlerServiceObservation row) =>
        (HostlerJob!.Equipment.FirstOrDefault(car => car.RollingStockId == row.RollingStockId) is { } equipment
            ? EquipmentTitle(equipment)
            : "Unavailable locomotive") + " · " + row.Kind + ": "
        + (row.Evidence ?? "No observed service recorded");

    private bool IsSelectedHostlerUnit(SimulationHostlerServiceObservation row) =>
        row.RollingStockId == HostlerUnit?.Equipment.RollingStockId && row.Kind == HostlerService;

    private string HostlerLogSummary(SimulationHostlerEvent entry) =>
        HostlerActionTitle(entry.Kind) + " · "
        + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") + " · "
        + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")
        + (entry.Service is null ? "" : " · " + entry.Service)
        + (entry.Text is null ? "" : ": " + entry.Text);

    private bool IsHostlerActionViewed(SimulationHostlerJobObservation job) =>
        job.TrainId == SelectedTrain?.TrainId;

    private bool IsYardmasterActionViewed(SimulationYardmasterJobObservation job) =>
        job.EngineerJobId == YardmasterEngineer?.JobId;

    /// <summary>
    /// Example: a plan with 3 car ids and a length of 12345.678 adds " · 3 cars, 12345.68 mm". The
    /// invariant culture keeps a dot as the decimal separator in every locale.
    /// </summary>
    private string YardmasterLogSummary(SimulationYardmasterEvent entry) =>
        YardmasterActionTitle(entry.Kind) + " · "
        + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") + " · "
        + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")
        + (entry.Plan is null ? "" : " · " + entry.Plan.CarIds.Length + " cars, "
            + entry.Plan.LengthMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm")
        + (entry.Text is null ? "" : ": " + entry.Text);
}

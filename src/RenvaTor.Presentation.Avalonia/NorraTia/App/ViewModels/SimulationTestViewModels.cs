/*
 * Two view models turn runtime observations into display text and command state for a simulation
 * panel. SimulationScheduleRunViewModel wraps one schedule run observation. It reads the owning
 * SimulationSessionViewModel for schedule and train names, the session status and the schedule
 * commands. Its text properties are rebuilt from the current observation on every read, so the
 * owner calls Update with a newer observation, which raises change notifications and re-queries
 * both commands. SimulationTrainViewModel pairs a train observation with operator-editable
 * requested speed and direction, both seeded from the first observation. Its Update refreshes only
 * the observed properties and leaves those requested values as they are.
 */
using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;
public sealed class SimulationScheduleRunViewModel : ObservableObject {
    private readonly SimulationSessionViewModel owner;
    internal SimulationScheduleRunViewModel(
        SimulationSessionViewModel owner, SimulationScheduleRunObservation observation) {
        this.owner=owner; Observation=observation;
        // RunId is read when the command executes, from whatever observation is current.
        // CanExecute is re-asked only when NotifyState raises NotifyCanExecuteChanged.
        CancelCommand = new AsyncRelayCommand(() => owner.ScheduleAsync("cancel",RunId),()=>owner.CanCancelSchedule(RunId));
        ResumeCommand = new AsyncRelayCommand(() => owner.ScheduleAsync("resume",RunId),()=>owner.CanResumeSchedule(RunId));
    }
    public SimulationScheduleRunObservation Observation { get; private set; }
    public Guid RunId => Observation.RunId;
    /// <summary>
    /// Each half of the title is looked up by id on every read and falls back on its own, so a
    /// missing train still shows the schedule name.
    /// </summary>
    public string Title => (owner.Schedules.FirstOrDefault(row=>row.ScheduleId==Observation.ScheduleId)?.Name
        ?? "Unavailable schedule")+" · "+(owner.Trains.FirstOrDefault(row=>row.TrainId==Observation.TrainId)?.Name
        ?? "Unavailable train");
    public string StatusText { get {
        // Arms are tried in order, so the guarded boundary arms win over the plain "dwell",
        // "waiting-route" and "arriving" arms further down. For example, waiting-route with
        // CompletedTrips 2, CurrentTrip 2, RemainingRestarts 1 and Reversed false gives "Waiting
        // to return on trip 3". Any unlisted status falls to "Held after a failure".
        string status = Observation.Status switch {
            "dwell" when AtTripBoundary =>"Arrival wait",
            "waiting-route" when AtTripBoundary && Observation.Shuttle?.RemainingRestarts > 0 =>
                (Observation.Shuttle.Reversed ? "Waiting to depart outbound on trip " : "Waiting to return on trip ") +
                 ProgressNumber(Observation.Shuttle.CurrentTrip + 1),
            "arriving" when Observation.Shuttle?.RemainingRestarts == 0 => "Finishing final arrival",
            "starting" => "Starting",
            "expired" => "Start window expired",
            "moving" => "Running",
            "departure-delay" => "Departure delay",
            "completing" => "Finishing and releasing protection",
            "cancelling" => "Stopping and cancelling",
            "taking-over" => "Returning control to operator",
            "completed" => "Completed",
            "cancelled" => "Cancelled",
            "taken-over" => "Operator has control",
            "recovery" => "Recovered, awaiting your decision",
            "dwell" when AtLapBoundary => "Arrival wait",
            "waiting-route" when AtLapBoundary && Observation.Cycle.RemainingRestarts > 0 =>
                "Waiting to start lap " + ProgressNumber(Observation.Cycle.CurrentLap + 1),
            "arriving" when Observation.Cycle?.RemainingRestarts == 0 => "Finishing final arrival",
            "arriving" => "Finishing arrival",
            "waiting-route" => "Waiting for route",
            "dwell" => "Scheduled wait",
            _ => "Held after a failure"
        };
        return status; } }
    /// <summary>
    /// True when the completed count has caught up with the current trip number, i.e. the current
    /// trip is finished and the next has not begun.
    /// </summary>
    private bool AtTripBoundary => Observation.Shuttle is { } shuttle && shuttle.CompletedTrips == shuttle.CurrentTrip;
    private bool AtLapBoundary => Observation.Cycle is { } cycle && cycle.CompletedLaps == cycle.CurrentLap;
    /// <summary>
    /// Invariant culture keeps digits free of locale-specific formatting.
    /// </summary>
    private static string ProgressNumber(long value) => value.ToString(CultureInfo.InvariantCulture);
    public string ProgressText { get {
        // LegIndex is zero-based and is shown one-based.
        string text = Observation.Status=="starting" ? "Waiting for first departure."
            : Observation.Status=="expired" ? "The train did not depart."
            : $"Leg {Observation.LegIndex+1} of {Observation.LegCount}.";
        // Shuttle progress is checked first and is placed above the leg line. With CurrentTrip 2,
        // PlannedTrips 4, at a boundary, Reversed and RemainingRestarts 2, the result is "Trip 2
        // of 4 complete. Returning. 2 additional trips remaining." followed by the leg line.
        if (Observation.Shuttle is { } shuttle) text = (Observation.Status == "completed"
                ? $"Completed all {ProgressNumber(shuttle.PlannedTrips)} trips."
                : (Observation.Status == "recovery" ? "Saved progress: " : "")+
                $"Trip {ProgressNumber(shuttle.CurrentTrip)} of {ProgressNumber(shuttle.PlannedTrips)}" +
                (AtTripBoundary ? " complete. " : ". ")+(shuttle.Reversed ? "Returning. " : "Outbound. ") +
                $"{ProgressNumber(shuttle.RemainingRestarts)}" +
                (shuttle.RemainingRestarts == 1 ? " additional trip remaining." : " additional trips remaining.")) +
                Environment.NewLine+text;
        else if (Observation.Cycle is { } cycle) text = (Observation.Status == "completed"
                ? $"Completed all {ProgressNumber(cycle.PlannedLaps)} laps." :
                (Observation.Status == "recovery" ? "Saved progress: " : "")+
                $"Lap {ProgressNumber(cycle.CurrentLap)} of {ProgressNumber(cycle.PlannedLaps)}" +
                (AtLapBoundary ? " complete. " : ". " + ProgressNumber(cycle.CompletedLaps)+(cycle.CompletedLaps == 1 ? " lap completed. " : " laps completed. ")) +
                $"{ProgressNumber(cycle.RemainingRestarts)}" +
                (cycle.RemainingRestarts==1 ? " additional lap remaining." : " additional laps remaining.")) +
                Environment.NewLine + text;
        // Countdown appears only for timed states. A recovery run shows its saved delay only if
        // one is left.
        if (Observation.Status is "dwell" or "departure-delay")
            text += $" Remaining: {RetrySeconds(Observation.RemainingDelayMs)} s." +
                (owner.Session?.Status=="paused" ? " Session paused." : "");
        else if (Observation.Status=="recovery" && Observation.RemainingDelayMs > 0)
            text += $" Saved delay: {RetrySeconds(Observation.RemainingDelayMs)} s.";
        // Distance is shown with at most two decimals and is omitted when the observation has
        // none.
        if (Observation.RemainingDistanceMm is { } distance)
                text += $" Distance to stop: {distance.ToString("0.##",CultureInfo.InvariantCulture)} mm.";
        if (Observation.Successor is { } chain)
                text += Environment.NewLine+SuccessorText(chain);
        return text;
    } }
    private string SuccessorText(ScheduleSuccessorObservation chain) {
        string name = owner.Schedules.FirstOrDefault(row=>row.ScheduleId==chain.ScheduleId)?.Name ?? "The next schedule";
        // Statuses other than pending, waiting and started are treated as the chain not starting,
        // with the reason run through ExplainSchedule.
        return chain.Status switch {
            "pending" => "Choosing the next schedule.",
            "waiting" => "Next: "+name+" starts in "+RetrySeconds(chain.RemainingDelayMs) +
                " s."+(owner.Session?.Status=="paused" ? " Session paused." : ""),
            "started" => "Next: "+name+" started.",
            _ => "No next schedule started. "+SimulationSessionViewModel.ExplainSchedule(chain.Reason)
        };
    }
    public bool HasStartRetry => Observation.StartRetry is not null;
    public string RetryText { get {
        // Returns empty when there is no retry record; HasStartRetry exposes the same test for
        // visibility.
        if (Observation.StartRetry is not { } retry) return "";
        return Observation.Status switch {
            "starting" => $"Start window: {RetrySeconds(retry.RemainingWindowMs)} s of {RetrySeconds(retry.WindowMs)} s remaining. Attempts: {retry.Attempts}.",
            "expired" => $"Start attempts: {retry.Attempts}. The start window is closed.",
            "recovery" => $"Saved start attempts: {retry.Attempts}. Window remaining when recorded: {RetrySeconds(retry.RemainingWindowMs)} s.",
            _=> $"Start attempts: {retry.Attempts}. Window remaining when recorded: {RetrySeconds(retry.RemainingWindowMs)} s."
        };
    } }
    /// <summary>
    /// Divides in decimal and keeps up to three decimals: 1500 gives "1.5", 2000 gives "2".
    /// </summary>
    private static string RetrySeconds(long milliseconds) =>
        (milliseconds/1000m).ToString("0.###",CultureInfo.InvariantCulture);
    public string ReasonText { get {
        // Without a reason, the last refusal is shown alone, unprefixed while still starting. With
        // both, the refusal is added only if it differs, so an identical text is never shown
        // twice.
        string? reason = Observation.Reason, last = Observation.StartRetry?.LastRefusal;
        if (reason is null) return last is not null
                ? (Observation.Status=="starting" ? "" : "Last start response: ")+
                    SimulationSessionViewModel.ExplainSchedule(last) : "";
        string text = SimulationSessionViewModel.ExplainSchedule(reason);
        if (last is not null && last != reason)
                text += Environment.NewLine + "Last start response: " +
                    SimulationSessionViewModel.ExplainSchedule(last);
        return text;
    } }
    /// <summary>
    /// Cancel also stays visible after the run itself has finished, as long as its successor is
    /// pending or waiting.
    /// </summary>
    public bool ShowCancel => Observation.Status is "starting" or "arriving" or "recovery" or "waiting-route" or "moving" or "dwell" or "departure-delay" or "completing" ||
        Observation.Successor?.Status is "pending" or "waiting";
    public bool ShowResume => Observation.Status=="recovery";
    public AsyncRelayCommand CancelCommand { get; }
    public AsyncRelayCommand ResumeCommand { get; }
    internal void Update(SimulationScheduleRunObservation next) { Observation=next; NotifyState(); }
    internal void NotifyState() {
        // These strings must match the property names exactly; a property left out here would
        // never refresh in the view.
        foreach (string name in new[]{ "Observation","Title","StatusText","ProgressText","ReasonText",
            "HasStartRetry","RetryText","ShowCancel","ShowResume" }) OnPropertyChanged(name);
        CancelCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
    }
}
public sealed class SimulationTrainViewModel : ObservableObject {
    private SimulationTrainObservation observation;
    private double speed; private bool forward;
    public SimulationTrainViewModel(SimulationTrainObservation observation) {
        this.observation=observation; speed=Percent(observation.RequestedStep); forward=observation.Forward; }
    public Guid TrainId=>observation.TrainId;
    public string Name=>observation.Name;
    public SimulationTrainObservation Observation=>observation;
    /// <summary>
    /// NaN or infinity becomes 0. Other values are rounded to a whole percent and clamped to 0–100;
    /// the default Math.Round sends 50.5 to 50.
    /// </summary>
    public double RequestedSpeed { get=>speed; set=> SetProperty(ref speed, double.IsFinite(value)
        ? Math.Clamp(Math.Round(value),0,100):0); }
    public bool RequestedForward { get=>forward; set=>SetProperty(ref forward,value); }
    public string ActualText=>$"Observed throttle {Percent(observation.EffectiveStep):0}%; "+
        $"{observation.SpeedMmPerSecond:0} mm/s; {(observation.Forward ? "forward":"reverse")}";
    /// <summary>
    /// A hold reason takes precedence over a drive refusal.
    /// </summary>
    public string HoldText=>SimulationSessionViewModel.Explain(observation.HoldReason ?? observation.DriveRefusal);
    public string LocationText
    {
        get
        {
            // A null EdgeId means the train has no track position.
            if (observation.EdgeId is null) return "Not placed on the layout";
            return $"Position: {observation.OffsetMm:0} mm along track";
        }
    }

    /// <summary>
    /// Steps 0 and 1 map to 0%, and steps 2 to 128 map linearly up to 100%. Step 65 gives
    /// round(64·100/127) = 50.
    /// </summary>
    private static double Percent(int step) => step <= 1 ? 0 :
        Math.Round((step-1)*100d/127);
    public void Update(SimulationTrainObservation value) {
        observation=value;
        // RequestedSpeed and RequestedForward are not raised here, because they keep the
        // operator's values.
        foreach (string name in new[] {"Name","Observation","ActualText","HoldText","LocationText"}) OnPropertyChanged(name);
    }
}

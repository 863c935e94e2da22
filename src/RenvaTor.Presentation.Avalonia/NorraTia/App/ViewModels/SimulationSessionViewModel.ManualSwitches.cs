/*
 * Rebuilds the dispatch lists (routes, turnouts, signals) from each dispatch snapshot and keeps
 * the user's selections stable across refreshes. It also exposes the state and checks behind the
 * manual switch report form. ApplyDispatch writes some selections straight to backing fields while
 * the collections are replaced, then raises their change events together at the end. The
 * reconcilingDispatch and reconcilingManualSwitches flags stop binding-driven setter calls from
 * undoing that work while lists are changing. The report command is only usable after
 * InitializeManualSwitches has run.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private void ApplyDispatch(SimulationDispatchSnapshot? next, bool newSession)
    {
        // A new session drops all earlier selections and manual switch state, so no IDs from the
        // previous session are carried over and matched below.
        if (newSession)
        {
            ResetManualSwitches();
            selectedRoute=null;
            selectedTurnout=null;
            selectedSignal=null;
            routeTrain=null;
            dispatchMessage="Choose a route for a train, or open turnout and signal details.";
        }
        // IDs are captured before the lists are replaced, because the selected row objects may be
        // swapped out by Replace.
        Guid? routeId=SelectedRoute?.RouteId;
        string? turnoutId=SelectedTurnout?.TurnoutId;
        Guid? signalId=SelectedSignal?.SignalNodeId;
        Guid? pendingTrainId=RouteTrain?.TrainId;
        // While set, SelectedManualTurnout ignores writes, so a bound list control clearing its
        // selection during the rebuild cannot overwrite the turnout chosen here.
        reconcilingDispatch=true;
        try
        {
            Replace(Routes,next?.Routes.ToArray()??[]);
            Replace(Turnouts,next?.Turnouts.ToArray()??[]);
            Replace(Signals,next?.Signals.ToArray()??[]);
            // The fallback order is: the same turnout ID, then the first Manual turnout, then any
            // turnout, else null when the list is empty.
            selectedTurnout=Turnouts.FirstOrDefault(row=>row.TurnoutId==turnoutId)??
                Turnouts.FirstOrDefault(row=>row.ControlType=="Manual")??Turnouts.FirstOrDefault();
        }
        finally { reconcilingDispatch=false; }
        SelectedRoute=Routes.FirstOrDefault(row=>row.RouteId==routeId)??Routes.FirstOrDefault();
        SelectedSignal=Signals.FirstOrDefault(row=>row.SignalNodeId==signalId)??Signals.FirstOrDefault();
        // The pending train is kept only when the same route is still selected and that train
        // still exists. Otherwise the route train falls back to SelectedTrain.
        RouteTrain=routeId==SelectedRoute?.RouteId?Trains.FirstOrDefault(row=>row.TrainId==pendingTrainId)??SelectedTrain:SelectedTrain;
        // These four properties are announced explicitly because some of them were assigned
        // through backing fields above, which raises no change event.
        foreach(string name in new[]{nameof(SelectedRoute),nameof(SelectedTurnout),nameof(SelectedSignal),nameof(RouteTrain)})
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Updates the collection in place instead of clearing it, so bound views only see the rows
    /// that changed. For example, rows [A,B,C] and next [A,D] leave A untouched, replace B with D,
    /// then remove C.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> rows,T[] next)
    {
        // Row equality here is based on Equals, so rows that compare equal are not replaced and
        // raise no collection event.
        if(rows.SequenceEqual(next)) return;
        for(int index=0;index<next.Length;index++)
        {
            if(index<rows.Count)
            {
                if(!Equals(rows[index],next[index])) rows[index]=next[index];
            }
            else rows.Add(next[index]);
        }
        while(rows.Count>next.Length) rows.RemoveAt(rows.Count-1);
    }


    /// <summary>
    /// Every dispatch-derived property and command availability is re-announced together after the
    /// session's dispatch state changes. The manual switch properties are announced first.
    /// </summary>
    private void NotifyDispatch()
    {
        NotifyManualSwitches();
        foreach(string name in new[] {nameof(HasDispatch),nameof(HasRoutes),nameof(HasTurnouts),nameof(HasSignals),
            nameof(DispatchMessage),nameof(DispatchStatus),nameof(CanDispatch),nameof(CanRequestRoute),
            nameof(RequestRouteButtonText),nameof(CanReleaseRoute),nameof(CanTakeOverAutomationRoute),
            nameof(ShowTakeOverAutomationRoute),nameof(CanResumeRouteAutomation),nameof(ShowResumeRouteAutomation),
            nameof(CanSetTurnout),nameof(CanHoldSignal),nameof(CanReleaseSignal),nameof(RouteStateText),
            nameof(TurnoutStateText),nameof(SignalStateText)})
            OnPropertyChanged(name);
        RequestRouteCommand.NotifyCanExecuteChanged();
        ReleaseRouteCommand.NotifyCanExecuteChanged();
        TakeOverAutomationRouteCommand.NotifyCanExecuteChanged();
        ResumeRouteAutomationCommand.NotifyCanExecuteChanged();
        NormalTurnoutCommand.NotifyCanExecuteChanged();
        ReverseTurnoutCommand.NotifyCanExecuteChanged();
        HoldSignalCommand.NotifyCanExecuteChanged();
        ReleaseSignalCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the four compound aspect names are given spaces. Any other aspect string is shown
    /// exactly as received.
    /// </summary>
    private static string AspectText(string aspect)=>aspect switch
    {
        "AdvanceApproach"=>"Advance approach",
        "ApproachMedium"=>"Approach medium",
        "ApproachLimited"=>"Approach limited",
        "LimitedClear"=>"Limited clear",
        _=>aspect
    };

    public ObservableCollection<SimulationTurnoutObservation> ManualTurnouts { get; }=[];
    public ObservableCollection<SimulationManualSwitchRequestChoice> ManualSwitchRequests { get; }=[];
    public ObservableCollection<SimulationManualSwitchActorChoice> ManualSwitchActors { get; }=[];
    /// <summary>
    /// These two values are the only positions that CanReportManualSwitch accepts.
    /// </summary>
    public string[] ManualSwitchPositions { get; } = new[] {"Normal","Reverse"};
    public bool HasManualSwitches => ManualTurnouts.Count>0;
    public bool IsPoweredTurnout => SelectedTurnout?.ControlType=="Powered";
    /// <summary>
    /// Exposes the shared SelectedTurnout only when it is a Manual turnout, so the manual switch
    /// list shows no selection for other control types.
    /// </summary>
    public SimulationTurnoutObservation? SelectedManualTurnout
    {
        get=>SelectedTurnout?.ControlType=="Manual"?SelectedTurnout:null;
        set
        {
            // Null writes and writes made during either reconciliation are ignored, so only a real
            // user pick changes SelectedTurnout.
            if(!reconcilingManualSwitches && !reconcilingDispatch && value is not null) SelectedTurnout=value;
        }
    }
    public SimulationManualSwitchRequestChoice? ManualSwitchRequest
    {
        get=>manualSwitchRequest;
        set
        {
            // Choosing a request presets the reported position to that request's directed
            // position.
            if(!reconcilingManualSwitches && SetProperty(ref manualSwitchRequest,value))
            {
                manualSwitchRequestChosen=true;
                manualSwitchPosition=value?.Request?.Position;
                NotifyManualSwitches();
            }
        }
    }
    public SimulationManualSwitchActorChoice? ManualSwitchActor
    {
        get=>manualSwitchActor;
        set
        {
            if(!reconcilingManualSwitches && SetProperty(ref manualSwitchActor,value))
                NotifyManualSwitches();
        }
    }
    public string ManualSwitchPosition
    {
        get=>manualSwitchPosition; set { if(SetProperty(ref manualSwitchPosition, value)) NotifyManualSwitches(); }
    }
    public string ManualSwitchEvidence
    {
        // Null is stored as an empty string so the Trim checks in CanReportManualSwitch always
        // have text to work on.
        get=>manualSwitchEvidence; set { if(SetProperty(ref manualSwitchEvidence, value??"")) NotifyManualSwitches(); }
    }
    public bool HasDirectedManualSwitchRequest=>ManualSwitchRequest?.Request is not null;
    /// <summary>
    /// Only requests belonging to the current session count. If the session, dispatch or manual
    /// switch data is missing, the comparison with true yields false.
    /// </summary>
    public bool HasManualSwitchTimeout=>session?.Dispatch?.ManualSwitches?.Requests
        .Any(row=>row.SessionId==session.SessionId && row.State=="TimedOut") == true;
    public string ManualSwitchTimeoutText=>
        $"CRITICAL: {session?.Dispatch?.ManualSwitches?.Requests.Count(row=>row.SessionId==session.SessionId && row.State=="TimedOut") ?? 0} manual switch request(s) timed out. Review the outstanding direction and current route protection.";
    public string ManualSwitchMessage=>manualSwitchMessage;
    /// <summary>
    /// The pending and timed-out counts are filtered by the current session ID, the same way as the
    /// timeout check.
    /// </summary>
    public string ManualSwitchStatus=>session?.Dispatch?.ManualSwitches is {} switches
        ? $"{switches.Requests.Count(row=>row.SessionId==session.SessionId && row.State=="Pending")} requests pending, " +
          $"{switches.Requests.Count(row=>row.SessionId==session.SessionId && row.State=="TimedOut")} timed out. Reports describe human observations in this virtual session; no hardware command is sent."
        : "Manual switch work observation is unavailable. Refresh before reporting.";
    public string ManualSwitchPointText => SelectedManualTurnout is {} selected
        ? selected.Name+". "+(selected.Confirmed?"Confirmed virtual position: "+selected.Position:"Position unconfirmed")+". "+
          (selected.Ownership=="Local"?"Local crew territory.":"Dispatcher territory.")
        : "Choose an authored manual switch.";
    public string ManualSwitchRequestText => ManualSwitchRequest?.Request is {} requestValue
        ? $"Directed {requestValue.Position} for {ManualRouteName(requestValue.RouteId)} by {ManualSwitchDirector(requestValue)}. " +
          $"{requestValue.State}. Deadline {requestValue.Deadline:yyyy-MM-dd HH:mm:ss} UTC. " +
          (requestValue.State=="TimedOut"
            ? "The request has timed out and protection remains. An observed report can still satisfy this direction."
            : requestValue.State=="Cancelled"
            ? "This direction is cancelled. A report cannot restart its route."
            : "The route remains held until the required point reports are accepted.")
        : "No route direction selected. A local crew may report a local switch; the human Dispatcher may self-report where no route claim conflicts.";
    /// <summary>
    /// The authority rule here mirrors the last clause of CanReportManualSwitch, so the hint text
    /// matches whether reporting is enabled.
    /// </summary>
    public string ManualSwitchReportAvailability=>ManualSwitchActor is null
        ? "No current reporting role is available."
        : HasDirectedManualSwitchRequest || SelectedManualTurnout?.Ownership == "Local"
            || ManualSwitchActor.Role=="Dispatcher"
            ? "Report only the position you observed. Other route, occupancy and crew protections still apply."
            : "Choose a dispatcher direction for this switch. This crew role cannot self-direct it.";
    /// <summary>
    /// Reports are listed in reversed order. Turnout names are looked up in the current Turnouts
    /// list, so a report for a turnout no longer listed shows "Unavailable switch".
    /// </summary>
    public string[] ManualSwitchHistory=>session?.Dispatch?.ManualSwitches?.Reports
        .Reverse().Select(row=>$"{row.At:yyyy-MM-dd HH:mm:ss} UTC · " +
            $"{Turnouts.FirstOrDefault(point=>point.TurnoutId==row.TurnoutId)?.Name ?? "Unavailable switch"} · " +
            $"{row.Position} · {row.Role} · " +
            $"{(row.OperatorId==Context.Account.UserId?"You":"Another operator")} · " +
            $"{(row.Accepted?"Accepted":"Refused")}{(row.Directed?" directed report":" self-report")}: {row.Evidence}" +
            (row.Reason is null?"":". "+ExplainManualSwitch(row.Reason))).ToArray() ?? [];
    public bool HasManualSwitchHistory=>ManualSwitchHistory.Length>0;
    /// <summary>
    /// Evidence must be 1 to 240 characters after trimming, with no control or surrogate
    /// characters. For example, "  seen " passes with length 4, while whitespace alone fails. The
    /// actor also needs authority: a directed request, a Local turnout, or the Dispatcher role.
    /// </summary>
    public bool CanReportManualSwitch => CanDispatch && session?.Dispatch?.ManualSwitches is not null
        && SelectedManualTurnout is not null && ManualSwitchActor is not null &&
        ManualSwitchPosition is "Normal" or "Reverse" && ManualSwitchEvidence.Trim().Length is > 0 and <= 240
        && !ManualSwitchEvidence.Trim().Any(character=>char.IsControl(character)||char.IsSurrogate(character))
        && (HasDirectedManualSwitchRequest || SelectedManualTurnout.Ownership=="Local"
            || ManualSwitchActor.Role=="Dispatcher");
    /// <summary>
    /// The command is null until InitializeManualSwitches assigns it.
    /// </summary>
    public AsyncRelayCommand ReportManualSwitchCommand { get; private set; } = null!;

    private void InitializeManualSwitches()
    {
        // CanExecute reads CanReportManualSwitch live, so the button updates when CanExecute
        // change notifications are raised.
        ReportManualSwitchCommand=new AsyncRelayCommand(ReportManualSwitchAsync,() => CanReportManualSwitch);
    }
    /// <summary>Focuses the first timed-out manual switch direction of this session.</summary>
    public void SelectTimedOutManualSwitch()
    {
        // Only the first timed-out request of this session is focused. If there is none, nothing
        // changes.
        SimulationManualSwitchRequest? request=session?.Dispatch?.ManualSwitches?.Requests
            .FirstOrDefault(row=>row.SessionId==session.SessionId && row.State=="TimedOut");
        if(request is null) return;
        SelectedTurnout=Turnouts.FirstOrDefault(row=>row.TurnoutId==request.TurnoutId);
        SimulationRouteObservation? route=Routes.FirstOrDefault(row=>row.RouteId==request.RouteId);
        // The current route stays selected when the request's route is not in the list.
        if(route is not null) SelectedRoute=route;
        // The request is matched by RequestId among the available choices. When it is not offered
        // there, the selection becomes null.
        ManualSwitchRequest=ManualSwitchRequests.FirstOrDefault(row => row.Request?.RequestId==request.RequestId);
    }
}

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
        // A new session drops every selection so that no row from the previous session is carried
        // over by a matching id.
        if (newSession)
        {
            ResetManualSwitches();
            selectedRoute=null;
            selectedTurnout=null;
            selectedSignal=null;
            routeTrain=null;
            dispatchMessage="Choose a route for a train, or open turnout and signal details.";
        }
        // Capture the identifiers before the collections are replaced, because the replaced rows
        // are new objects and selection is restored by id, not by reference.
        Guid? routeId=SelectedRoute?.RouteId;
        string? turnoutId=SelectedTurnout?.TurnoutId;
        Guid? signalId=SelectedSignal?.SignalNodeId;
        Guid? pendingTrainId=RouteTrain?.TrainId;
        // While this flag is set, the SelectedManualTurnout setter ignores the binding's writes,
        // so clearing and refilling Turnouts cannot overwrite the selection being restored here.
        reconcilingDispatch=true;
        try
        {
            Replace(Routes,next?.Routes.ToArray()??[]);
            Replace(Turnouts,next?.Turnouts.ToArray()??[]);
            Replace(Signals,next?.Signals.ToArray()??[]);
            // The turnout is written to the field inside the guarded block; restore order is the
            // previous id, then the first manual turnout, then the first turnout, then null when
            // the list is empty.
            selectedTurnout=Turnouts.FirstOrDefault(row=>row.TurnoutId==turnoutId)??
                Turnouts.FirstOrDefault(row=>row.ControlType=="Manual")??Turnouts.FirstOrDefault();
        }
        finally { reconcilingDispatch=false; }
        SelectedRoute=Routes.FirstOrDefault(row=>row.RouteId==routeId)??Routes.FirstOrDefault();
        SelectedSignal=Signals.FirstOrDefault(row=>row.SignalNodeId==signalId)??Signals.FirstOrDefault();
        // The pending train is kept only while the same route stays selected; if the route
        // vanished or fell back to the first row, the train resets to SelectedTrain so a stale
        // train is never paired with a different route.
        RouteTrain=routeId==SelectedRoute?.RouteId?Trains.FirstOrDefault(row=>row.TrainId==pendingTrainId)??SelectedTrain:SelectedTrain;
        // Change notifications are raised once here for all four selections, since several were
        // assigned through fields and the others may have kept equal values.
        foreach(string name in new[]{nameof(SelectedRoute),nameof(SelectedTurnout),nameof(SelectedSignal),nameof(RouteTrain)})
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Updates the collection in place, changing only differing slots and trimming the tail, so
    /// bound lists keep their items and scroll position instead of being rebuilt. Example: rows
    /// [A,B,C] and next [A,D] replace B with D and remove C.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> rows,T[] next)
    {
        // Identical content raises no collection events at all.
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
    /// Every derived property and command guard is refreshed together, because each one reads
    /// shared dispatch state.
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
        // Commands re-query CanExecute only when notified; without these calls buttons keep a
        // stale enabled state.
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
    /// Unlisted aspects are shown as their raw names.
    /// </summary>
    private static string AspectText(string aspect)=>aspect switch
    {
        "AdvanceApproach"=>"Advance approach",
        "ApproachMedium"=>"Approach medium",
        "ApproachLimited"=>"Approach limited",
        "LimitedClear"=>"Limited clear",
        _=>aspect
    };
    /// <summary>
    /// Null maps to an empty message. Specific codes are matched before the prefix families, so the
    /// prefix cases only catch unlisted codes of each family. Anything else falls through to
    /// Explain.
    /// </summary>
    private static string ExplainDispatch(string reason)=>reason switch
    {
        null=>"",
        "simulation_manual_report_required"=>"Use Manual switch work to submit an explicit observed position report.",
        "simulation_dispatch_changed" or "simulation_dispatch_revision_changed"
            or "simulation_dispatch_revision_conflict"=>"Dispatch changed before this action arrived. Review the current state and choose again.",
        "simulation_route_occupied" or "route_blocks_occupied_or_unknown" or "route_foreign_occupancy"=>
            "The route is occupied or its clearance is unknown. Wait for confirmed clearance before requesting or releasing it.",
        "route_explicit_conflict" or "route_block_claim_conflict" or "route_turnout_conflict"
            or "route_already_claimed"=>"Another route protects this track or turnout. Review the current route before choosing again.",
        "simulation_turnout_occupied" or "simulation_turnout_locked" or "simulation_turnout_route_claimed"
            or "turnout_locked"=>
            "This turnout is locked by a route or occupied track. Release the protection safely before changing it.",
        "simulation_signal_calculation_pending"=>"The signal is restrictive while its current indication is calculated.",
        "route_mast_unresolved" or "simulation_signal_unresolved"=>
            "The signal configuration is incomplete. It remains restrictive until the layout is corrected.",
        "simulation_operator_hold"=>"Your signal hold is applied.",
        "route_definition_invalid" or "route_turnout_unresolved" or "route_movable_alignment_unavailable"=>
            "This route has an unresolved track or turnout configuration. Correct the layout before requesting it.",
        "simulation_turnout_invalid" or "simulation_route_unknown" or "simulation_train_unknown"=>
            "This resource is no longer available. Refresh the layout's current dispatch choices.",
        "route_rule_denied"=>"Operating rules currently prevent this route.",
        "route_rule_input_missing"=>"Required train or layout information is unavailable.",
        "route_rule_capture_required"=>"Operating rules are not ready. Reload the layout before requesting this route.",
        "route_rule_scope_changed"=>
            "The operating rules no longer match this layout. Reload the layout before requesting this route.",
        "route_rule_source_changed"=>"Operating rules could not be loaded. Reload the layout and try again.",
        _ when reason.StartsWith("route_rule_",StringComparison.Ordinal)=>
            "Operating rules could not be loaded. Reload the layout and try again.",
        "native_rulebook_absent"=>"No operating rulebook was found for this layout.",
        _ when reason.StartsWith("native_rulebook_",StringComparison.Ordinal)=>
            "The operating rulebook could not be loaded. Reload the layout and try again.",
        "organization_rulebook_source_unobserved"=>
            "This organization's operating rules are not ready. Reload the organization file and try again.",
        _ when reason.StartsWith("organization_rulebook_",StringComparison.Ordinal)=>
            "This organization's operating rules could not be loaded. Reload the organization file and try again.",
        "dispatcher_route_takeover_required"=>
            "A dispatcher assignment currently owns this route. Take over dispatcher control before requesting it as the human operator.",
        "simulation_schedule_route_owned"=>"A running schedule currently owns this route. Wait for that run to release it, or use schedule controls.",
        "automation_route_takeover_required"=>"Take over automation on this route before releasing it.",
        "automation_route_suspended"=>
            "Automation acquisition is suspended on this route. Resume automation while it is idle, or request it as the human dispatcher.",
        "automation_route_claim_changed"=>"Automation no longer owns this route. Refresh before choosing again.",
        "automation_route_resume_not_idle"=>"Resume automation only while the route is idle.",
        "automation_human_takeover_required"=>
            "Sign in as the current session operator before taking over this automation route.",
        "automation_route_authority_invalid" or "automation_route_call_changed"=>
            "The automation route action is no longer current. Refresh before choosing again.",
        "simulation_busy"=>"Another session action is completing. Wait for its result before choosing again.",
        "simulation_dispatch_retired" or "simulation_session_ended"=>
            "This session has closed. Start a new simulation before dispatching.",
        "simulation_dispatch_unavailable"=>
            "This layout's dispatch configuration is unavailable. Check its authored routes, turnouts and signals.",
        "simulation_session_changed" or "simulation_scope_changed"=>
            "The session changed. Refresh before choosing another dispatch action.",
        "simulation_payload_invalid" or "simulation_outcome_uncertain" or "simulation_unavailable"=>
            "The dispatch outcome is unknown. Refresh the current state before choosing again.",
        _=>Explain(reason)
    };

    public ObservableCollection<SimulationTurnoutObservation> ManualTurnouts { get; }=[];
    public ObservableCollection<SimulationManualSwitchRequestChoice> ManualSwitchRequests { get; }=[];
    public ObservableCollection<SimulationManualSwitchActorChoice> ManualSwitchActors { get; }=[];
    public string[] ManualSwitchPositions { get; } = new[] {"Normal","Reverse"};
    public bool HasManualSwitches => ManualTurnouts.Count>0;
    public bool IsPoweredTurnout => SelectedTurnout?.ControlType=="Powered";
    public SimulationTurnoutObservation? SelectedManualTurnout
    {
        // Shows a value only when the selected turnout is manual, so the manual list and the
        // general turnout selection stay in step.
        get=>SelectedTurnout?.ControlType=="Manual"?SelectedTurnout:null;
        set
        {
            // Writes from the view are ignored during reconciliation and when null, so a list
            // refresh that clears the combo box selection cannot clear SelectedTurnout.
            if(!reconcilingManualSwitches && !reconcilingDispatch && value is not null) SelectedTurnout=value;
        }
    }
    public SimulationManualSwitchRequestChoice? ManualSwitchRequest
    {
        get=>manualSwitchRequest;
        set
        {
            // SetProperty runs only outside reconciliation; a choice made by the user marks the
            // request as chosen and copies its directed position as the proposed report.
            if(!reconcilingManualSwitches && SetProperty(ref manualSwitchRequest,value))
            {
                manualSwitchRequestChosen=true;
                // With no request, or one without a position, the position becomes null, and
                // CanReportManualSwitch then stays false until a position is chosen.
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
        // A null from the view is stored as an empty string, so Trim in CanReportManualSwitch
        // never sees null.
        get=>manualSwitchEvidence; set { if(SetProperty(ref manualSwitchEvidence, value??"")) NotifyManualSwitches(); }
    }
    public bool HasDirectedManualSwitchRequest=>ManualSwitchRequest?.Request is not null;
    /// <summary>
    /// Only requests of the current session count; requests carried for other sessions are
    /// excluded.
    /// </summary>
    public bool HasManualSwitchTimeout=>session?.Dispatch?.ManualSwitches?.Requests
        .Any(row=>row.SessionId==session.SessionId && row.State=="TimedOut") == true;
    public string ManualSwitchTimeoutText=>
        $"CRITICAL: {session?.Dispatch?.ManualSwitches?.Requests.Count(row=>row.SessionId==session.SessionId && row.State=="TimedOut") ?? 0} manual switch request(s) timed out. Review the outstanding direction and current route protection.";
    public string ManualSwitchMessage=>manualSwitchMessage;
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
    /// Mirrors the role rule of CanReportManualSwitch, so the message matches whether the report
    /// button is enabled.
    /// </summary>
    public string ManualSwitchReportAvailability=>ManualSwitchActor is null
        ? "No current reporting role is available."
        : HasDirectedManualSwitchRequest || SelectedManualTurnout?.Ownership == "Local"
            || ManualSwitchActor.Role=="Dispatcher"
            ? "Report only the position you observed. Other route, occupancy and crew protections still apply."
            : "Choose a dispatcher direction for this switch. This crew role cannot self-direct it.";
    /// <summary>
    /// Reports are listed newest first, assuming the source list is in chronological order.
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
    /// characters, so emoji and other non-BMP text are refused. A self-report is allowed only on
    /// local territory or for the Dispatcher role; other roles need a directed request.
    /// </summary>
    public bool CanReportManualSwitch => CanDispatch && session?.Dispatch?.ManualSwitches is not null
        && SelectedManualTurnout is not null && ManualSwitchActor is not null &&
        ManualSwitchPosition is "Normal" or "Reverse" && ManualSwitchEvidence.Trim().Length is > 0 and <= 240
        && !ManualSwitchEvidence.Trim().Any(character=>char.IsControl(character)||char.IsSurrogate(character))
        && (HasDirectedManualSwitchRequest || SelectedManualTurnout.Ownership=="Local"
            || ManualSwitchActor.Role=="Dispatcher");
    public AsyncRelayCommand ReportManualSwitchCommand { get; private set; } = null!;

    private void InitializeManualSwitches()
    {
        // CanReportManualSwitch is evaluated on demand; NotifyManualSwitches must raise
        // CanExecuteChanged for the button to refresh.
        ReportManualSwitchCommand=new AsyncRelayCommand(ReportManualSwitchAsync,() => CanReportManualSwitch);
    }
    /// <summary>Focuses the first timed-out manual switch direction of this session.</summary>
    public void SelectTimedOutManualSwitch()
    {
        // Picks the first timed-out request of this session in source order; nothing changes when
        // there is none.
        SimulationManualSwitchRequest? request=session?.Dispatch?.ManualSwitches?.Requests
            .FirstOrDefault(row=>row.SessionId==session.SessionId && row.State=="TimedOut");
        if(request is null) return;
        // The turnout may resolve to null when the request names a turnout that is no longer
        // listed.
        SelectedTurnout=Turnouts.FirstOrDefault(row=>row.TurnoutId==request.TurnoutId);
        SimulationRouteObservation? route=Routes.FirstOrDefault(row=>row.RouteId==request.RouteId);
        // The route selection is kept when the request's route is no longer listed.
        if(route is not null) SelectedRoute=route;
        // Selecting the request also sets the proposed position from its direction, through the
        // ManualSwitchRequest setter.
        ManualSwitchRequest=ManualSwitchRequests.FirstOrDefault(row => row.Request?.RequestId==request.RequestId);
    }
}

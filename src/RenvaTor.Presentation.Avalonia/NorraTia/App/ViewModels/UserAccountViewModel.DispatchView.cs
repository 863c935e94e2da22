/*
 * Exposes the dispatch board to the view: status text, safety notices, manual switch requests and
 * their timeouts, routes with a train choice, and the commands that act on them. Each value is
 * read from the `physicalDispatch` board or the `physicalControl` snapshot, and most array reads
 * fall back to empty when the snapshot is missing or its array is default. Commands are built once
 * through `PhysicalDispatchCommand`, each with a protocol path and a gate. After a new board
 * arrives, `NotifyPhysicalDispatchViewState` raises the change notifications, picks the previous
 * route and train again by id, feeds the rule notification panel and requeries every command gate.
 */
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What the dispatch board (PhysicalDispatchView) reads beyond the point and signal members:
/// the routes, manual switch requests and status the dispatch snapshot carries.
/// </summary>
public sealed partial class UserAccountViewModel
{
    public bool IsPhysicalDispatchVisible => HasPhysicalControl;

    /// <summary>
    /// With a board, the text is "Dispatch revision N", followed by ": " and the reason passed
    /// through DispatchReason only when Reason is not blank.
    /// </summary>
    public string PhysicalDispatchStatus => physicalDispatch is { } board
        ? $"Dispatch revision {board.Revision}" + (string.IsNullOrWhiteSpace(board.Reason) ? "" : $": {DispatchReason(board.Reason)}")
        : "Dispatch has not been read for this control";

    /// <summary>The safety notices the board's control snapshot carries for its trains.</summary>
    public ImmutableArray<string> PhysicalDispatchSafetyNotices => physicalDispatch is { Control.Trains.IsDefault: false } board
        ? [.. board.Control.Trains.Where(static train => train.SafetyNotice is not null).Select(static train => train.SafetyNotice!.Text)]
        : [];

    public bool HasPhysicalDispatchSafetyNotices => !PhysicalDispatchSafetyNotices.IsEmpty;

    /// <summary>The rule notifications of the board's session, triaged through the physical route.</summary>
    public RuleNotificationPanelViewModel RuleNotifications { get; } = new();

    /// <summary>
    /// Checking IsDefault is needed because enumerating a default ImmutableArray throws, so a
    /// missing board and a default array both read as empty.
    /// </summary>
    private ImmutableArray<PhysicalManualSwitchRequest> PhysicalManualRequestRows =>
        physicalDispatch is { ManualRequests.IsDefault: false } board ? board.ManualRequests : [];

    public bool HasPhysicalManualTimeout => physicalDispatch is not null && PhysicalManualRequestRows.Any(IsTimedOutManualRequest);

    /// <summary>
    /// Each timed-out request becomes one line such as "Switch {TurnoutId} to {Position} timed out
    /// at HH:mm", and the lines are joined with newlines; with no board the text is empty.
    /// </summary>
    public string PhysicalManualTimeoutText => physicalDispatch is null ? "" : string.Join("\n",
        PhysicalManualRequestRows.Where(IsTimedOutManualRequest).Select(static row => $"Switch {row.TurnoutId} to {row.Position} timed out at {row.Deadline:HH:mm}"));

    /// <summary>
    /// Built on first read and cached in the backing field. Refresh needs the page not stopping, no
    /// dispatch call busy, physical control, a reachable backend and a client implementing
    /// IPhysicalDispatchClient.
    /// </summary>
    public IAsyncRelayCommand RefreshPhysicalDispatchCommand => field ??= PhysicalDispatchCommand(PhysicalDispatchProtocol.ReadPath,
        () => !IsStopping && !physicalDispatchBusy && HasPhysicalControl && CanContactBackend && client is IPhysicalDispatchClient);

    public IAsyncRelayCommand BeginPhysicalDispatchCommand => field ??= PhysicalDispatchCommand(PhysicalDispatchProtocol.BeginPath, () => MayDispatchPhysical);

    public string PhysicalDispatchBeginLabel => "Begin dispatch";

    public bool IsPhysicalDispatchDetailsExpanded { get => field; set => SetProperty(ref field, value); }

    public ImmutableArray<PhysicalDispatchRoute> PhysicalDispatchRoutes =>
        physicalDispatch is { Routes.IsDefault: false } board ? board.Routes : [];

    public PhysicalDispatchRoute? SelectedPhysicalDispatchRoute
    {
        get => field;
        set
        {
            // SetProperty returns false for an unchanged value, so the status and the command
            // gates are requeried only on a real change.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(PhysicalRouteStatus));
                ReleasePhysicalRouteCommand.NotifyCanExecuteChanged();
                RequestPhysicalRouteCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Unassigned always comes first, so the list holds at least one option even without a control
    /// snapshot; each train is wrapped with its name.
    /// </summary>
    public ImmutableArray<PhysicalRouteTrainOption> PhysicalRouteTrainOptions =>
        [PhysicalRouteTrainOption.Unassigned, .. (physicalControl is { Trains.IsDefault: false } control ? control.Trains : [])
            .Select(static train => new PhysicalRouteTrainOption(train.Name, train))];

    public PhysicalRouteTrainOption? SelectedPhysicalRouteTrain
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
            {
                RequestPhysicalRouteCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string PhysicalRouteStatus => SelectedPhysicalDispatchRoute is { } route
        ? $"{route.Name}: {route.Phase}" + (string.IsNullOrWhiteSpace(route.Reason) ? "" : $" ({DispatchReason(route.Reason)})")
        : "No route chosen";

    public IAsyncRelayCommand ReleasePhysicalRouteCommand => field ??= PhysicalDispatchCommand(PhysicalDispatchProtocol.ReleaseRoutePath,
        () => MayDispatchPhysical && SelectedPhysicalDispatchRoute is { CanRelease: true });

    /// <summary>The route is requested for the actual train chosen with it, or for no train.</summary>
    public IAsyncRelayCommand RequestPhysicalRouteCommand => field ??= PhysicalDispatchCommand(PhysicalDispatchProtocol.RoutePath,
        () => MayDispatchPhysical && SelectedPhysicalDispatchRoute is { CanRequest: true });

    /// <summary>
    /// Keeps points whose ControlType equals "manual" ignoring case; a null point yields a null
    /// ControlType and is dropped.
    /// </summary>
    public ImmutableArray<PhysicalDispatchTurnout?> PhysicalManualTurnouts =>
        [.. PhysicalPoints.Where(static point => string.Equals(point?.ControlType, "manual", StringComparison.OrdinalIgnoreCase))];

    public bool HasPhysicalManualTurnouts => !PhysicalManualTurnouts.IsEmpty;

    public ImmutableArray<PhysicalManualSwitchRequest> PhysicalManualSwitchRequests => PhysicalManualRequestRows;

    public PhysicalManualSwitchRequest? SelectedPhysicalManualSwitchRequest
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(PhysicalManualSwitchStatus));
                ClearPhysicalManualSwitchRequestCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string PhysicalManualSwitchStatus => SelectedPhysicalManualSwitchRequest is { } request
        ? $"Switch {request.TurnoutId} to {request.Position}: {request.State}, due {request.Deadline:HH:mm}"
        : "No directed switch work chosen";

    /// <summary>
    /// Clearing only drops the local selection, and the command is enabled only while a request is
    /// selected.
    /// </summary>
    public IRelayCommand ClearPhysicalManualSwitchRequestCommand => field ??= new RelayCommand(
        () => SelectedPhysicalManualSwitchRequest = null, () => SelectedPhysicalManualSwitchRequest is not null);

    public ImmutableArray<string> PhysicalPointPositions => ["Normal", "Reverse"];

    public string? SelectedPhysicalPointPosition { get => field; set => SetProperty(ref field, value); }

    private void NotifyPhysicalDispatchViewState()
    {
        // A new board brings new rows, and a picker whose list is replaced drops its choice: both are taken again by id.
        (Guid? route, Guid? train) = (SelectedPhysicalDispatchRoute?.RouteId, SelectedPhysicalRouteTrain?.Train?.TrainId);
        foreach (string property in new[]
                 {
                     nameof(IsPhysicalDispatchVisible), nameof(PhysicalDispatchStatus), nameof(HasPhysicalManualTimeout),
                     nameof(PhysicalManualTimeoutText), nameof(PhysicalDispatchRoutes), nameof(PhysicalRouteTrainOptions),
                     nameof(PhysicalRouteStatus), nameof(PhysicalManualTurnouts), nameof(HasPhysicalManualTurnouts),
                     nameof(PhysicalManualSwitchRequests),
                 })
        {
            OnPropertyChanged(property);
        }
        // The route is matched by RouteId in the new list. When no route was chosen, or the old
        // one is gone, FirstOrDefault yields null and the selection clears.
        SelectedPhysicalDispatchRoute = PhysicalDispatchRoutes.FirstOrDefault(row => row.RouteId == route);
        // With no prior train id, the current option is kept as it stands; otherwise it is matched
        // by TrainId in the new options, or becomes null when that train is gone.
        SelectedPhysicalRouteTrain = train is null ? SelectedPhysicalRouteTrain : PhysicalRouteTrainOptions.FirstOrDefault(row => row.Train?.TrainId == train);
        // Safety notices are raised here rather than in the loop, after the selections are set
        // again.
        OnPropertyChanged(nameof(PhysicalDispatchSafetyNotices));
        OnPropertyChanged(nameof(HasPhysicalDispatchSafetyNotices));
        // The notifications and session id come from the board and are null with no board. The
        // triage callback is passed only when the client implements IRuleNotificationClient, and
        // it is bound to the page's stop token.
        RuleNotifications.Update(physicalDispatch?.RuleNotifications, observation.RuntimeInstanceId, observation.Snapshot.UserId,
            physicalDispatch?.Control.SessionId, dispatchObserved && !IsStopping, !IsStopping && !physicalDispatchBusy,
            client is IRuleNotificationClient notifications
                ? request => notifications.TriagePhysicalRuleNotificationAsync(request, stop.Token) : null);
        // Command gates are requeried last, so they see the reselected route and train.
        RefreshPhysicalDispatchCommand.NotifyCanExecuteChanged();
        BeginPhysicalDispatchCommand.NotifyCanExecuteChanged();
        ReleasePhysicalRouteCommand.NotifyCanExecuteChanged();
        RequestPhysicalRouteCommand.NotifyCanExecuteChanged();
    }
}

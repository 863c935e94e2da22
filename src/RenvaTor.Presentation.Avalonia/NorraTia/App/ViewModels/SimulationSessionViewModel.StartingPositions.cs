using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Presentation.Placement;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>View of the authenticated account-backed simulation.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{





    /// <summary>
    /// Closes observation, cancels local waits, and waits for bounded notifications and requests.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Disposal touches bindable state and event subscriptions, so it must run on the UI
        // thread.
        Dispatcher.UIThread.VerifyAccess();
        // A second or later call returns the same stored task, so callers can await disposal any
        // number of times and the teardown runs once.
        if (disposal != null)
        {
            return new ValueTask(disposal);
        }
        // The flag is set under the notification gate so that a notification handler holding that
        // lock sees either the old state or disposed, never a half-finished teardown.
        lock (notificationGate)
        {
            disposed = true;
        }
        // Placement and block-end observation are closed, and the Changed handler is removed,
        // before cancellation. That way no new client change can start work after the lifetime
        // token fires.
        TrainPlacement?.Close();
        DetachBlockEndLocks();
        client.Changed -= OnClientChanged;
        // Cancelling first lets the local waits end promptly, so DisposeCoreAsync does not sit on
        // work that would otherwise run to completion.
        lifetime.Cancel();
        // The task is stored before it is returned, so a re-entrant call takes the early path
        // above instead of starting a second teardown.
        return new ValueTask(disposal = DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Every local task is awaited before the client is drained. A polling or command task
        // still in flight could otherwise issue a request after the drain had finished.
        await Task.WhenAll([polling, read, command, queuedStop, notification, paperworkWork, tryItWork]);
        // Recovery and paperwork draining happen only when the client implements those interfaces;
        // a client without them has nothing of that kind to drain.
        await client.DrainSimulationAsync(true);
        if (client is ISimulationRecoveryClient recovery)
        {
            await recovery.DrainSimulationRecoveryAsync();
        }
        if (client is ICrewPaperworkClient paperwork)
        {
            await paperwork.DrainCrewPaperworkAsync();
        }
        // The token source is disposed last, because the tasks awaited above may still read its
        // token until they finish.
        lifetime.Dispose();
    }

    /// <summary>Where each train stands now, an empty list until the diagram has been read.</summary>
    public ObservableCollection<SimulationStartingPositionLine> StartingPositionLines { get; } = new();

    /// <summary>The starting-position order. Disposal waits for it like any command.</summary>
    public AsyncRelayCommand PlaceStartingPositionsCommand { get; private set; } = default!;

    /// <summary>True once the server has decided an order for this layout.</summary>
    public bool HasStartingPositions => session?.StartingPositions is not null;

    /// <summary>Who is placed, who was never placed, and who to ask — the form's prose, once the rows are
    /// read.</summary>
    public string StartingPositionSummary =>
        global::RenvaTor.Presentation.Placement.StartingPositionText.Summary(session?.StartingPositions);

    /// <summary>True once state has been read and a decided order exists to apply.</summary>
    public bool CanPlaceStartingPositions =>
        Active && observed && !IsBusy
        && session is { Status: "running" or "paused" }
        && session.StartingPositions is { Rows.IsDefaultOrEmpty: false };

    private void InitializeStartingPositions()
    {
        PlaceStartingPositionsCommand = new AsyncRelayCommand(
            PlaceStartingPositionsAsync,
            () => CanPlaceStartingPositions);
    }

    /// <summary>Orders the place of every placeable train at its document starting position.</summary>
    public Task PlaceStartingPositionsAsync()
    {
        // The guard is repeated here because the method is public and can be called without going
        // through the command's CanExecute check.
        if (!CanPlaceStartingPositions)
        {
            return Task.CompletedTask;
        }
        var intent = new global::RenvaTor.Runtime.Contracts.SimulationSessionCommand(
            session.SessionId, "place-starting-positions");
        // The send receives no cancellation token, so closing the view does not abort a placement
        // the server may already be applying. Disposal waits for the command instead.
        return BeginCommand(() => client.SendSimulationCommandAsync(
                intent, CancellationToken.None), null, false);
    }

    /// <summary>Renders the server's state of every placeable train, failed rows first.</summary>
    private void ApplyStartingPositions(global::RenvaTor.Runtime.Contracts.TrainStartingPositionReport? report)
    {
        // A null report gives an empty list. Otherwise rows with status needs_review or refused
        // sort first. OrderBy is stable, so server order holds within each group. For example,
        // rows placed, refused, placed, needs_review show as refused, needs_review, placed,
        // placed.
        var lines = report == null
            ? System.Array.Empty<SimulationStartingPositionLine>()
            : report.Rows
                .OrderBy(row => row.Status is "needs_review" or "refused" ? 0 : 1)
                .Select(row =>
                {
                    var text = global::RenvaTor.Presentation.Placement.StartingPositionText.Row(row, ExplainStartingRefusal);
                    var failed = row.Status is "needs_review" or "refused";
                    return new SimulationStartingPositionLine(text, failed);
                })
                .ToArray();
        // The collection is rebuilt only when the new lines differ. A repeat of the same report
        // then raises no collection reset, so the bound list does not flicker or lose scroll
        // position on every poll.
        if (StartingPositionLines.SequenceEqual(lines))
        {
            return;
        }
        StartingPositionLines.Clear();
        foreach (var line in lines)
        {
            StartingPositionLines.Add(line);
        }
    }

    /// <summary>The words for a refusal reason a starting-position row may cite.</summary>
    private static string ExplainStartingRefusal(string reason) => reason switch
    {
        "block_occupied_by_other_train" or "simulation_train_collision_boundary" =>
            "Another train is in the way. Move it, then choose Place trains at starting positions again.",
        "simulation_train_does_not_fit" or "simulation_track_end" or "simulation_footprint_limit" =>
            "The train does not fit on the track behind its starting position. Place it from the diagram.",
        "simulation_turnout_position_required" or "simulation_turnout_alignment_required"
            or "simulation_path_alignment_required" =>
            "The track behind it runs through a turnout that is not set for it. Set the turnout, then try again.",
        "simulation_edge_length_required" =>
            "The track behind its starting position has no recorded length. Record the block lengths on the website.",
        "simulation_placement_facing_unavailable" =>
            "The simulation has no track behind the train when it faces that way in this block. Place it from the diagram.",
        _ => Explain(reason),
    };

    /// <summary>
    /// Every property derived from the session's starting positions is raised together, and the
    /// command's CanExecute is refreshed. The null check covers a call made before
    /// InitializeStartingPositions has created the command.
    /// </summary>
    private void NotifyStartingPositions()
    {
        OnPropertyChanged(nameof(HasStartingPositions));
        OnPropertyChanged(nameof(StartingPositionSummary));
        OnPropertyChanged(nameof(CanPlaceStartingPositions));
        PlaceStartingPositionsCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>Raised on the UI thread once a Try It actually put a train on the layout and named what to do next.</summary>
    public event EventHandler TryItReady;

    /// <summary>What the backend said about the first-train attempt, or the screen's own account of why it undertook none.</summary>
    public string TryItMessage => tryItMessage;

    /// <summary>True once there is something to read — and then it stays on screen until the next attempt replaces it.</summary>
    public bool HasTryItMessage => tryItMessage.Length > 0;

    /// <summary>
    /// True once a train is actually on the layout and throttle belongs to them: the report says it was placed
    /// and that train is selected.
    /// </summary>
    public bool TryItReadyToDrive =>
        tryItReport is { Status: "placed" or "already_placed" }
        && SelectedTrain?.TrainId == tryItReport.TrainId
        && HasTrains;

    /// <summary>True when a Try It attempt's outcome is still on screen and throttle does not own its failure.</summary>
    public bool ShowTryItNotice => HasTryItMessage && !TryItReadyToDrive;

    /// <summary>The running Try It attempt, or a completed one when none has been made.</summary>
    public Task TryItWork => tryItWork;

    /// <summary>
    /// Starts the simulation when it is not running, then puts its first train on track.
    /// Returns the attempt already running, if any.
    /// </summary>
    public Task TryItAsync()
    {
        // This is single-flight: while an attempt is running, callers get that same task, so a
        // double click cannot place two trains.
        Dispatcher.UIThread.VerifyAccess();
        return tryItWork.IsCompleted ? (tryItWork = TryItCoreAsync()) : tryItWork;
    }

    private async Task TryItCoreAsync()
    {
        // Disposal or departure can happen during any await below, so the check is repeated after
        // each one and the method then returns without touching the screen.
        if (disposed || departing)
        {
            return;
        }
        if (!observed)
        {
            await RefreshAsync();
        }
        if (disposed || departing)
        {
            return;
        }
        // An ended session counts as no session, so Try It starts a new one instead of commanding
        // a finished run.
        if (session is null or { Status: "ended" })
        {
            if (!CanStart)
            {
                // The message differs when a saved session needs review, because Start is blocked
                // until the operator chooses Start fresh simulation.
                SetTryIt(null, recoveryRequired
                    ? "This layout has a saved session to review before a new one starts. Review the saved state below, then choose Start fresh simulation."
                    : "The simulation cannot start yet. " + StatusText);
                return;
            }
            OperatingSession = false;
            await StartAsync();
            if (disposed || departing)
            {
                return;
            }
            // StartAsync can return without a live session. Its own message is shown when there is
            // one; otherwise a generic prompt to refresh is shown.
            if (session is not { Status: "running" or "paused" })
            {
                SetTryIt(null, message.Length == 0
                    ? "The simulation did not start. Choose Refresh status to see why."
                    : message);
                return;
            }
        }
        // The session is captured once so the command targets the SessionId that was checked, even
        // if the session field changes while the send is awaited.
        var current = session;
        if (current is not { Status: "running" or "paused" })
        {
            SetTryIt(null, "The simulation is not running. " + StatusText);
            return;
        }
        await BeginCommand(() => client.SendSimulationCommandAsync(
            new SimulationSessionCommand(current.SessionId, "place-first-train"), CancellationToken.None), null, false);
        if (disposed || departing)
        {
            return;
        }
        // The first-train report is read from the session after the command completes, on the
        // assumption that the command's result has refreshed the session.
        var report = session?.FirstTrain;
        if (report?.TrainId is { } trainId &&
            Trains.FirstOrDefault(row => row.TrainId == trainId) is { } train)
        {
            SelectedTrain = train;
            // A train already holding power or being moved keeps the operator's own state.
            if (train.Observation.RequestedStep <= 1 && train.Observation.EffectiveStep <= 1
                && train.RequestedSpeed <= 0)
            {
                train.RequestedSpeed = TryItRequestedSpeed;
                train.RequestedForward = true;
            }
        }
        // The report's own message wins. Without one, the command's message is used, and when that
        // is empty a generic prompt to refresh is shown.
        SetTryIt(report, report?.Message ??
            (message.Length == 0 ? "No train could be placed. Choose Refresh status to see why." : message));
        // The event fires only for a placed or already-placed train that is now selected, so
        // listeners can hand focus to the throttle.
        if (TryItReadyToDrive)
        {
            TryItReady?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Passing a null report clears any earlier readiness, so TryItReadyToDrive turns false
    /// whenever a new failure message is set.
    /// </summary>
    private void SetTryIt(SimulationFirstTrainReport report, string text)
    {
        tryItReport = report;
        tryItMessage = text;
        NotifyTryIt();
    }

    private void NotifyTryIt()
    {
        OnPropertyChanged(nameof(TryItMessage));
        OnPropertyChanged(nameof(HasTryItMessage));
        OnPropertyChanged(nameof(TryItReadyToDrive));
        OnPropertyChanged(nameof(ShowTryItNotice));
    }

    /// <summary>Positive millimeters of simulated clear view.</summary>
    public decimal? SimulatedVisibleDistance
    {
        get => simulatedVisibleDistance;
        set
        {
            // Dependent state is refreshed only when the value actually changed, which avoids
            // redundant CanExecute churn while the operator types.
            if (SetProperty(ref simulatedVisibleDistance, value))
            {
                NotifyRestricted();
            }
        }
    }

    /// <summary>Permits only a locally valid, non-busy report while the selected layout's work is open.</summary>
    public bool CanSetSimulatedVisibility => Active && observed && !IsBusy
        && SelectedTrain?.Observation is
        {
            // EdgeId must be set so the train is on track. Both steps at or below 1 treat it as
            // stationary. The distance must lie in (0, 1,000,000] mm, that is up to 1 km; 0 or a
            // negative value disables the command.
            EdgeId: not null,
            RequestedStep: <= 1,
            EffectiveStep: <= 1
        }
        && SimulatedVisibleDistance is { } distance
        && distance > 0m
        && distance <= 1_000_000m
        && CanDriveEngineerTrain(SelectedTrain.TrainId);

    /// <summary>Permits withdrawal only for a known, retained stationary report.</summary>
    public bool CanRevokeSimulatedVisibility => Active && observed && !IsBusy
        && SelectedTrain?.Observation is
        {
            // Withdrawal also requires a recorded distance on the observation, so there is never a
            // revoke with nothing to withdraw.
            EdgeId: not null,
            RequestedStep: <= 1,
            EffectiveStep: <= 1,
            SimulatedVisibleDistanceMm: not null
        }
        && CanDriveEngineerTrain(SelectedTrain.TrainId);

    /// <summary>Accounting observation text, or an explicit clear absence.</summary>
    public string SimulatedVisibilityText
    {
        get
        {
            // A missing distance is shown as unknown, never as zero, because zero would read as a
            // real clear-view value.
            if (SelectedTrain?.Observation.SimulatedVisibleDistanceMm is not { } visible)
            {
                return "Simulated clear view is unknown. Stop the train and enter a distance before restricted movement.";
            }
            // Format "0" rounds to whole millimeters in the user's culture. For example, 1234.4 is
            // shown as "1234" and 1234.6 as "1235".
            return "Simulated clear view remaining: " +
                visible.ToString("0", CultureInfo.CurrentCulture) +
                " mm. This is an operator scenario setting, not a sensor observation.";
        }
    }

    /// <summary>Restricted movement rows for the selected train, with any missing obligations explained.</summary>
    public string RestrictedMovementText =>
        SelectedTrain?.Observation.RestrictedMovements is not { IsDefaultOrEmpty: false } rows
            ? ""
            : string.Join("\n", rows.Select(row =>
                row.Phase + ": " +
                string.Join("; ", row.Sources) +
                (row.StopEvidenceKind == "historical-simulation-stop"
                    ? "\nCompleted stop retained from the saved simulation. Fresh visibility is required."
                    : "") +
                (row.MissingObligations.IsEmpty
                    ? ""
                    : "\n" + string.Join("; ", row.MissingObligations.Select(Explain)))));

    /// <summary>Submits a distinct local observation message. It never changes speed or physics locally.</summary>
    public AsyncRelayCommand SetSimulatedVisibilityCommand { get; private set; } = default!;

    /// <summary>Withdraws only the selected train's current observation in the active episode.</summary>
    public AsyncRelayCommand RevokeSimulatedVisibilityCommand { get; private set; } = default!;

    private void InitializeRestricted()
    {
        // Both commands go through the same sender; the flag chooses withdrawal (true) or a new
        // report (false).
        SetSimulatedVisibilityCommand = new AsyncRelayCommand(() => SendSimulatedVisibility(false), () => CanSetSimulatedVisibility);
        RevokeSimulatedVisibilityCommand = new AsyncRelayCommand(() => SendSimulatedVisibility(true), () => CanRevokeSimulatedVisibility);
    }
}

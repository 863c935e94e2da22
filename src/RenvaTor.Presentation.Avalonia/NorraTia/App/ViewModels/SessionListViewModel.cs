using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Signals that a session list item should be resumed into a dashboard.</summary>
public sealed class SessionResumedEventArgs(
    Guid gameplaySessionId,
    Guid opsSessionId,
    Guid layoutId,
    string layoutName,
    SessionStartOptions? startOptions = null,
    bool awaitsOpsResume = false,
    Domain.Enums.RenvaTor.SessionRichness? richness = null) : EventArgs
{
    public Guid GameplaySessionId { get; } = gameplaySessionId;
    public Guid OpsSessionId { get; } = opsSessionId;
    public Guid LayoutId { get; } = layoutId;
    public string LayoutName { get; } = layoutName;

    /// <summary>A paused half-opened quick session's options, so resuming it goes
    /// into Quick check rather than the station gate.</summary>
    public SessionStartOptions? StartOptions { get; } = startOptions;

    /// <summary>
    /// True only for a paused Full session after both halves are back. The UI
    /// confirms the host's ops_session_start before showing a connected dashboard;
    /// while it is false the tab remains an authenticated setup canvas.
    /// </summary>
    public bool AwaitsOpsResume { get; } = awaitsOpsResume;

    /// <summary>The tab's richness, so resuming rebuilds the same workflow.</summary>
    public Domain.Enums.RenvaTor.SessionRichness? Richness { get; } = richness;
}

/// <summary>
/// "Resume existing session…" — the layout-agnostic picker: lists the
/// operating-session headers this workstation can resume and, on Resume, raises
/// <see cref="SessionResumed"/> with the resumed session's ids and layout name.
/// </summary>
public sealed partial class SessionListViewModel : ViewModelBase
{
    internal const string StepResuming = "Resuming the session.";

    private readonly ISessionCatalog? _catalog;
    private readonly ILayoutCatalog? _layoutCatalog;
    private readonly IBriefcaseRoundTripCoordinator? _briefcaseSync;

    public event EventHandler<SessionResumedEventArgs>? SessionResumed;

    /// <summary>Design-time / test convenience: a panel with no catalog.</summary>
    public SessionListViewModel()
        : this(null)
    {
    }

    public SessionListViewModel(ISessionCatalog? catalog, ILayoutCatalog? layoutCatalog = null,
        IBriefcaseRoundTripCoordinator? briefcaseSync = null)
    {
        _catalog = catalog;
        _layoutCatalog = layoutCatalog;
        _briefcaseSync = briefcaseSync;
        // The load starts here and is never awaited in the constructor. LoadAsync catches catalog
        // failures itself, so a failed load shows up in Status while Ready still completes
        // normally.
        Ready = LoadAsync();
    }

    public ObservableCollection<SessionListItem> Sessions { get; } = [];

    /// <summary>Completes after the tab-open load finishes, so the host can wait before resuming.</summary>
    public Task Ready { get; }

    [ObservableProperty]
    private string _status = "Loading sessions…";

    public bool IsEmpty => Sessions.Count == 0;

    /// <summary>The session an End decision is pending for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEndPending), nameof(EndPrompt))]
    private SessionListItem? _pendingEnd;

    public bool IsEndPending => PendingEnd is not null;

    public string EndPrompt => PendingEnd is { } session
        ? SessionEndConfirmation.Prompt(session.Name, session.StatusLabel, session.ParticipantCount, holder: "")
        : string.Empty;

    /// <summary>Loads the this-station session headers into <see cref="Sessions"/>.</summary>
    private async Task LoadAsync()
    {
        // With no catalog, Ready completes immediately and the list stays empty.
        if (_catalog is null)
        {
            Status = "No session catalog.";
            return;
        }

        try
        {
            var sessions = await _catalog.GetActiveSessionsAsync();
            var layoutNames = await ResolveLayoutNamesAsync(sessions);
            // A session header may arrive without a layout name; resolve the
            // human-readable name through the layout catalog instead.
            foreach (var session in sessions)
            {
                // A header's own non-blank name always wins. A resolved name is used only when the
                // header's name is blank and the layout id was found.
                Sessions.Add(!string.IsNullOrWhiteSpace(session.LayoutName)
                        || !layoutNames.TryGetValue(session.LayoutId, out var layoutName)
                    ? session
                    : session with { LayoutName = layoutName });
            }
            // IsEmpty is computed from the collection and raises no change of its own, so it must
            // be announced after the rows are added.
            OnPropertyChanged(nameof(IsEmpty));
            Status = Sessions.Count > 0
                ? $"{Sessions.Count} resumable session(s)."
                : "No sessions to resume — start a new one from the menu.";
        }
        catch (Exception ex)
        {
            Status = $"Couldn't load sessions ({ex.GetType().Name}). Reconnect and try again.";
        }
    }

    private async Task<IReadOnlyDictionary<Guid, string>> ResolveLayoutNamesAsync(
        IReadOnlyList<SessionListItem> sessions)
    {
        // Skip the layout lookup when there is no layout catalog or every header already has a
        // name. An empty map leaves every header unchanged.
        if (_layoutCatalog is null || sessions.All(static session => !string.IsNullOrWhiteSpace(session.LayoutName)))
            return new Dictionary<Guid, string>();

        try
        {
            // GroupBy keeps a duplicate layout id from making ToDictionary throw. The first name
            // listed for that id wins.
            return (await _layoutCatalog.GetLayoutsAsync())
                .GroupBy(static layout => layout.Id)
                .ToDictionary(static group => group.Key, static group => group.First().Name);
        }
        catch
        {
            // A failed layout lookup doesn't fail the whole load. The sessions are still listed,
            // keeping whatever layout name their headers carried.
            return new Dictionary<Guid, string>();
        }
    }

    [RelayCommand]
    private async Task ResumeAsync(SessionListItem? session)
    {
        // A null row from the command parameter is ignored with no status change.
        if (session is null) return;
        if (_catalog is null)
        {
            Status = "No session catalog — this session can't be resumed here.";
            return;
        }
        // A pending briefcase ceremony owns the single persisted connection binding
        // and a restored workstation may have no fresh session socket. Do not race
        // its local completion contract by loading operating-session state.
        if (_briefcaseSync?.BlocksSessionStart == true)
        {
            Status = "Finish the pending briefcase synchronization before resuming an operating session.";
            return;
        }
        // This tests the exact display label "Paused", so a change to that label's text changes
        // which message is shown.
        Status = session.StatusLabel == "Paused"
            ? "Preparing the paused session. RenvaTor takes the host authority, then runs the engine's resume step."
            : StepResuming; // optimistic: the step sink refines it.
        StartSessionResult result;
        try
        {
            // This panel calls the catalog amid the dashboard reshuffle, so never
            // let a throw escape an async command (it would be an unobserved task
            // exception).
            result = await _catalog.ResumeSessionAsync(session.Id);
        }
        catch (Exception ex)
        {
            Status = $"Couldn't resume the session ({ex.GetType().Name}). Reconnect and try again.";
            return;
        }
        if (!result.Success)
        {
            // Describe may return null. Then fall back to the raw error text, then to a generic
            // message.
            Status = SessionFailureText.Describe(result.Error, SidecarCallKind.Committing)
                ?? result.Error ?? "Couldn't resume the session.";
            return;
        }
        // Pass the layout's NAME so the resumed dashboard can load it into this
        // workstation's selectable layout library.
        SessionResumed?.Invoke(this, new SessionResumedEventArgs(
            session.Id, result.OpsSessionId ?? Guid.Empty, result.LayoutId, session.LayoutName,
            session.StartOptions, result.AwaitsOpsResume, session.Richness));
    }

    // ---- End session: a safe action → an explicit confirm step, then a truthful outcome ----

    /// <summary>Opens the explicit End confirm step for an end-eligible row. The
    /// row's own offers_end metadata decides whether End is available at all.</summary>
    [RelayCommand]
    private void BeginEnd(SessionListItem? session)
    {
        if (session is null) return;
        if (session.OffersEnd != true)
        {
            // Defensive: the row should never offer End the engine did not advertise.
            PendingEnd = null;
            Status = "This station was not told it may end that session (session_end_not_offered). Refresh the list and try again.";
            return;
        }
        PendingEnd = session;
    }

    /// <summary>Backs out of the End confirm step without doing anything.</summary>
    [RelayCommand]
    private void CancelEnd()
    {
        // Cancelling with nothing pending leaves the current status untouched.
        if (PendingEnd is null) return;
        PendingEnd = null;
        Status = "Nothing was ended.";
    }

    /// <summary>Sends the confirmed End to the session's host and states the outcome.</summary>
    [RelayCommand]
    private async Task ConfirmEndAsync()
    {
        var session = PendingEnd;
        if (session is null) return;
        if (_catalog is null)
        {
            // Close the prompt even though nothing can be sent, so it doesn't stay open.
            PendingEnd = null;
            Status = "No session catalog — this session can't be ended here.";
            return;
        }

        // Clear the pending row before awaiting. The prompt then closes at once, and a repeated
        // confirm finds nothing pending and sends no second End.
        PendingEnd = null;
        Status = $"Ending {session.Name}…";
        SessionEndResult result;
        try
        {
            // Guard against the unexpected so the command never faults the dispatcher.
            result = await _catalog.EndAsync(session.Id);
        }
        catch (Exception ex)
        {
            Status = $"Couldn't end the session ({ex.GetType().Name}). Reconnect and try again.";
            return;
        }

        if (!result.Success)
        {
            Status = result.Error ?? "Couldn't end the session.";
            return;
        }

        // The row is removed only after a successful End. On a failure or an exception it stays
        // listed so the user can retry.
        Sessions.Remove(session);
        // Removing a row doesn't notify IsEmpty, so announce it here.
        OnPropertyChanged(nameof(IsEmpty));
        Status = SessionEndConfirmation.Notice(session.Name, result);
    }
}

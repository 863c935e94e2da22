using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What the open diagram's one place has to say about the live session
/// on its layout, and the guarded action that puts it to an end.
///
/// Ending a session is a two-step commitment: the normal state is a
/// single end option, and it arms into a named confirmation whose
/// Cancel returns to the option without acting. The session's own name
/// is in the confirmation, so ending a real train is never a misclick
/// away.
///
/// After a confirmed end the session is read again, so the diagram
/// never guesses whether it is still held.
/// </summary>
public sealed partial class LayoutSessionLockViewModel : ViewModelBase
{
    private readonly ILayoutSessionLock source;
    /// <summary>
    /// The view starts unlocked for the empty layout until the first refresh applies.
    /// </summary>
    private LayoutSessionLockState state = LayoutSessionLockState.Unlocked(Guid.Empty);
    private int generation;

    public LayoutSessionLockViewModel(ILayoutSessionLock source)
    {
        this.source = source ??
            throw new ArgumentNullException(nameof(source));

        // Collapsing never leaves an end confirmation waiting on a
        // notice that has been hidden away.
        Fold.PropertyChanged += (_, args) =>
        {
            // This only reacts to collapsing. Expanding again does not re-arm, so the user must
            // choose the end option afresh.
            if (args.PropertyName == nameof(SessionNoticeFold.IsCollapsed) && Fold.IsCollapsed)
            {
                IsEndArmed = false;
            }
        };
    }

    /// <summary>Raised when the read state actually changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The refresh currently in flight (tests and callers
    /// that must know it has landed).</summary>
    public Task LastRefresh { get; private set; }

    /// <summary>The confirmed end currently in flight (tests and
    /// callers that must know it has landed).</summary>
    public Task LastEnd { get; private set; }

    /// <summary>The layout currently being read.</summary>
    public Guid LayoutId => state.LayoutId;

    /// <summary>True while something holds the diagram — this
    /// computer's own train or one running elsewhere.</summary>
    public bool IsLocked => state.IsLocked;

    /// <summary>The one sentence describing the session on this
    /// layout.</summary>
    public string Sentence => state.Sentence ?? string.Empty;

    /// <summary>True when the diagram is locked and the session can be
    /// ended from here.</summary>
    public bool CanEnd => state.IsLocked && state.CanEnd;

    /// <summary>Where ending belongs when it cannot happen from this
    /// computer, given as an instruction rather than an absent control.
    /// Null wherever the end control is usable.</summary>
    public string? EndElsewhere =>
        state.IsLocked && !state.CanEnd
            ? "Ask the person running it, or an organization Owner or Admin, to end it on the NorraTia website."
            : null;

    /// <summary>True while the diagram is locked but not endable from
    /// here: the banner then carries the instruction rather than
    /// promising an end button it will not show.</summary>
    public bool ShowsEndElsewhere => EndElsewhere is not null;

    /// <summary>The armed confirmation's whole truth, naming the
    /// session by the name it carries.</summary>
    public string ConfirmPrompt =>
        (string.IsNullOrWhiteSpace(state.SessionName)
            ? "End the session on this layout?"
            : "End " + state.SessionName.Trim() + "?") +
        (state.IsThisComputer
            ? " It is running on this computer."
            : string.Empty) +
        " Ending it revokes the live authority wherever it is held, " +
        "stops the throttles on it through the safety path, and tells " +
        "everyone connected. The session is recorded as ended, never " +
        "deleted.";

    /// <summary>True when the one end option is shown (the armed
    /// confirmation replaces it).</summary>
    public bool ShowsEndAction => CanEnd && !IsEndArmed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BeginEndCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmEndCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckAgainCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEndAction))]
    private bool _isEndArmed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    /// <summary>True while the diagram's single calm notice carries a
    /// settled answer, so an empty notice is not a dead box.</summary>
    public bool HasNotice => !string.IsNullOrWhiteSpace(Notice);

    /// <summary>Whether the session notice is shown minimized or
    /// expanded.</summary>
    public SessionNoticeFold Fold { get; } = new();

    /// <summary>Reread the layout's session. A newer refresh orphans
    /// the answer of an older one. A failed read leaves an honest shape
    /// rather than guessing; a cancelled read changes nothing.</summary>
    public Task RefreshAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // The generation is taken before the read starts, so the order of the calls, not the order
        // the answers arrive in, decides which answer wins.
        var task = ReadAsync(
            layoutId,
            Interlocked.Increment(ref generation),
            cancellationToken);
        LastRefresh = task;
        return task;
    }

    private async Task ReadAsync(
        Guid layoutId,
        int mine,
        CancellationToken cancellationToken)
    {
        // An empty layout id is never sent to the source. It still goes through Apply with its
        // generation, so it supersedes any older read still in flight.
        if (layoutId == Guid.Empty)
        {
            Apply(LayoutSessionLockState.Unlocked(layoutId), mine);
            return;
        }

        LayoutSessionLockState read;
        try
        {
            read = await source.ReadAsync(layoutId, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled read leaves the state and the generation untouched. An older read that
            // is still pending can then still be superseded only by a newer refresh.
            return;
        }
        catch (Exception)
        {
            // A read that fails answers honestly: unlocked unless this
            // exact layout is already shown held. A hold belongs to a
            // layout, never to the whole shell.
            read = state.LayoutId == layoutId
                ? state
                : LayoutSessionLockState.Unlocked(layoutId);
        }

        Apply(read, mine);
    }

    private void Apply(LayoutSessionLockState read, int mine)
    {
        // Each refresh takes a fresh generation number, and a read whose number is no longer the
        // latest is dropped here. Without this, a slow answer for a layout the user has already
        // left could overwrite the answer for the current one. Example: refreshes 3 and 4 are in
        // flight, and 3 lands last; it is ignored because generation is already 4.
        if (mine != Volatile.Read(ref generation))
        {
            return; // a newer read owns the diagram
        }

        // Changed is compared before state is replaced, so the event fires only when the read
        // differs from what is already shown. Property notifications below are raised regardless.
        var changed = read != state;
        state = read;
        // An unlocked layout has nothing to end, so any armed confirmation is dropped rather than
        // left pointing at a session that is gone.
        if (!read.IsLocked)
        {
            IsEndArmed = false;
        }

        // The fold is tracked against the whole state, so any difference in the read (a new
        // session, a new sentence) reopens a collapsed notice.
        Fold.Track(read);

        OnPropertyChanged(nameof(LayoutId));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(Sentence));
        OnPropertyChanged(nameof(CanEnd));
        OnPropertyChanged(nameof(EndElsewhere));
        OnPropertyChanged(nameof(ShowsEndElsewhere));
        OnPropertyChanged(nameof(ShowsEndAction));
        OnPropertyChanged(nameof(ConfirmPrompt));

        BeginEndCommand.NotifyCanExecuteChanged();
        ConfirmEndCommand.NotifyCanExecuteChanged();

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool CanBeginEnd() => CanEnd && !IsBusy;

    /// <summary>Arms the confirmation; nothing is ended.</summary>
    [RelayCommand(CanExecute = nameof(CanBeginEnd))]
    private void BeginEnd()
    {
        // Clearing the notice on arming keeps an earlier "Nothing was ended." or end result from
        // sitting beside a live confirmation.
        Notice = null; // the box has one meaning at a time
        IsEndArmed = true;
    }

    /// <summary>Backs out of the confirmation; nothing was ended.</summary>
    [RelayCommand]
    private void CancelEnd()
    {
        // Cancel is not guarded by CanExecute, so it returns early when not armed, to avoid
        // claiming nothing was ended when nothing was offered.
        if (!IsEndArmed)
        {
            return;
        }

        IsEndArmed = false;
        Notice = "Nothing was ended.";
    }

    /// <summary>Ends the session. A refused or failed end is said
    /// exactly as it stands, and the session is re-asked afterwards so
    /// the diagram never guesses.</summary>
    [RelayCommand(CanExecute = nameof(CanBeginEnd))]
    private Task ConfirmEnd()
    {
        var task = EndAsync();
        LastEnd = task;
        return task;
    }

    private async Task EndAsync()
    {
        // The command can be invoked without arming first, or after the lock has gone. In that
        // case it only disarms and ends nothing.
        if (!IsEndArmed || !CanEnd)
        {
            IsEndArmed = false;
            return;
        }

        IsEndArmed = false;
        IsBusy = true;
        // The layout id and session id are captured before the awaits, because the refresh below
        // replaces state.
        var layoutId = state.LayoutId;
        try
        {
            var endedSessionId = state.SessionId;
            // Whatever the end does, its worst case is one honest
            // sentence shown in the diagram — an end that throws can
            // never leave the confirmation dead.
            LayoutSessionEndOutcome ended;
            try
            {
                // EndAsync receives the whole state rather than an id, so the end acts on the
                // session as it was last read.
                ended = await source.EndAsync(state).ConfigureAwait(true);
            }
            catch (Exception)
            {
                ended = new LayoutSessionEndOutcome(
                    false,
                    "The session could not be ended. Check again to see " +
                    "whether it is still running.",
                    null);
            }

            // On success a missing notice falls back to a default sentence. On failure Error is
            // shown as given, and may be null, which leaves HasNotice false.
            Notice = ended.Success
                ? ended.Notice ?? "The session was ended."
                : ended.Error;

            // The refresh runs to completion inside the busy window, so CheckAgain and BeginEnd
            // stay disabled until the new answer is applied.
            await RefreshAsync(layoutId).ConfigureAwait(true);

            // Never claim the lock is gone while it still stands: say
            // which session was ended and what still holds the diagram
            // if anything does.
            if (ended.Success
                && state.IsLocked
                && state.LayoutId == layoutId)
            {
                // Comparing session ids tells a stale listing of the ended session apart from a
                // different session that now holds the layout. A null SessionId counts as "another
                // session".
                Notice += state.SessionId is Guid id
                    && id == endedSessionId
                    ? " The website still lists it as running on this " +
                      "layout, so the diagram stays locked. Choose " +
                      "Check again in a moment."
                    : " Another session is still running on this layout, " +
                      "so the diagram stays locked.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Looks again without ending anything.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckAgain))]
    private async Task CheckAgain()
    {
        IsBusy = true;
        try
        {
            // The old notice is cleared before looking again, so a stale end result cannot outlive
            // the fresh read.
            Notice = null;
            await RefreshAsync(state.LayoutId).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCheckAgain() => !IsBusy;
}

/// <summary>
/// Decides whether the session notice is shown minimized or expanded.
/// The user's choice holds while the tracked state stays the same; a
/// new state starts from the expanded default.
/// </summary>
public sealed partial class SessionNoticeFold : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanded))]
    private bool _isCollapsed;

    public bool IsExpanded => !IsCollapsed;

    private object? shownFor;

    /// <summary>Minimizes the notice. Nothing else changes: no session
    /// is ended.</summary>
    [RelayCommand]
    private void Collapse() => IsCollapsed = true;

    /// <summary>Shows the session notice expanded.</summary>
    [RelayCommand]
    private void Expand() => IsCollapsed = false;

    /// <summary>Ties the fold to the state being shown: a different
    /// state starts expanded; the same state keeps the user's choice.</summary>
    public void Track(object state)
    {
        // Equals uses the state's own equality, so an equal state read again keeps the user's
        // collapse choice.
        if (Equals(state, shownFor))
        {
            return;
        }

        shownFor = state;
        IsCollapsed = false;
    }
}

/*
 * Keeps a filtered, selectable list of rule notification occurrences from a snapshot and lets the
 * current actor acknowledge or dismiss the selected one. Update takes in snapshots and identity,
 * resets state when the context changes, and marks data stale when it belongs elsewhere or goes
 * backwards. RebuildFilters and then RebuildRows derive the filter lists and Rows from the
 * snapshot. TriageAsync sends a request and applies the returned snapshot only if no reset
 * happened meanwhile. Property notifications go through Announce, which caches the last raised
 * values so that unchanged properties are not raised again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Record equality compares Occurrence and Response, so Replace treats a rebuilt row with the same
/// values as unchanged.
/// </summary>
public sealed record RuleNotificationChoice(RuleNotificationOccurrence Occurrence, string Response)
{
    public string Title => RuleNotificationText.Summary(Occurrence);
    public string Details => RuleNotificationText.Details(Occurrence) + "\n" + Response;
}

public sealed class RuleNotificationPanelViewModel : ObservableObject
{
    private RuleNotificationSnapshot? snapshot;
    /// <summary>
    /// Last raised value per property name; Announce reads it and OnPropertyChanged writes it.
    /// </summary>
    private readonly Dictionary<string, object?> announced = new(StringComparer.Ordinal);
    private Guid? runtimeId, actorId, sessionId;
    /// <summary>
    /// Bumped on every context reset; TriageAsync compares a captured copy to discard replies that
    /// arrive after a reset.
    /// </summary>
    private long generation;
    /// <summary>
    /// When fresh is false the snapshot is still shown, but Status reports it as stale and
    /// CanTriage is false.
    /// </summary>
    private bool fresh, enabled, busy;
    private string message = "";
    public ObservableCollection<RuleNotificationChoice> Rows { get; } = [];
    private bool includeDismissed;
    public RuleNotificationChoice? Selected
    {
        get => selected;
        // Notify(false) re-raises Details and CanTriage, which depend on the selection.
        set { if (SetProperty(ref selected, value)) Notify(false); }
    }
    public RuleNotificationFilter? SourceFilter
    {
        get => sourceFilter;
        set { if (SetProperty(ref sourceFilter, value)) RebuildRows(); }
    }
    public RuleNotificationFilter? SeverityFilter
    {
        get => severityFilter;
        set { if (SetProperty(ref severityFilter, value)) RebuildRows(); }
    }
    public bool IncludeDismissed
    {
        get => includeDismissed;
        set { if (SetProperty(ref includeDismissed, value)) RebuildRows(); }
    }
    public ObservableCollection<RuleNotificationFilter> Sources { get; } = [];
    public ObservableCollection<RuleNotificationFilter> Severities { get; } = [];
    private RuleNotificationChoice? selected;
    private RuleNotificationFilter? sourceFilter, severityFilter;
    public long ExportGeneration => generation;
    private Func<RuleNotificationTriageRequest, Task<RuleNotificationTriageResult>>? send;
    public string Status => fresh
        ? (snapshot is null
            ? "This session has not supplied rule messages."
            : $"{snapshot.Occurrences.Count(row => row.Status == "active")} active; {snapshot.Occurrences.Count(row => row.Status == "unevaluable")} unavailable. " +
              $"Showing {Rows.Count} of {snapshot.Occurrences.Length} retained messages." +
              (snapshot.HistoryGap ? " History is incomplete; inspect the retained conditions." : "") +
              (snapshot.EvaluationReason is null ? "" : " Evaluation unavailable: " + snapshot.EvaluationReason + "."))
        : "Message observations are stale. Refresh the session before responding.";
    public string Message => message;
    public string Details => Selected?.Details ?? "Choose a message to inspect its source and evidence.";
    public bool HasMessages => Rows.Count > 0;
    public bool HasSnapshot => snapshot is not null;
    public string ActiveConditions => snapshot is null ? "" : string.Join("\n",
        snapshot.Occurrences.Where(row => row.Status is "active" or "unevaluable").Select(RuleNotificationText.Summary));
    public bool HasActiveConditions => snapshot?.Occurrences.Any(row => row.Status is "active" or "unevaluable") == true;
    public string SavedStatus => snapshot is null ? "" :
        $"Current revision {snapshot.Revision}; locally saved through {snapshot.SavedRevision}. Observation {snapshot.ObservationVersion}; saved through {snapshot.SavedObservationVersion}." +
        (snapshot.PersistenceReason is null ? "" : " Recent observations are awaiting a successful save.");
    /// <summary>
    /// A selection that current filters have removed from Rows cannot be triaged.
    /// </summary>
    public bool CanTriage => fresh && enabled && !busy && send is not null && actorId is not null &&
        snapshot?.Revision > 0 && Selected is not null && Rows.Contains(Selected);
    public AsyncRelayCommand AcknowledgeCommand { get; }
    public AsyncRelayCommand DismissCommand { get; }

    public RuleNotificationPanelViewModel()
    {
        AcknowledgeCommand = new(() => TriageAsync("acknowledge"), () => CanTriage);
        DismissCommand = new(() => TriageAsync("dismiss"), () => CanTriage);
    }

    public void Update(RuleNotificationSnapshot? next, Guid? runtime, Guid? actor, Guid? session, bool isFresh,
        bool canRespond, Func<RuleNotificationTriageRequest, Task<RuleNotificationTriageResult>>? sender)
    {
        Dispatcher.UIThread.VerifyAccess();
        // When next is null, only runtime, actor and session are compared. The reset writes fields
        // directly, not through the setters, so no RebuildRows runs mid-update.
        if (runtime != runtimeId || actor != actorId || session != sessionId ||
            next is not null && snapshot is not null &&
            (next.MountId != snapshot.MountId || next.OrganizationId != snapshot.OrganizationId || next.LayoutId != snapshot.LayoutId))
        {
            generation++;
            snapshot = null;
            selected = null;
            sourceFilter = null;
            severityFilter = null;
            includeDismissed = false;
            message = "";
            busy = false;
        }
        runtimeId = runtime; actorId = actor; sessionId = session;
        send = sender; enabled = canRespond;
        // The caller's flag is not enough: the snapshot must also carry this session and pass
        // ForActor for the actor.
        fresh = isFresh && (next is null || (next.SessionId == session && RuleNotificationValidation.ForActor(next, actor)));
        if (fresh && next is not null)
        {
            // If any of the four counters goes backwards, the older snapshot is kept and marked
            // stale. For example, held Revision 5 and incoming Revision 4 leaves Revision 5 shown
            // with fresh false.
            if (snapshot is not null && (next.Revision < snapshot.Revision || next.ObservationVersion < snapshot.ObservationVersion ||
                next.SavedRevision < snapshot.SavedRevision || next.SavedObservationVersion < snapshot.SavedObservationVersion))
            {
                fresh = false;
            }
            else snapshot = next;
        }
        else if (fresh && next is null) snapshot = null;
        // Filters come first because RebuildRows filters by the sourceFilter and severityFilter
        // that RebuildFilters restores.
        RebuildFilters();
        RebuildRows();
    }

    /// <summary>
    /// Exports only what Rows holds, so the active filters and the dismissed setting shape the
    /// text.
    /// </summary>
    public string ExportDisplayedHistory() =>
        $"RenvaTor rule message history\nSession {sessionId?.ToString("D") ?? "unavailable"}\n" +
        $"{Status}\n{SavedStatus}\nRule/source filter: {SourceFilter?.Label ?? "All sources"}; " +
        $"severity filter: {SeverityFilter?.Label ?? "All severities"}; include dismissed: {IncludeDismissed}.\n\n" +
        string.Join("\n\n", Rows.Select(row => row.Details));
    public void ReportExport(string text) { message = text; OnPropertyChanged(nameof(Message)); }
    private async Task TriageAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Checks again because the command may run after state has changed since CanExecute.
        if (!CanTriage || snapshot is not { } current || Selected is not { } choice || send is not { } sender) return;
        var intent = new RuleNotificationTriageRequest(current.MountId, current.OrganizationId, current.LayoutId,
            current.SessionId, current.Revision, choice.Occurrence.Id, action);
        // Captured before the await, since Update may change generation and actorId while the
        // request is pending.
        var epoch = generation; var actor = actorId;
        busy = true; message = "Waiting for a saved response."; Notify();
        RuleNotificationTriageResult result;
        try { result = await sender(intent); }
        catch { result = new(false, null, null, "account_outcome_uncertain"); }
        // A reset during the await drops the result; Update has already cleared busy.
        if (epoch != generation) return;
        busy = false;
        // A reply that does not match the intent and captured actor is handled as an invalid
        // payload.
        if (!RuleNotificationValidation.Matches(result, intent, actor))
            result = new(false, null, null, "account_payload_invalid");
        if (result.Success && result.Notifications is { } next)
        {
            // A returned snapshot replaces the held one only if its revision is higher, or equal
            // with an observation version not lower. Otherwise the held one stays, but the success
            // message is still shown.
            if (snapshot is null || next.Revision > snapshot.Revision ||
                (next.Revision == snapshot.Revision && next.ObservationVersion >= snapshot.ObservationVersion))
                snapshot = next;
            message = action == "acknowledge"
                ? "Your acknowledgement was saved locally. Active conditions remain in force."
                : "Dismissed from your default history view. Active conditions remain visible above.";
            RebuildFilters();
            RebuildRows();
        }
        else
        {
            // Any failure marks data stale, which disables triage until Update supplies a fresh
            // snapshot.
            fresh = false;
            message = RuleNotificationText.Explain(result.ErrorMessage);
            Notify();
        }
    }
    private void RebuildFilters()
    {
        // Keys are kept so the chosen filters survive the rebuild. A key that no longer exists
        // falls back to the leading "All" entry.
        var sourceKey = sourceFilter?.Key;
        var severityKey = severityFilter?.Key;
        var sourceChoices = new List<RuleNotificationFilter> { new(null, "All sources") };
        var severityChoices = new List<RuleNotificationFilter> { new(null, "All severities") };
        if (snapshot is not null)
        {
            // DistinctBy keeps the first occurrence per source key; the label comes from that
            // occurrence.
            foreach (var source in snapshot.Occurrences.DistinctBy(SourceKey).OrderBy(row => row.RuleNumber, StringComparer.Ordinal))
                sourceChoices.Add(new(SourceKey(source), $"{source.RuleNumber}: {source.Name}"));
            foreach (var severity in snapshot.Occurrences.Select(row => row.Severity).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
                severityChoices.Add(new(severity is null ? "unspecified:" : "authored:" + severity, severity ?? "Unspecified"));
        }
        // Non-short-circuit | so both lists are always replaced when needed.
        var changed = Replace(Sources, sourceChoices) | Replace(Severities, severityChoices);
        sourceFilter = Sources.FirstOrDefault(row => row.Key == sourceKey) ?? Sources[0];
        severityFilter = Severities.FirstOrDefault(row => row.Key == severityKey) ?? Severities[0];
        // When either list was replaced, both filter properties are raised even if their cached
        // values are equal.
        Announce(nameof(SourceFilter), changed); Announce(nameof(SeverityFilter), changed);
        Announce(nameof(IncludeDismissed));
    }
    private void RebuildRows()
    {
        var id = Selected?.Occurrence.Id;
        var rows = new List<RuleNotificationChoice>();
        if (snapshot is not null)
        {
            // Newest first by Sequence.
            foreach (var row in snapshot.Occurrences.OrderByDescending(row => row.Sequence))
            {
                // Only this actor's own triage entries count. Any dismiss among them hides the row
                // unless dismissed rows are included, whatever entries come after it.
                var own = snapshot.Triage.Where(item => item.OccurrenceId == row.Id && item.OperatorId == actorId)
                    .OrderBy(item => item.Sequence).ToArray();
                if (!includeDismissed && own.Any(item => item.Action == "dismiss")) continue;
                // A null Key is the "All" choice and filters nothing.
                if (sourceFilter?.Key is not null and var sourceKey && sourceKey != SourceKey(row)) continue;
                if (severityFilter?.Key is { } severityKey && severityKey != (row.Severity is null ? "unspecified:" : "authored:" + row.Severity)) continue;
                // "Saved locally" comes from the whole snapshot's revision check, not from
                // anything stored per response.
                rows.Add(new(row, own.Length == 0 ? "No response saved by you."
                    : string.Join("\n", own.Select(item => $"You: {item.Action}, recorded {item.AtUtc:O}. " +
                        (snapshot.SavedRevision == snapshot.Revision ? "Saved locally." : "Save not yet confirmed for this response.")))));
            }
        }
        var changed = Replace(Rows, rows);
        // Selection is restored by occurrence id and becomes null if that row is filtered out. The
        // field is written directly, so the Selected setter does not run.
        selected = Rows.FirstOrDefault(row => row.Occurrence.Id == id);
        Notify(changed);
    }
    /// <summary>
    /// Returns true only when contents differ under each element's default Equals; otherwise the
    /// collection is left untouched.
    /// </summary>
    private static bool Replace<T>(ObservableCollection<T> target, List<T> next)
    {
        if (target.SequenceEqual(next)) return false;
        target.Clear();
        foreach (var row in next) target.Add(row);
        return true;
    }
    /// <summary>
    /// Four fields joined with slashes identify a source for the source filter.
    /// </summary>
    private static string SourceKey(RuleNotificationOccurrence row) =>
        $"{row.RulebookId}/{row.RuleId}/{row.OverrideId}/{row.SourceDigest}";
    private void Notify(bool rowsReplaced = false)
    {
        foreach (var name in new[] { nameof(Status), nameof(SavedStatus), nameof(ActiveConditions),
            nameof(HasActiveConditions), nameof(HasSnapshot), nameof(Details), nameof(HasMessages), nameof(CanTriage),
            nameof(Message) })
            Announce(name);
        // After replacement a value-equal row would be suppressed by the cache, so Selected is
        // forced.
        Announce(nameof(Selected), always: rowsReplaced);
        AcknowledgeCommand.NotifyCanExecuteChanged(); DismissCommand.NotifyCanExecuteChanged();
    }
    private void Announce(string name, bool always = false)
    {
        // Raises the property only if its current value differs from the last one raised, or if
        // always is set.
        if (!always && announced.TryGetValue(name, out var old) && Equals(old, Value(name))) return;
        OnPropertyChanged(name);
    }
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Listed names update the cache. An empty or unlisted name clears it, so the next Announce
        // of each property raises it again.
        if (e.PropertyName is { Length: > 0 } name && Announced(name)) announced[name] = Value(name);
        else announced.Clear();
        base.OnPropertyChanged(e);
    }
    /// <summary>
    /// The property names whose last raised value is cached.
    /// </summary>
    private static bool Announced(string name) => name is nameof(Status) or nameof(SavedStatus) or nameof(HasSnapshot)
        or nameof(HasMessages) or nameof(ActiveConditions) or nameof(IncludeDismissed) or nameof(HasActiveConditions) or nameof(Selected) or nameof(Details)
        or nameof(Message) or nameof(CanTriage) or nameof(SourceFilter) or nameof(SeverityFilter);
    /// <summary>
    /// Maps each cached name to its current value; any other name gives null.
    /// </summary>
    private object? Value(string name) => name switch
    {
        nameof(Status) => Status, nameof(SavedStatus) => SavedStatus, nameof(ActiveConditions) => ActiveConditions,
        nameof(HasActiveConditions) => HasActiveConditions, nameof(HasSnapshot) => HasSnapshot, nameof(Selected) => Selected,
        nameof(Details) => Details, nameof(HasMessages) => HasMessages, nameof(CanTriage) => CanTriage, nameof(Message) => Message,
        nameof(SourceFilter) => SourceFilter, nameof(SeverityFilter) => SeverityFilter, nameof(IncludeDismissed) => IncludeDismissed, _ => null
    };
}

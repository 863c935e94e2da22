/*
 * Shows and edits the Listen & Learn review stored for the open layout. RunDiscoveredHardwareAsync
 * sends at most one kind of learn request (save, unbind or finish), always follows it with a fresh
 * read, and adopts that read only when the account, files version, mount and layout still match.
 * AdoptDiscoveredHardwareReview then rebuilds the rows, carrying over unsaved answers, and
 * refreshes the per-kind tab counts and selection. ShownDiscoveredHardwareReview hides the adopted
 * review whenever any recorded scope value no longer matches. AnnounceDiscoveredHardware re-raises
 * the bindings and command states after each step.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The discovered-hardware surface of the account page (DiscoveredHardwareView): the listening
/// review stored with the open layout (what Listen &amp; Learn heard), one tab a kind with its
/// counts, a row a candidate that waits for a decision or is bound, and the save, unbind and
/// finish requests through the account client's learn routes. Answers are adopted only while the
/// same account, files and layout stand.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The last adopted review and the scope it was read under: the host, mount, layout and files
    /// version. All of these must still match for the review to be shown.
    /// </summary>
    private HardwareLearnStoreSession? discoveredHardwareReview;
    private bool discoveredHardwareObserved;
    private Guid? discoveredHardwareHost;
    private Guid? discoveredHardwareMount;
    private Guid? discoveredHardwareLayout;
    /// <summary>
    /// The filesIdentityVersion the review was requested under; a later change to that number hides
    /// the review until it is read again.
    /// </summary>
    private long discoveredHardwareVersion;
    /// <summary>
    /// This flag blocks every learn command while a request runs, because CanReadDiscoveredHardware
    /// checks it.
    /// </summary>
    private bool discoveredHardwareBusy;
    private string? discoveredHardwareMessage;
    /// <summary>
    /// Built once on first use. Its tab objects are reused, and their Total, NeedsReview and Bound
    /// are overwritten on each adoption.
    /// </summary>
    private ImmutableArray<DiscoveredHardwareTab> discoveredHardwareKinds;
    private DiscoveredHardwareTab? selectedDiscoveredHardwareTab;
    /// <summary>
    /// The cached filtered tab list; setting it back to default makes the next read rebuild it.
    /// </summary>
    private ImmutableArray<DiscoveredHardwareTab> discoveredHardwareTabs;
    /// <summary>
    /// All rows of the adopted review, across kinds.
    /// </summary>
    private ImmutableArray<DiscoveredHardwareRow> discoveredHardwareRows = ImmutableArray<DiscoveredHardwareRow>.Empty;
    /// <summary>
    /// Only the rows of the selected tab, refiltered when the tab or the rows change.
    /// </summary>
    private ImmutableArray<DiscoveredHardwareRow> discoveredHardwareTabRows = ImmutableArray<DiscoveredHardwareRow>.Empty;
    /// <summary>
    /// The commands are created on first access, so they stay null until bound, which is why
    /// notifications use ?. on them.
    /// </summary>
    private IAsyncRelayCommand? readDiscoveredHardwareCommand, saveDiscoveredHardwareCommand, finishDiscoveredHardwareCommand;
    private IAsyncRelayCommand<DiscoveredHardwareRow>? unbindDiscoveredHardwareCommand;

    private enum DiscoveredHardwareAction { Read, Save, Unbind, Finish }

    /// <summary>The review as last read, while it is for the open layout of the same account and backend.</summary>
    private HardwareLearnStoreSession? ShownDiscoveredHardwareReview =>
        discoveredHardwareObserved && HasOpenLayout && discoveredHardwareHost == observation.RuntimeInstanceId
        && discoveredHardwareVersion == filesIdentityVersion
        && discoveredHardwareMount == files.MountId && discoveredHardwareLayout == files.SelectedLayoutId
            ? discoveredHardwareReview
            : null;

    /// <summary>One tab a kind, in the store's order; the kinds this runtime cannot take appear only when heard.</summary>
    private ImmutableArray<DiscoveredHardwareTab> DiscoveredHardwareKinds => discoveredHardwareKinds.IsDefault
        ? discoveredHardwareKinds =
        [
            new(HardwareLearnProtocol.KindSensor, "Sensors"),
            new(HardwareLearnProtocol.KindTurnout, "Turnouts"),
            new(HardwareLearnProtocol.KindLocomotive, "Locomotives"),
            new(HardwareLearnProtocol.KindSignal, "Signals"),
            new(HardwareLearnProtocol.KindAccessory, "Accessories"),
        ]
        : discoveredHardwareKinds;

    /// <summary>The tabs as the last adopted review counts them (kept as one list, so a notification does not rebuild the strip).</summary>
    public ImmutableArray<DiscoveredHardwareTab> DiscoveredHardwareTabs => discoveredHardwareTabs.IsDefault
        ? discoveredHardwareTabs = [.. DiscoveredHardwareKinds.Where(tab => HardwareLearnProtocol.SupportedKinds.Contains(tab.Kind) || !tab.IsEmpty)]
        : discoveredHardwareTabs;

    public DiscoveredHardwareTab? SelectedDiscoveredHardwareTab
    {
        get => selectedDiscoveredHardwareTab;
        set
        {
            // A null value or the same tab is ignored, so clearing the selection from the view
            // never leaves the strip without a tab.
            if (value is null || ReferenceEquals(value, selectedDiscoveredHardwareTab)) return;
            selectedDiscoveredHardwareTab = value;
            // Changing the tab refilters the rows by kind right away; the visible rows still stay
            // empty while no review is shown.
            discoveredHardwareTabRows = [.. discoveredHardwareRows.Where(row => row.Kind == value.Kind)];
            OnPropertyChanged();
            OnPropertyChanged(nameof(DiscoveredHardwareVisibleRows));
        }
    }

    /// <summary>The rows of the chosen kind: the candidates still pending and those bound to a layout object or roster entry.</summary>
    public ImmutableArray<DiscoveredHardwareRow> DiscoveredHardwareVisibleRows =>
        ShownDiscoveredHardwareReview is not null ? discoveredHardwareTabRows : ImmutableArray<DiscoveredHardwareRow>.Empty;

    /// <summary>A listening review is open for this layout.</summary>
    public bool HasDiscoveredHardwareReview => ShownDiscoveredHardwareReview is not null;

    /// <summary>
    /// The checks run in order: no open layout, then busy, then a review never read or read under a
    /// different scope, then no review stored, and only then the counts summary.
    /// </summary>
    public string DiscoveredHardwareStatus =>
        !HasOpenLayout ? "Open a layout to see the hardware it heard."
        : discoveredHardwareBusy ? "Reading the discovered hardware..."
        : !discoveredHardwareObserved || discoveredHardwareVersion != filesIdentityVersion
            || discoveredHardwareMount != files.MountId || discoveredHardwareLayout != files.SelectedLayoutId
            || discoveredHardwareHost != observation.RuntimeInstanceId ? "The discovered hardware has not been read yet."
        : ShownDiscoveredHardwareReview is not { } review ? "No listening review is open for this layout. Listen & Learn in Hardware Setup opens one."
        : DiscoveredHardwareSummary(review);

    public string DiscoveredHardwareMessage => discoveredHardwareMessage ?? "";

    /// <summary>
    /// This also requires the client to implement INativeHardwareLearnClient; every learn command's
    /// CanExecute starts from this check.
    /// </summary>
    public bool CanReadDiscoveredHardware =>
        !IsStopping && HasOpenLayout && CanContactBackend && client is INativeHardwareLearnClient && !discoveredHardwareBusy;

    /// <summary>
    /// Reading needs no active review, unlike the other three commands.
    /// </summary>
    public IAsyncRelayCommand ReadDiscoveredHardwareCommand => readDiscoveredHardwareCommand ??=
        new AsyncRelayCommand(() => RunDiscoveredHardwareAsync(DiscoveredHardwareAction.Read, null), () => CanReadDiscoveredHardware);

    /// <summary>Sends the decision of every row the operator answered; a row left open stays pending.</summary>
    public IAsyncRelayCommand SaveDiscoveredHardwareDecisionsCommand => saveDiscoveredHardwareCommand ??=
        new AsyncRelayCommand(() => RunDiscoveredHardwareAsync(DiscoveredHardwareAction.Save, null),
            () => CanReadDiscoveredHardware && ShownDiscoveredHardwareReview is { State: HardwareLearnProtocol.SessionActive }
                && discoveredHardwareRows.Any(row => !row.IsBound && row.Decision() is not null));

    /// <summary>Releases a bound row: the candidate goes back to pending and its learned binding is removed.</summary>
    public IAsyncRelayCommand<DiscoveredHardwareRow> UnbindDiscoveredHardwareCommand => unbindDiscoveredHardwareCommand ??=
        new AsyncRelayCommand<DiscoveredHardwareRow>(row => RunDiscoveredHardwareAsync(DiscoveredHardwareAction.Unbind, row),
            row => CanReadDiscoveredHardware && row is { IsBound: true }
                && ShownDiscoveredHardwareReview is { State: HardwareLearnProtocol.SessionActive });

    /// <summary>Closes the review once no candidate waits for a decision.</summary>
    public IAsyncRelayCommand FinishDiscoveredHardwareReviewCommand => finishDiscoveredHardwareCommand ??=
        new AsyncRelayCommand(() => RunDiscoveredHardwareAsync(DiscoveredHardwareAction.Finish, null),
            () => CanReadDiscoveredHardware && ShownDiscoveredHardwareReview is { State: HardwareLearnProtocol.SessionActive } review
                && !review.Candidates.Any(row => row.State == HardwareLearnProtocol.StatePending));

    /// <summary>Opening the section reads the review again, so one stored since the last read shows.</summary>
    private void ReadDiscoveredHardwareOnOpen()
    {
        if (CanReadDiscoveredHardware)
        {
            // The read is started and not awaited.
            _ = RunDiscoveredHardwareAsync(DiscoveredHardwareAction.Read, null);
        }
    }

    private static string DiscoveredHardwareSummary(HardwareLearnStoreSession review)
    {
        // Pending and bound are counted separately from the candidates; the total heard counts
        // every candidate, including those in neither group.
        int pending = review.Candidates.Count(row => row.State == HardwareLearnProtocol.StatePending);
        int bound = review.Candidates.Count(row => row.Bound is not null);
        string heard = review.Candidates.Length == 1 ? "1 candidate heard" : review.Candidates.Length + " candidates heard";
        // Example: three candidates with one pending and two bound gives "3 candidates heard: 1 to
        // decide, 2 bound." With none pending the text asks to finish, and a closed review reads
        // "The last listening review is closed: 3 candidates heard, 2 bound."
        return review.State != HardwareLearnProtocol.SessionActive ? "The last listening review is closed: " + heard + ", " + bound + " bound."
            : pending == 0 ? heard + ", " + bound + " bound. Nothing waits for a decision: finish the review."
            : heard + ": " + pending + " to decide, " + bound + " bound.";
    }

    /// <summary>
    /// Runs one learn request for the open layout and then reads the review again (the stored
    /// review's targets and counts are worked out on the read), adopting it while the same account,
    /// files and layout stand. Refusals of a row's own request stay on that row.
    /// </summary>
    private async Task RunDiscoveredHardwareAsync(DiscoveredHardwareAction action, DiscoveredHardwareRow? subject)
    {
        // The guard also captures the mount and layout that every request and the final check use.
        if (!CanReadDiscoveredHardware || client is not INativeHardwareLearnClient learn
            || files.MountId is not { } mount || files.SelectedLayoutId is not { } layout)
        {
            return;
        }
        HardwareLearnStoreSession? held = ShownDiscoveredHardwareReview;
        // Save, unbind and finish need a shown review in the active state; a read may run with
        // none.
        if (action != DiscoveredHardwareAction.Read && held is not { State: HardwareLearnProtocol.SessionActive })
        {
            return;
        }
        // The account and files version are copied at the start so a late answer for another scope
        // can be dropped.
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        discoveredHardwareBusy = true;
        discoveredHardwareMessage = null;
        // Announcing before the await shows the busy status and disables the commands.
        AnnounceDiscoveredHardware();
        // Refusal codes are keyed by candidate id so each can be shown on its own row.
        var refusals = new Dictionary<Guid, string>();
        int sent = 0;
        string? refusal = null;
        HardwareLearnStoreResult? read;
        try
        {
            switch (action)
            {
                case DiscoveredHardwareAction.Save:
                    // One request a row: the store drops a whole batch at its first refusal, so a
                    // row at a time keeps each refusal with its row.
                    foreach (DiscoveredHardwareRow row in discoveredHardwareRows.Where(row => !row.IsBound))
                    {
                        // Rows with no answer are skipped and stay pending.
                        if (row.Decision() is not { } decision) continue;
                        // held is non-null here, because the check above returned for any non-read
                        // action without an active review.
                        HardwareLearnStoreResult answer = await SendLearnAsync(learn, () => learn.ApplyHardwareLearnDecisionsAsync(
                            new HardwareLearnDecisionsRequest(mount, layout, held!.LearnSessionId, [decision]), stop.Token));
                        // A failure with no code is recorded as hardware_learn_store_failed.
                        if (answer.Success) sent++;
                        else refusals[row.CandidateId] = answer.ErrorMessage ?? "hardware_learn_store_failed";
                    }
                    break;
                // An unbind with no row sends nothing and goes straight to the read.
                case DiscoveredHardwareAction.Unbind when subject is not null:
                    HardwareLearnStoreResult released = await SendLearnAsync(learn, () => learn.UnbindHardwareLearnAsync(
                        new HardwareLearnUnbindRequest(mount, layout, held!.LearnSessionId, subject.CandidateId), stop.Token));
                    if (released.Success) sent++;
                    else refusals[subject.CandidateId] = released.ErrorMessage ?? "hardware_learn_store_failed";
                    break;
                case DiscoveredHardwareAction.Finish:
                    HardwareLearnStoreResult finished = await SendLearnAsync(learn, () => learn.CompleteHardwareLearnReviewAsync(
                        new HardwareLearnCompleteRequest(mount, layout, held!.LearnSessionId, false), stop.Token));
                    if (finished.Success) sent++;
                    else refusal = finished.ErrorMessage ?? "hardware_learn_store_failed";
                    break;
            }
            // The read always follows the request, so even after refusals the stored state is what
            // gets shown.
            read = await SendLearnAsync(learn, () => learn.ReadHardwareLearnReviewAsync(new HardwareLearnScopeRequest(mount, layout), stop.Token));
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves read null, which clears the message and adopts nothing.
            read = null;
        }
        catch (Exception)
        {
            // Any other failure is treated as a failed read whose outcome is unknown.
            read = new HardwareLearnStoreResult(false, false, null, "account_outcome_uncertain");
        }
        // Busy is cleared before the stopping check, so it never stays set.
        discoveredHardwareBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        // The answer is dropped if the files version, the signed-in files user, the mount or the
        // layout moved during the call.
        if (read is null || requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != mount || files.SelectedLayoutId != layout)
        {
            discoveredHardwareMessage = null;
        }
        else if (!read.Success)
        {
            // A failed read leaves the previously adopted review in place and only shows the
            // reason.
            discoveredHardwareMessage = DiscoveredHardwareReason(read.ErrorMessage ?? "account_outcome_uncertain");
        }
        else if (read.Found && read.Session is { } session
                 && (session.LayoutId != layout || !HardwareLearnValidation.ValidStore(session)))
        {
            discoveredHardwareMessage = DiscoveredHardwareReason("account_payload_invalid");
        }
        else
        {
            // When nothing was found the review becomes null but counts as observed, so the status
            // says no review is open.
            discoveredHardwareReview = read.Found ? read.Session : null;
            discoveredHardwareObserved = true;
            discoveredHardwareHost = requested.RuntimeInstanceId;
            discoveredHardwareMount = mount;
            discoveredHardwareLayout = layout;
            discoveredHardwareVersion = requestedVersion;
            AdoptDiscoveredHardwareReview(refusals);
            // Example: a save with two rows accepted and one refused gives "2 decisions saved; 1
            // was refused (see its row)." A read gives no message, and a refused unbind gives none
            // either, since its words are on the row.
            discoveredHardwareMessage = action switch
            {
                DiscoveredHardwareAction.Save when refusals.Count > 0 =>
                    (sent == 1 ? "1 decision saved; " : sent + " decisions saved; ")
                    + (refusals.Count == 1 ? "1 was refused (see its row)." : refusals.Count + " were refused (see their rows)."),
                DiscoveredHardwareAction.Save => sent == 1 ? "1 decision saved." : sent + " decisions saved.",
                DiscoveredHardwareAction.Unbind when sent > 0 => "Released: the candidate waits for a decision again.",
                DiscoveredHardwareAction.Finish when refusal is not null => DiscoveredHardwareReason(refusal),
                DiscoveredHardwareAction.Finish => "The listening review is finished.",
                _ => null,
            };
        }
        // This runs on every path that gets past the stopping check, including a dropped answer,
        // so the busy state always clears in the view.
        AnnounceDiscoveredHardware();
    }

    /// <summary>One learn request, waiting for the client's learn worker before the next, as the learn review store does.</summary>
    private static async Task<HardwareLearnStoreResult> SendLearnAsync(INativeHardwareLearnClient learn, Func<Task<HardwareLearnStoreResult>> send)
    {
        try
        {
            // The request's own result or exception passes through unchanged.
            return await send();
        }
        finally
        {
            // The drain is in finally, so it runs even when the request throws, and the next
            // request never starts before the learn worker has drained.
            await learn.DrainHardwareLearnAsync();
        }
    }

    /// <summary>
    /// Rebuilds the rows and tab counts from the adopted review. A pending row keeps the
    /// operator's unsaved answer from before the read; a refused request's words go on its row.
    /// </summary>
    private void AdoptDiscoveredHardwareReview(IReadOnlyDictionary<Guid, string> refusals)
    {
        // Handlers are detached from the old rows so they stop re-checking the save command.
        // TryAdd keeps the first row when an id repeats.
        var previous = new Dictionary<Guid, DiscoveredHardwareRow>();
        foreach (DiscoveredHardwareRow row in discoveredHardwareRows)
        {
            row.PropertyChanged -= OnDiscoveredHardwareRowChanged;
            previous.TryAdd(row.CandidateId, row);
        }
        HardwareLearnStoreSession? review = discoveredHardwareReview;
        // A null review or a default candidate list gives no rows.
        ImmutableArray<HardwareLearnStoreCandidate> candidates = review is null || review.Candidates.IsDefault
            ? ImmutableArray<HardwareLearnStoreCandidate>.Empty
            : review.Candidates;
        var rows = ImmutableArray.CreateBuilder<DiscoveredHardwareRow>();
        // Only pending or bound candidates get a row; a candidate in any other state is not
        // listed.
        foreach (HardwareLearnStoreCandidate candidate in candidates
                     .Where(row => row.State == HardwareLearnProtocol.StatePending || row.Bound is not null))
        {
            // The suggested target comes first, then the alternatives, each with a blank label
            // shown as "Unnamed".
            ImmutableArray<DiscoveredHardwareTarget> targets =
            [
                .. (candidate.Suggested is { } suggested
                    ? [new DiscoveredHardwareTarget(suggested.TargetId, TargetLabel(suggested.Label), suggested.CanonicalAddress)]
                    : Array.Empty<DiscoveredHardwareTarget>()),
                .. (candidate.Alternatives.IsDefault ? [] : candidate.Alternatives)
                    .Select(option => new DiscoveredHardwareTarget(option.TargetId, TargetLabel(option.Label), option.CanonicalAddress)),
            ];
            // Creating a new object is offered only for a pending sensor or turnout whose open
            // question is that nothing on the layout matches its address.
            bool canCreate = candidate.State == HardwareLearnProtocol.StatePending
                && candidate.Kind is HardwareLearnProtocol.KindSensor or HardwareLearnProtocol.KindTurnout
                && candidate.OpenQuestion == HardwareLearnProtocol.QuestionNoLayoutMatch;
            var row = new DiscoveredHardwareRow(candidate, DiscoveredHardwareSource(candidate),
                candidate.OpenQuestion is { } question ? DiscoveredHardwareQuestion(question) : "", targets, canCreate);
            // Unsaved answers carry over only when the row was pending both before and after the
            // read. The chosen target is matched again by id and becomes null when it is no longer
            // offered.
            if (!row.IsBound && previous.TryGetValue(row.CandidateId, out DiscoveredHardwareRow? before) && !before.IsBound)
            {
                row.Include = before.Include;
                row.Rejected = before.Rejected;
                row.CreateName = before.CreateName;
                if (before.SelectedTarget is { } chosen)
                {
                    row.SelectedTarget = targets.FirstOrDefault(target => target.TargetId == chosen.TargetId);
                }
            }
            // A refusal from this run replaces nothing else on the row; it only sets the row's
            // refusal words.
            if (refusals.TryGetValue(row.CandidateId, out string? reason))
            {
                row.Refusal = DiscoveredHardwareReason(reason);
            }
            // Each new row re-checks the save command when it is edited.
            row.PropertyChanged += OnDiscoveredHardwareRowChanged;
            rows.Add(row);
        }
        discoveredHardwareRows = rows.ToImmutable();

        // A kind missing from the counts gets zeros, so a tab left over from an earlier review
        // never keeps old numbers.
        ImmutableArray<HardwareLearnKindCount> counts = review is null || review.ReviewCounts.IsDefault
            ? ImmutableArray<HardwareLearnKindCount>.Empty
            : review.ReviewCounts;
        foreach (DiscoveredHardwareTab tab in DiscoveredHardwareKinds)
        {
            HardwareLearnKindCount? count = counts.FirstOrDefault(row => row.Kind == tab.Kind);
            tab.Total = count?.Total ?? 0;
            tab.NeedsReview = count?.NeedsReview ?? 0;
            tab.Bound = count?.Bound ?? 0;
        }
        // The cached tab list is cleared so the filter reruns on the new counts, which can hide an
        // unsupported kind that is no longer heard.
        discoveredHardwareTabs = default;
        ImmutableArray<DiscoveredHardwareTab> shown = DiscoveredHardwareTabs;
        // The selection is kept unless it is unset, no longer shown or empty. The replacement is
        // the first tab needing review, then the first non-empty one, then the old selection, then
        // the first shown. Example: with Sensors empty and Turnouts having two to review, Turnouts
        // is chosen.
        if (selectedDiscoveredHardwareTab is null || !shown.Contains(selectedDiscoveredHardwareTab) || selectedDiscoveredHardwareTab.IsEmpty)
        {
            selectedDiscoveredHardwareTab = shown.FirstOrDefault(tab => tab.NeedsReview > 0)
                ?? shown.FirstOrDefault(tab => !tab.IsEmpty)
                ?? selectedDiscoveredHardwareTab
                ?? shown.FirstOrDefault();
        }
        // The backing field is set directly, bypassing the setter's notifications; the caller's
        // AnnounceDiscoveredHardware raises them.
        discoveredHardwareTabRows = selectedDiscoveredHardwareTab is { } chosenTab
            ? [.. discoveredHardwareRows.Where(row => row.Kind == chosenTab.Kind)]
            : ImmutableArray<DiscoveredHardwareRow>.Empty;
    }

    private static string TargetLabel(string label) => label.Length > 0 ? label : "Unnamed";

    /// <summary>
    /// An edit to any row changes only whether Save can run.
    /// </summary>
    private void OnDiscoveredHardwareRowChanged(object? sender, PropertyChangedEventArgs args) =>
        saveDiscoveredHardwareCommand?.NotifyCanExecuteChanged();

    /// <summary>The connection a candidate was heard on: its saved name, else the running connection's, with the protocol.</summary>
    private string DiscoveredHardwareSource(HardwareLearnStoreCandidate candidate)
    {
        // The saved catalog is used only when it belongs to the open layout; connection ids are
        // parsed as Guids to match the candidate. An example result is "display name · protocol
        // id", or the driver type when the display name is blank.
        if (hardwareConnections is { } catalog && catalog.LayoutId == files.SelectedLayoutId && !catalog.Connections.IsDefault
            && catalog.Connections.FirstOrDefault(row => Guid.TryParse(row.ConnectionId, out Guid id) && id == candidate.ConnectionId) is { } saved)
        {
            return (saved.DisplayName.Length > 0 ? saved.DisplayName : saved.DriverType) + " · " + candidate.ProtocolId;
        }
        // Otherwise the name of a matching connection in the running hardware is used.
        if (HardwareRuntimeVisibleChoices.FirstOrDefault(row => row.ConnectionId == candidate.ConnectionId) is { } running)
        {
            return running.Source.DisplayName + " · " + candidate.ProtocolId;
        }
        // With no match the protocol id is shown alone.
        return candidate.ProtocolId;
    }

    /// <summary>The words for the store's open question of a candidate.</summary>
    private static string DiscoveredHardwareQuestion(string question) => question switch
    {
        HardwareLearnProtocol.QuestionNoLayoutMatch =>
            "Nothing on this layout answers to this address yet. Name it to create it, or reject it.",
        HardwareLearnProtocol.QuestionSeveralLayoutMatches =>
            "Several objects on this layout answer to this address. Choose the one that was heard.",
        HardwareLearnProtocol.QuestionNoRosterMatch =>
            "No locomotive in the roster carries this address. Give one this DCC address in the roster and read again, or reject it.",
        HardwareLearnProtocol.QuestionSeveralRosterMatches =>
            "Several locomotives in the roster carry this address. Choose the one that was heard.",
        HardwareLearnProtocol.QuestionRosterUnavailable =>
            "This layout's roster is empty, so a locomotive has nothing to bind to. Add it to the roster and read again, or reject it.",
        HardwareLearnProtocol.QuestionAddressUnresolved =>
            "Its address could not be worked out: its interface had no slot when it was heard. Give the interface a slot and listen again, or reject it.",
        HardwareLearnProtocol.QuestionKindUnsupported =>
            "This kind of hardware cannot be taken into the layout here. Reject it to finish the review.",
        HardwareLearnProtocol.QuestionTurnoutAddressReserved =>
            "Accessory addresses 1017 to 1020 are reserved on a LocoNet bus for status requests. Reject it and give the turnout another address.",
        _ => "This candidate needs a decision.",
    };

    /// <summary>The learn store's codes in the learn words of Hardware Setup; any other code in the files words.</summary>
    private static string DiscoveredHardwareReason(string reason) =>
        reason.StartsWith("local_hardware_learn_", StringComparison.Ordinal) || reason == HardwareLearnProtocol.StoreTurnoutAddressReserved
            ? HardwareSetupViewModel.DescribeLearnError(reason)
            : DescribeFilesReason(reason);

    /// <summary>
    /// Every discovered-hardware binding and all four commands are refreshed together after any
    /// change.
    /// </summary>
    private void AnnounceDiscoveredHardware()
    {
        foreach (string property in new[]
                 {
                     nameof(DiscoveredHardwareTabs), nameof(SelectedDiscoveredHardwareTab), nameof(DiscoveredHardwareVisibleRows),
                     nameof(HasDiscoveredHardwareReview), nameof(DiscoveredHardwareStatus), nameof(DiscoveredHardwareMessage),
                     nameof(CanReadDiscoveredHardware),
                 })
        {
            OnPropertyChanged(property);
        }
        readDiscoveredHardwareCommand?.NotifyCanExecuteChanged();
        saveDiscoveredHardwareCommand?.NotifyCanExecuteChanged();
        unbindDiscoveredHardwareCommand?.NotifyCanExecuteChanged();
        finishDiscoveredHardwareCommand?.NotifyCanExecuteChanged();
    }
}

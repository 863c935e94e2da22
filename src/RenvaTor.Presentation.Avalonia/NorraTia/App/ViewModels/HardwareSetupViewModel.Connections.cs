/*
 * Manages the hardware setup connection list: an add/edit form that saves through the catalog and
 * reloads, slot and driver resolution for that form, a background loop that polls the connection
 * runtime and pushes live state onto table rows, and helpers that check whether a recovered or
 * requested learn capture matches its expected scope. Every connection mutation first passes
 * EnsureCurrentLayoutForConnectionMutation. Save and Delete call LoadAsync on success, and reloads
 * rebuild rows through RebuildConnectionRows. Observation rounds are skipped while the surface is
 * busy, editing, learning or showing an overlay. At most one round runs at a time.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.Navigation;
using NorraTia.Domain.Enums.RenvaTor;

using HardwareLearnCandidateKind = RenvaTor.Runtime.Core.HardwareLearnCandidateKind;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    private static HardwareLearnSnapshot BuildDurableLearnDisplay(
        PersistedHardwareLearnSession session) =>
        new(
            Available: true, Active: false,
            LearnSessionId: session.LearnSessionId,
            Mode: session.Mode.ToString().ToLowerInvariant(),
            DurationSeconds: session.DurationSeconds,
            StartedAt: new DateTimeOffset(session.StartedAtUtc),
            ExpiresAt: new DateTimeOffset(session.ExpiresAtUtc),
            EndReason: null, Error: null,
            ConnectionFilter: session.ConnectionIds,
            KindFilter: [.. session.KindFilters.Select(kind => kind.ToString())],
            SupportedKinds: ["Sensor", "Turnout", "Locomotive"],
            UnsupportedKinds: ["Signal", "Accessory"],
            Candidates: [.. session.Candidates.Select(candidate =>
                new HardwareLearnCandidate(
                    candidate.ConnectionId,
                    candidate.ProtocolId,
                    candidate.Kind.ToString(),
                    candidate.ProtocolAddress,
                    candidate.CanonicalAddress ?? string.Empty,
                    candidate.CanonicalAddress is null ? "requires_slot_mapping" : "resolved",
                    candidate.CanonicalAddress is not null,
                    Convert.ToDouble(candidate.Confidence),
                    new DateTimeOffset(candidate.FirstObservedAtUtc),
                    new DateTimeOffset(candidate.LastObservedAtUtc),
                    candidate.ObservationCount, candidate.EvidenceSources))]);

    /// <summary>
    /// True only when the mode matches case-insensitively, the duration is equal, and the
    /// connection and kind filters form the same sets. A duplicate in the snapshot's lists fails
    /// the check, while duplicates in the request are collapsed first.
    /// </summary>
    private static bool HasExactRequestedCaptureScope(
        HardwareLearnStartRequest request,
        HardwareLearnSnapshot snapshot) =>
        string.Equals(snapshot.Mode, request.Mode,
                StringComparison.OrdinalIgnoreCase)
            && snapshot.DurationSeconds == request.DurationSeconds
            && HasExactGuidSet(snapshot.ConnectionFilter, request.ConnectionIds)
            && HasExactStringSet(snapshot.KindFilter, request.KindFilters);

    /// <summary>
    /// Checks a live snapshot against the persisted session it should resume. If StartedAt or
    /// ExpiresAt is null, the lifted comparison against the stored DateTime counts as unequal, so
    /// the method returns false.
    /// </summary>
    private static bool HasExactRecoveredCaptureScope(
        PersistedHardwareLearnSession session,
        HardwareLearnSnapshot snapshot)
    {
        if (!Enum.TryParse<HardwareLearnMode>(
                snapshot.Mode, ignoreCase: true, out var mode)
            || mode != session.Mode
            || snapshot.DurationSeconds != session.DurationSeconds
            || snapshot.StartedAt?.UtcDateTime != session.StartedAtUtc
            || snapshot.ExpiresAt?.UtcDateTime != session.ExpiresAtUtc
            || !HasExactGuidSet(snapshot.ConnectionFilter,
                session.ConnectionIds)) return false;
        // Snapshot kinds are strings and are parsed back to the enum. One unparseable name rejects
        // the whole scope.
        var kinds = new List<HardwareLearnCandidateKind>(
            snapshot.KindFilter.Count);
        foreach (var kind in snapshot.KindFilter)
        {
            if (!Enum.TryParse<HardwareLearnCandidateKind>(
                    kind, ignoreCase: true, out var parsedKind))
                return false;
            kinds.Add(parsedKind);
        }
        // Unlike the Guid helper, session kinds are not deduplicated here. Example: snapshot
        // ["sensor","Turnout"] against session [Turnout, Sensor] sorts to the same sequence and
        // passes, while snapshot ["Sensor","sensor"] fails the distinct-count test.
        return kinds.Count == kinds.Distinct().Count()
            && kinds.OrderBy(value => value).SequenceEqual(
                session.KindFilters.OrderBy(value => value));
    }

    /// <summary>
    /// Set equality for ids: actual must hold no duplicates, and expected is deduplicated before
    /// comparing. Example: actual [A,B] against expected [B,A,A] is true, and actual [A,A] against
    /// [A] is false.
    /// </summary>
    private static bool HasExactGuidSet(
        IReadOnlyList<Guid> actual, IReadOnlyList<Guid> expected) =>
        actual.Count == actual.Distinct().Count()
            && actual.OrderBy(value => value)
                .SequenceEqual(expected.Distinct().OrderBy(value => value));

    /// <summary>
    /// Same set rule as HasExactGuidSet, using ordinal ignore-case for distinctness, ordering and
    /// equality. So ["Sensor"] matches ["sensor","SENSOR"].
    /// </summary>
    private static bool HasExactStringSet(
        IReadOnlyList<string> actual, IReadOnlyList<string> expected)
    {
        var comparer = StringComparer.OrdinalIgnoreCase;
        return actual.Count == actual.Distinct(comparer).Count()
            && actual.OrderBy(value => value, comparer)
                .SequenceEqual(
                    expected.Distinct(comparer).OrderBy(value => value, comparer),
                    comparer);
    }

    /// <summary>
    /// Under _learnGate, records the recovered session as owned and clears the polling-restart
    /// suppression. It refuses once the view model is disposed, so a late recovery can't attach to
    /// a torn-down surface.
    /// </summary>
    private bool TryAdoptRecoveredLearnSession(Guid learnSessionId)
    {
        lock (_learnGate)
        {
            if (_isDisposed) return false;
            _suppressLearnPollingRestart = false;
            _ownedLearnSessionId = learnSessionId;
            return true;
        }
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it raises change notifications for every
    /// property derived from the review state, so bound buttons re-query their enablement.
    /// </summary>
    private void SetDurableLearnReviewOpen(bool value)
    {
        if (_durableLearnReviewOpen == value) return;
        _durableLearnReviewOpen = value;
        OnPropertyChanged(nameof(HasOpenLearnReview));
        OnPropertyChanged(nameof(CanStartLearning));
        OnPropertyChanged(nameof(CanSaveLearnReviews));
        OnPropertyChanged(nameof(CanRetryLearnEvidence));
        OnPropertyChanged(nameof(CanAbortLearnReview));
        OnPropertyChanged(nameof(CanAdjustLearnConfidenceThreshold));
    }

    /// <summary>
    /// Resets all local traces of a learn begin whose outcome could not be confirmed: the
    /// uncertainty flag, the review state, the session id, the cached persisted session and
    /// snapshot, and the pending evidence-write flag.
    /// </summary>
    private void ClearUncertainDurableBegin()
    {
        _durableLearnBeginOutcomeUncertain = false;
        SetDurableLearnReviewOpen(false);
        LearnSessionId = null;
        _lastPersistedLearnSession = null;
        _latestOwnedLearnSnapshot = null;
        SetLearnEvidenceWritePending(false);
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>
    /// Opens the form for a new connection. The sort order is appended after the loaded rows, and
    /// the slot is the first free one (null when all 20 are used). Capabilities come from the
    /// driver's defaults. The first connection on a layout starts as primary.
    /// </summary>
    [RelayCommand]
    private void NewConnection()
    {
        if (!EnsureCurrentLayoutForConnectionMutation()) return;
        _editingId = null;
        _editingDriverConfig = null;
        _editingOriginalDriverType = null;
        _editingOriginalConnectionString = null;
        _editingDetectedDevice = null;
        _editingOriginalSortOrder = Connections.Count;
        SlotNumber = FirstFreeSlot();
        // A null code can't match a catalog entry by name, so this normally yields the first
        // picker entry and also drops any placeholder left by an earlier edit.
        SelectedDriver = ResolveDriverForCode(null);
        DisplayName = string.Empty;
        ConnectionString = string.Empty;
        ApplyDriverCapabilityDefaults(SelectedDriver);
        IsPrimary = Connections.Count == 0;
        IsEnabled = true;
        AutoConnect = true;
        OnPropertyChanged(nameof(FormTitle));
        IsEditing = true;
    }

    /// <summary>
    /// Human source for a learned candidate: the loaded connection's own
    /// name (and slot, when it has one). Null when the connection is not
    /// in the loaded set.
    /// </summary>
    private string? LearnSourceLabel(Guid connectionId)
    {
        var connection = Connections.FirstOrDefault(c => c.Id == connectionId);
        if (connection is null) return null;
        // A blank display name falls back to the driver code. Example: slot 3 named "Main" gives
        // "Slot 3 · Main".
        var name = string.IsNullOrWhiteSpace(connection.DisplayName)
            ? connection.DriverType
            : connection.DisplayName;
        return connection.SlotNumber is { } slot ? $"Slot {slot} · {name}" : name;
    }

    /// <summary>
    /// A row's bin slot. Rows without a slot number fall back to their sort
    /// order when it lies in 1–20, and count as unset otherwise.
    /// </summary>
    private static int? SlotFor(HardwareConnection target) =>
        target.SlotNumber is { } slot ? slot
        : target.SortOrder is >= 1 and <= 20 ? target.SortOrder
        : null;

    /// <summary>
    /// First bin slot no loaded connection occupies, for a new connection
    /// to open on; null when all 20 slots are taken. Empty slot
    /// placeholders don't count as taken.
    /// </summary>
    private int? FirstFreeSlot()
    {
        var taken = new HashSet<int>();
        foreach (var connection in Connections)
        {
            // Example: rows with SlotNumber 1, SortOrder 2 and no slot, and SortOrder 25 and no
            // slot mark {1,2} as taken, so 3 is returned. Order 25 lies outside 1–20 and is
            // ignored.
            if (connection.IsEmptySlot) continue;
            if (connection.SlotNumber is { } slot) taken.Add(slot);
            else if (connection.SortOrder is >= 1 and <= 20)
                taken.Add(connection.SortOrder);
        }
        for (var number = 1; number <= 20; number++)
            if (!taken.Contains(number)) return number;
        return null;
    }

    [RelayCommand]
    private void Edit(HardwareConnection? c)
    {
        // Copies the stored row into the form. Unlike NewConnection, capability flags come from
        // the row and not from driver defaults, so saved overrides survive a resave.
        if (c is null || !EnsureCurrentLayoutForConnectionMutation()) return;
        _editingId = c.Id;
        _editingDriverConfig = c.DriverConfig;
        _editingOriginalDriverType = c.DriverType;
        _editingOriginalConnectionString = c.ConnectionString;
        _editingDetectedDevice = null; // Edit form has no USB detection target to carry forward.
        // Keeps the original sort order so an edit doesn't move the row. Save uses this value only
        // when _editingId is set.
        _editingOriginalSortOrder = c.SortOrder;
        SlotNumber = SlotFor(c);
        SelectedDriver = ResolveDriverForCode(c.DriverType);
        DisplayName = c.DisplayName;
        ConnectionString = c.ConnectionString;
        CanTrackPower = c.CanTrackPower;
        CanLocoControl = c.CanLocoControl;
        CanTurnoutControl = c.CanTurnoutControl;
        CanDetection = c.CanDetection;
        CanSignalControl = c.CanSignalControl;
        CanRailCom = c.CanRailCom;
        CanProgramming = c.CanProgramming;
        IsPrimary = c.IsPrimary;
        IsEnabled = c.IsEnabled;
        AutoConnect = c.AutoConnect;
        OnPropertyChanged(nameof(FormTitle));
        IsEditing = true;
    }

    /// <summary>
    /// Resolves a stored driver code against the desktop driver picker. A
    /// code the desktop catalog doesn't recognize appears as an explicit
    /// "(current driver)" entry rather than silently becoming the first
    /// listed driver, so an unrelated save can't rewrite it.
    /// </summary>
    private HardwareDriver ResolveDriverForCode(string? code)
    {
        // Removes placeholders added for earlier forms, meaning any entry the catalog doesn't
        // know. Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (var index = Drivers.Count - 1; index >= 0; index--)
            if (HardwareDriverCatalog.Find(Drivers[index].Code) is null)
                Drivers.RemoveAt(index);
        var known = HardwareDriverCatalog.Find(code);
        if (known is not null) return known;
        if (string.IsNullOrWhiteSpace(code)) return Drivers[0];
        // Every capability is false, so choosing this entry adds no capability defaults of its
        // own. The form shows the stored driver code under a "(current driver)" label.
        var placeholder = new HardwareDriver(
            Code: code,
            Label: $"{code} (current driver)",
            Placeholder: "Connection address",
            Hint: "This connection's driver isn't in the desktop picker — leave " +
                  "it as-is, or choose a listed driver to change it.",
            CanTrackPower: false,
            CanLocoControl: false,
            CanTurnoutControl: false,
            CanDetection: false,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false);
        Drivers.Add(placeholder);
        return placeholder;
    }

    /// <summary>
    /// Overwrites all seven capability flags from the driver. Only NewConnection calls it in this
    /// code.
    /// </summary>
    private void ApplyDriverCapabilityDefaults(HardwareDriver driver)
    {
        CanTrackPower = driver.CanTrackPower;
        CanLocoControl = driver.CanLocoControl;
        CanTurnoutControl = driver.CanTurnoutControl;
        CanDetection = driver.CanDetection;
        CanSignalControl = driver.CanSignalControl;
        CanRailCom = driver.CanRailCom;
        CanProgramming = driver.CanProgramming;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Dropping the detected device keeps a later unrelated save from attaching this scan's USB
        // metadata.
        _editingDetectedDevice = null;
        IsEditing = false;
    }

    [RelayCommand]
    private async Task Save()
    {
        // Guards run in order: catalog and layout, then layout binding and locks, then driver,
        // then name and address. Each failure sets a status and logs without touching the catalog.
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout before saving a connection.";
            _logger?.LogWarning("Hardware connection save refused: no catalog or no operating layout is selected.");
            return;
        }
        if (!EnsureCurrentLayoutForConnectionMutation()) return;
        if (SelectedDriver is null)
        {
            Status = "Choose a hardware driver before saving the connection.";
            _logger?.LogWarning("Hardware connection save refused: no driver is selected.");
            return;
        }
        if (string.IsNullOrWhiteSpace(DisplayName) || string.IsNullOrWhiteSpace(ConnectionString))
        {
            Status = "Give the connection a name and a connection address.";
            _logger?.LogWarning("Hardware connection save refused: the display name or connection address is blank.");
            return;
        }

        // Carry forward the driver's persisted settings (e.g. serial baud
        // rate) only while the driver AND the address are untouched;
        // changing either drops them, since they would target the wrong
        // device.
        var driverConfig =
            string.Equals(SelectedDriver.Code, _editingOriginalDriverType,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(ConnectionString.Trim(),
                _editingOriginalConnectionString?.Trim(), StringComparison.Ordinal)
                ? _editingDriverConfig : null;

        // Preserve detected serial USB metadata only while the form still
        // targets the same driver + port the scan matched; otherwise the
        // carried-forward settings above apply.
        var config = _editingDetectedDevice is { } detected
            && string.Equals(SelectedDriver.Code, detected.ProtocolId,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(ConnectionString.Trim(), detected.ConnectionPath.Trim(),
                StringComparison.OrdinalIgnoreCase)
            ? DetectedHardwareBinding.BuildSerialDriverConfig(detected)
            : null;

        // New connections take Connections.Count as sort order. A detected-device config takes
        // precedence over the carried-forward config.
        var edit = new HardwareConnectionEdit(
            SelectedDriver.Code, ConnectionString.Trim(), DisplayName.Trim(),
            CanTrackPower, CanLocoControl, CanTurnoutControl, CanDetection,
            CanSignalControl, CanRailCom, CanProgramming, IsPrimary, IsEnabled, AutoConnect,
            SortOrder: _editingId is null ? Connections.Count : _editingOriginalSortOrder,
            DriverConfig: config ?? driverConfig,
            SlotNumber: SlotNumber);

        IsBusy = true;
        try
        {
            // Chooses the write target: an edited row is updated in place, a new connection fills
            // the first offered open slot if any, and otherwise a fresh row is created on the
            // layout.
            var result = _editingId is { } existing
                ? await _catalog.UpdateAsync(existing, edit)
                : _openSlotIds is [{ } offered, ..]
                    ? await _catalog.UpdateAsync(offered, edit)
                    : await _catalog.CreateAsync(_layoutId, edit);
            // On failure the form stays open with its values, so the user can correct and retry.
            // The status prefers a described error, then the raw token, then a generic message.
            if (!result.Success)
            {
                Status = HardwareWriteFailureText.Describe(result.Error) ?? result.Error ?? "Couldn't save the connection.";
                _logger?.LogWarning(
                    "Hardware connection save failed for layout {LayoutId}: {Error}",
                    _layoutId, result.Error ?? "no error token");
                return;
            }

            // The form is closed and the detected device cleared before reloading, so the reload
            // shows the saved data outside edit mode.
            _editingDetectedDevice = null;
            IsEditing = false;
            await LoadAsync();
        }
        finally
        {
            // Runs even when a catalog call throws, so the surface is never left stuck busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Delete(HardwareConnection? c)
    {
        // Deletes without confirmation. Success reloads the list, and failure only sets the
        // status.
        if (_catalog is null || c is null || !EnsureCurrentLayoutForConnectionMutation()) return;
        IsBusy = true;
        try
        {
            var result = await _catalog.DeleteAsync(c.Id);
            if (!result.Success)
            {
                Status = HardwareWriteFailureText.Describe(result.Error) ?? result.Error ?? "Couldn't delete the connection.";
                return;
            }
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The gate for every connection mutation. An active operating session refuses first and
    /// re-raises lock properties so bound controls refresh. A missing signed layout package refuses
    /// next. The surface must also still be bound to the selected layout.
    /// </summary>
    private bool EnsureCurrentLayoutForConnectionMutation()
    {
        if (IsOperatingSessionActive)
        {
            Status = OperatingSessionLockNotice;
            _logger?.LogWarning("Hardware connection mutation refused: an operating session is active.");
            OnPropertyChanged(nameof(IsOperatingSessionActive));
            OnPropertyChanged(nameof(CanMutateHardware));
            return false;
        }

        if (!HasNativeHardwareScope)
        {
            Status = "Mount the signed local layout package in RenvaTor before changing hardware connections.";
            _logger?.LogWarning("Hardware connection mutation refused: no signed local layout package is mounted.");
            return false;
        }

        if (IsBoundToCurrentLayout) return true;

        Status =
            $"Hardware Setup is retaining evidence for {LayoutName ?? "a different layout"}. " +
            "Switch back to that layout or finish/abort its review before editing connections.";
        _logger?.LogWarning(
            "Hardware connection mutation refused: this surface is bound to layout {BoundLayoutId}, which is no longer the selected layout.",
            _layoutId);
        return false;
    }

    /// <summary>True when a connection runtime is available and a layout
    /// is bound.</summary>
    public bool HasLiveConnections => _connectionRuntime is not null && HasLayout;

    /// <summary>The task of the most recent row connect/disconnect
    /// command.</summary>
    public Task? LastConnectionAct { get; private set; }

    /// <summary>Number of completed observation rounds.</summary>
    public int ConnectionObservations { get; private set; }

    /// <summary>
    /// Rows whose Id is already in the table are reused through WithConnection, and new ids get
    /// fresh rows.
    /// </summary>
    private void RebuildConnectionRows()
    {
        // Preserve row identity and the chart's expansion state across a
        // connection reload (the table is rebuilt per load because
        // HardwareConnection is an immutable record).
        var existing = ConnectionRows.ToDictionary(row => row.Id);
        ConnectionRows.Clear();
        foreach (var connection in Connections)
        {
            var row = existing.TryGetValue(connection.Id, out var prior)
                ? prior.WithConnection(connection)
                : new HardwareConnectionRowViewModel(connection);
            // Action availability follows whether a runtime and layout exist at rebuild time.
            row.CanAct = HasLiveConnections;
            // Reapplies the last observed state, so a reload keeps live status instead of waiting
            // for the next observation round.
            if (_liveStates.TryGetValue(connection.Id, out var state)) row.Apply(state);
            ConnectionRows.Add(row);
        }
        NotifyConnectionCommands();
    }

    private void StartConnectionWatch()
    {
        // Does nothing without a runtime and layout, or after disposal. The loop runs detached,
        // tied only to this token source.
        if (!HasLiveConnections || _isDisposed) return;
        _connectionWatch = new CancellationTokenSource();
        _ = WatchConnectionsAsync(_connectionWatch.Token);
    }

    private void StopConnectionWatch()
    {
        // The field is cleared before cancelling, so no other path picks up a source that is about
        // to be disposed.
        var watch = _connectionWatch;
        _connectionWatch = null;
        if (watch is null) return;
        watch.Cancel();
        watch.Dispose();
    }

    /// <summary>Background watch: wait for the load to settle first, then
    /// observe, wait, repeat. While a row has a command in flight or the
    /// settle window is open, the settle interval is used; otherwise the
    /// regular watch interval.</summary>
    private async Task WatchConnectionsAsync(CancellationToken token)
    {
        try
        {
            var load = Ready;
            // Waits for the initial load but swallows its failure, so a failed load still lets
            // observation start.
            if (load is not null) try { await load; } catch { }
            while (!token.IsCancellationRequested && !_isDisposed)
            {
                await ObserveConnectionsOnceAsync();
                // Example: if any row has a command in flight, or the clock is before
                // _settleUntil, the shorter settle interval is used for the next wait.
                var active = ConnectionRows.Any(row => row.IsInFlight)
                             || DateTimeOffset.UtcNow < _settleUntil;
                await Task.Delay(active ? ConnectionSettleInterval : ConnectionWatchInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Concurrent callers get the same unfinished task, so the runtime is read by one round at a
    /// time. A skipped round returns a completed task and does not advance ConnectionObservations.
    /// </summary>
    public Task ObserveConnectionsOnceAsync()
    {
        // Skip while a row command runs or the surface is busy (editing,
        // saving, learning, an overlay is open). At most one round is in
        // flight.
        if (_connectionRuntime is null || !HasLayout || _isDisposed
            || _connectionActing || IsBusy || IsEditing || IsLearning
            || IsStartingLearn || IsOverlayOpen)
            return Task.CompletedTask;
        var inFlight = _connectionObservation;
        return inFlight is not null && !inFlight.IsCompleted
            ? inFlight
            : _connectionObservation = ObserveCoreAsync();
    }

    private async Task ObserveCoreAsync()
    {
        HardwareConnectionRuntimeRead read;
        try
        {
            // The null-forgiving access relies on the null check made by
            // ObserveConnectionsOnceAsync before this method starts.
            read = await _connectionRuntime!.ObserveAsync(_layoutId);
        }
        catch (Exception)
        {
            // A thrown runtime is not a hardware fact to show.
            return;
        }
        if (_isDisposed) return;
        // Counted after a successful call even if the read reports failure, but not when the call
        // throws or the surface was disposed meanwhile.
        ConnectionObservations++;
        if (!read.Success) return; // transient route failure: keep the last states
        ApplyLiveStates(read, replace: true);
    }

    /// <summary>
    /// With replace, the cache is cleared, and every row missing from the read becomes "Not
    /// connected" using its enabled flag. Without replace, the read merges into the cache and
    /// unmentioned rows keep their state. Command enablement is re-evaluated afterwards.
    /// </summary>
    private void ApplyLiveStates(HardwareConnectionRuntimeRead read, bool replace)
    {
        if (replace) _liveStates.Clear();
        foreach (var (id, state) in read.Rows) _liveStates[id] = state;
        foreach (var row in ConnectionRows)
        {
            if (_liveStates.TryGetValue(row.Id, out var state)) row.Apply(state);
            else if (replace)
                // Observed but omitted: a plain "Not connected" row.
                row.Apply(HardwareConnectionRowViewModel.NotConnected(row.Id, row.Connection.IsEnabled));
        }
        NotifyConnectionCommands();
    }

    /// <summary>Connect one row. The returned Task is stored as
    /// LastConnectionAct; re-entry is gated in Act through
    /// _connectionActing.</summary>
    [RelayCommand(CanExecute = nameof(CanConnectRow))]
    private Task ConnectRow(HardwareConnectionRowViewModel? row) => Act(row, connect: true);

    [RelayCommand(CanExecute = nameof(CanDisconnectRow))]
    private Task DisconnectRow(HardwareConnectionRowViewModel? row) => Act(row, connect: false);

    /// <summary>
    /// Connect needs an enabled connection and no operating session, edit form, busy state or other
    /// row action in progress.
    /// </summary>
    private bool CanConnectRow(HardwareConnectionRowViewModel? row) =>
        row?.ShowConnect is true
        && row.Connection is { IsEnabled: true }
        // No connect while an Operating Session is active.
        && HasLiveConnections && !_connectionActing && !IsBusy && !IsEditing
        && !IsOperatingSessionActive;

    /// <summary>
    /// Disconnect is looser than connect: it stays available during an operating session and while
    /// the form is open.
    /// </summary>
    private bool CanDisconnectRow(HardwareConnectionRowViewModel? row) =>
        row?.ShowDisconnect is true
        && HasLiveConnections && !_connectionActing && !IsBusy;

    /// <summary>
    /// Rechecks the CanExecute rule, because the command can be invoked directly with a row whose
    /// state changed after binding. Refused calls return a completed task and leave
    /// LastConnectionAct unchanged.
    /// </summary>
    private Task Act(HardwareConnectionRowViewModel? row, bool connect)
    {
        if (row is null || !(connect ? CanConnectRow(row) : CanDisconnectRow(row)))
            return Task.CompletedTask;
        return LastConnectionAct = ActCoreAsync(row, connect);
    }
}

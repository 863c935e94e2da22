/*
 * Binds newly detected hardware adapters to connection records, loads a layout's connections, and
 * reconciles an unfinished Listen & Learn review with the engine's live capture. A device chosen
 * in the detection wizard reaches OnDeviceSelected, which either fills DetectionTargets for
 * BindDetectedDevice or AddDetectedDeviceAsNew to pick from, or opens the add form directly; both
 * paths end in the shared edit form. LoadAsync lists connections, splits off empty slots, rebuilds
 * the learn choices and then runs RestoreOpenLearnReviewAsync. _packageGeneration lets a load that
 * finishes after a package change discard its results. _learnGate guards the owned learn session
 * id and poll cancellation source that Dispose and the recovery paths share.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    /// <summary>
    /// These four codes mean the engine no longer holds the exact listening window, so recovery
    /// gives up on it instead of polling again; any other status error is treated as possibly
    /// transient.
    /// </summary>
    private static bool IsTerminalExactLearnStatusError(string? error)
        => error is "learn_session_not_found" or "stale_learn_session_id" or "learn_session_snapshot_expired" or "invalid_session_id";

    /// <summary>
    /// Drops local learning state after the engine's exact final snapshot is lost, and tells the
    /// user what is still possible depending on whether a durable review exists.
    /// </summary>
    private void HandleMissingExactLearnSnapshot(Guid ownedSessionId, string? error)
    {
        IsLearning = false;
        _latestOwnedLearnSnapshot = null;
        // Ownership is released only if the owned id still equals the session this call is about,
        // so a different session adopted in the meantime is not cleared; the lock matches the
        // other readers and writers of _ownedLearnSessionId.
        lock (_learnGate)
        {
            if (_ownedLearnSessionId == ownedSessionId)
                _ownedLearnSessionId = null;
        }
        // With a durable review open, LearnSessionId is kept and evidence is flagged as pending so
        // the only way out is aborting the review; without one, the session id is cleared because
        // nothing was stored.
        if (_durableLearnReviewOpen)
        {
            LearnStatus = DescribeLearnError(error)
                + " The exact final snapshot is unavailable; no candidate can be accepted from incomplete evidence. Abort this durable review.";
            SetLearnEvidenceWritePending(true);
        }
        else
        {
            LearnStatus = DescribeLearnError(error)
                + " The exact final snapshot is unavailable; no durable review was opened and no candidate was saved.";
            LearnSessionId = null;
        }
        // Raised after either branch because the pending flag and session id it may depend on have
        // just changed.
        OnPropertyChanged(nameof(CanRetryLearnEvidence));
    }

    /// <summary>
    /// Returns null when the selected decisions may be submitted, otherwise one message for the
    /// user. Missing roster targets are reported first and stop the check; address conflicts are
    /// only looked at once every accepted row has a target. A null Decision is compared as the
    /// enum's default value.
    /// </summary>
    private static string? LearnDecisionRefusal(IReadOnlyList<HardwareLearnCandidateReview> selected)
    {
        var accepted = selected.Where(candidate => candidate.Decision.GetValueOrDefault() == HardwareLearnCandidateState.Accepted).ToArray();
        // Lists accepted rows that need a roster target but have none, e.g. a row with protocol X
        // and address 3 yields "Choose the existing locomotive or car for X 3.".
        var unresolved = accepted.Where(candidate => candidate.RequiresRosterTarget && candidate.SelectedRollingStock is null)
            .Select(candidate => candidate.ProtocolId + " " + candidate.ProtocolAddress)
            .ToArray();
        if (unresolved.Length > 0)
            return "Choose the existing locomotive or car for " + string.Join(", ", unresolved) + ".";

        var conflicts = new List<string>();
        foreach (var candidate in accepted)
        {
            if (!candidate.RequiresRosterTarget)
                continue;
            var target = candidate.SelectedRollingStock;
            // Rows are skipped when there is no target, the target has no positive DCC address to
            // compare, the heard address is not an integer, or both addresses agree; e.g. heard 3
            // against a target at DCC 5 goes on to the evidence check.
            if (target is null
                || target.DccAddress <= 0
                || !int.TryParse(candidate.ProtocolAddress, out var address)
                || address == target.DccAddress)
                continue;
            // A mismatch only counts as a conflict when the row carries live vehicle evidence,
            // recognised by an ordinal prefix match on throttle or function state sources.
            var liveVehicleAnswered = candidate.Live.EvidenceSources.Any(source =>
                source.StartsWith("throttle_state:", StringComparison.Ordinal)
                || source.StartsWith("function_state:", StringComparison.Ordinal));
            if (liveVehicleAnswered)
                conflicts.Add($"{candidate.ProtocolId} {candidate.ProtocolAddress} onto {target.RoadName} {target.RoadNumber}, which already answers to DCC {target.DccAddress}");
        }
        // All conflicts are reported together, separated by semicolons, so the user can fix every
        // row in one pass.
        return conflicts.Count > 0
            ? "Pick the roster row that carries the heard address, or reject the candidate: " + string.Join("; ", conflicts) + "."
            : null;
    }

    /// <summary>
    /// Maps error codes from the engine and the layout store to user-facing text; several codes
    /// share one message. An unknown code is shown after "Hardware listening failed: ", and a null,
    /// empty or whitespace code gets the generic refusal text.
    /// </summary>
    internal static string DescribeLearnError(string? error) => error switch
    {
        "local_hardware_learn_create_kind_unsupported" => "Only a sensor or a turnout can be created here. A locomotive comes from the roster.",
        "local_hardware_learn_create_name_required" => "Give the new object a name, and do not also pick an existing one to bind to.",
        "local_hardware_learn_create_address_taken" => "This layout already answers to that address. Bind to what is there instead of creating a second one.",
        "local_hardware_learn_unbind_not_bound" => "That row is not bound to anything, so there is nothing to release.",
        "local_hardware_learn_unbind_refused" => "This review is closed, so its bindings are no longer its to release.",
        "active_probe_not_supported" => "Active probing is not available; use receive-only listening.",
        "learn_session_already_active" => "Another hardware listening window is already active on this engine.",
        "learn_session_conflict" => "That listening identity is already in use for a different request.",
        "engine_offline_or_unauthorized" => "The RenvaTor engine is offline or this device is no longer paired.",
        "account_payload_invalid" => "The engine answered with something this version cannot read.",
        "engine_listen_still_working" => "The engine is still listening — this is taking longer than expected. Try again in a moment.",
        "hardware_learner_unavailable" => "This RenvaTor engine does not provide Hardware Listen & Learn.",
        "candidate_limit_reached" => "This listening window has reached its candidate limit; anything new is no longer being recorded. Stop, save these decisions, then listen again.",
        "evidence_limit_reached" => "A candidate has reached its evidence limit; further new evidence for it is no longer being recorded.",
        "learn_session_not_found" => "The engine no longer retains this exact listening window.",
        "learn_session_snapshot_expired" => "The engine's retained snapshot for this listening window has expired.",
        "invalid_session_id" => "The engine rejected this listening window's exact identity.",
        "learn_session_identity_mismatch" => "The engine returned a different listening-window identity.",
        "learn_capture_scope_mismatch" => "The engine returned a different listening-window scope than the durable review.",
        "learn_transport_identity_mismatch" => "This listening window belongs to a different paired RenvaTor host.",
        "learn_transport_already_bound" => "Finish or stop the listening window on the previously paired RenvaTor host first.",
        "connection_invalid" => "The selected interface is no longer registered in the RenvaTor runtime. Refresh Hardware Setup after the signed local layout package finishes mounting.",
        "connection_not_connected" => "The selected interface is not connected. Check the adapter and port, then Refresh Hardware Setup.",
        "connection_slot_unassigned" => "This interface has no slot (it is past the twentieth). Give it a slot in Hardware Setup, then listen again.",
        "stale_learn_session_id" => "The engine no longer retains this exact listening window.",
        "operating_session_active" => "An operating session, or a hardware write still being applied, is active on this layout. Finish it, then listen again.",
        "local_hardware_learn_scope_mismatch" => "This review belongs to a different layout or mount. Refresh Hardware Setup.",
        "local_hardware_learn_request_invalid" or "local_hardware_learn_begin_invalid" => "The request was malformed. Refresh Hardware Setup and try again.",
        "local_hardware_learn_connection_not_found" => "The listening interface is no longer on this layout.",
        "local_hardware_learn_session_conflict" or "local_hardware_learn_already_active" =>
            "Another durable review is already open on this layout. Abort or finish it first.",
        "local_hardware_learn_not_found" => "The durable review is no longer in this layout's store.",
        "local_hardware_learn_observations_refused" or "local_hardware_learn_observation_conflict"
            or "local_hardware_learn_evidence_invalid" or "local_hardware_learn_observation_invalid"
            or "local_hardware_learn_observation_duplicate" => "The layout's store refused this evidence.",
        "local_hardware_learn_decision_invalid" or "local_hardware_learn_decisions_refused" =>
            "A decision was malformed: a name over 255 characters, or a rejected row with a target.",
        "local_hardware_learn_decision_conflict" => "A candidate was already decided differently in the stored review. Refresh Hardware Setup.",
        "local_hardware_learn_candidate_not_found" => "A candidate is no longer in the stored review. Refresh Hardware Setup.",
        "local_hardware_learn_signal_evidence_unsupported" => "Signal candidates cannot be accepted on this runtime.",
        "turnout_address_reserved_for_interrogation" => "Accessory addresses 1017 to 1020 are reserved on a LocoNet bus: RenvaTor asks the bus for its status on those addresses after an interface connects, when track power comes back, and when you press Request status, so a turnout or an accessory-driven signal authored here would be thrown by every one of those sweeps with nobody asking it to move. LocoNet 1.2D Developer's Edition, \"Stationary Interrogate Command\" (p22) over the OPC_SW_REQ field layout (p10). Give the turnout or signal an address outside 1017-1020, or move it to a non-LocoNet bus.",
        "local_hardware_learn_accessory_materialization_unsupported" => "Accessory candidates cannot be accepted on this runtime.",
        "local_hardware_learn_canonical_address_required" => "A candidate has no canonical address because its interface had no slot when it was heard. Listen again.",
        "local_hardware_learn_locomotive_target_required" => "Choose the existing locomotive or car for every accepted locomotive.",
        "local_hardware_learn_rolling_stock_not_found" => "The chosen locomotive or car is not in the mounted package's roster.",
        "local_hardware_learn_vehicle_address_invalid" => "A locomotive candidate's address is not a DCC address in 1-9999.",
        "local_hardware_learn_vehicle_evidence_invalid" => "A locomotive candidate carries no throttle, function or transponder evidence.",
        "local_hardware_learn_locomotive_identity_ambiguous" => "The chosen locomotive already answers to two different addresses. Clear its learned bindings first.",
        "local_hardware_learn_locomotive_dcc_conflict" => "The chosen locomotive already answers to a different DCC address than the one heard. Pick the roster row for the heard address.",
        "local_hardware_learn_locomotive_transponder_conflict" => "The chosen locomotive already answers to a different transponder address than the one heard.",
        "local_hardware_learn_transponder_protocol_unsupported" => "Transponder evidence on this interface's protocol cannot be accepted.",
        "local_hardware_learn_target_conflict" => "That address was already accepted onto a different locomotive or car.",
        "local_hardware_learn_address_conflict" => "That address was already accepted under a different canonical address; its interface's slot has changed since.",
        "local_hardware_learn_completion_conflict" => "The review was already closed.",
        "local_hardware_learn_pending_candidates" => "Accept or reject every candidate before finishing the review.",
        _ => string.IsNullOrWhiteSpace(error) ? "The RenvaTor engine refused the listening request." : "Hardware listening failed: " + error
    };

    /// <summary>
    /// Does nothing without a detection client or while a wizard is already open, so at most one
    /// wizard exists; the two event subscriptions made here are removed again in CloseWizard.
    /// </summary>
    [RelayCommand]
    private void DetectHardware()
    {
        if (_detectionClient is null || Wizard is not null) return;
        var wizard = new HardwareDetectionWizardViewModel(_detectionClient, null);
        wizard.DeviceSelected += OnDeviceSelected;
        wizard.Dismissed += OnWizardDismissed;
        Wizard = wizard;
    }

    /// <summary>
    /// Handles the wizard's chosen device. Without a mounted native scope the wizard is closed;
    /// otherwise compatible connection records are offered for binding, and when none match the
    /// device goes straight to the add form.
    /// </summary>
    private void OnDeviceSelected(object? sender, DetectedHardwareDevice device)
    {
        if (!EnsureNativeHardwareScopeForBinding())
        {
            CloseWizard();
            return;
        }

        // Targets are rebuilt from scratch on each selection, ordered by SortOrder and then by
        // display name ignoring case.
        DetectionTargets.Clear();
        foreach (var connection in Connections
            .Where(connection => IsSafeDetectionTarget(connection, device))
            .OrderBy(connection => connection.SortOrder)
            .ThenBy(connection => connection.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            DetectionTargets.Add(connection);
        }

        // The pending device is stored only when there is a choice to make; one target gives the
        // confirm message, three give "Choose which of the 3 compatible connection records to
        // bind.".
        if (DetectionTargets.Count > 0)
        {
            _pendingDetectedDevice = device;
            NotifyDetectionTargetState();
            // Editing is switched off so the open form does not compete with the target choice.
            IsEditing = false;
            Status = DetectionTargets.Count == 1
                ? $"Detected {device.EffectiveDisplayName}. Confirm the connection record to bind."
                : $"Detected {device.EffectiveDisplayName}. Choose which of the {DetectionTargets.Count} compatible connection records to bind.";
            return;
        }

        OpenDetectedDeviceForAdd(device);
    }

    /// <summary>
    /// A record qualifies only if its driver type matches the device's protocol id ignoring case.
    /// </summary>
    private static bool IsSafeDetectionTarget(
        HardwareConnection connection,
        DetectedHardwareDevice device)
    {
        if (!string.Equals(connection.DriverType, device.ProtocolId, StringComparison.OrdinalIgnoreCase))
            return false;
        // An unpopulated record, or one already bound to this same USB device,
        // can safely take the newly inserted adapter.
        return (string.IsNullOrWhiteSpace(connection.ConnectionString) && !connection.IsEnabled && !connection.AutoConnect)
            || DetectedHardwareBinding.IsSameStableUsbDevice(connection, device);
    }

    /// <summary>
    /// Fills the edit form for a brand-new connection from the detected device.
    /// </summary>
    private void OpenDetectedDeviceForAdd(DetectedHardwareDevice device)
    {
        // Review the proposed interface before the user reaches Save.
        _editingId = null;
        // Clearing the original values and leaving _editingId null makes the form a new record
        // rather than an edit of an existing one.
        _editingDriverConfig = null;
        _editingOriginalDriverType = null;
        _editingOriginalConnectionString = null;
        _editingDetectedDevice = device;
        // The new record sorts after all existing ones; with no connections it gets sort order 0
        // and becomes primary.
        _editingOriginalSortOrder = Connections.Count;
        SlotNumber = FirstFreeSlot();
        SelectedDriver = ResolveDriverForCode(device.ProtocolId);
        DisplayName = device.EffectiveDisplayName;
        ConnectionString = device.ConnectionPath;
        // Capability flags come from the resolved driver's defaults, so it runs after
        // SelectedDriver is assigned.
        ApplyDriverCapabilityDefaults(SelectedDriver);
        IsPrimary = Connections.Count == 0;
        IsEnabled = true;
        AutoConnect = true;
        OnPropertyChanged(nameof(FormTitle));
        // FormTitle is raised before IsEditing so the form opens with a title that matches the
        // new-record state.
        IsEditing = true;
        Status = $"Detected {device.EffectiveDisplayName}. Review the connection and save.";
    }

    /// <summary>
    /// Prepares the edit form to bind the pending device to an existing record. The target must be
    /// one of the offered DetectionTargets, matched by Id; because of short-circuiting, the scope
    /// check (which clears the choice on failure) runs before the layout check.
    /// </summary>
    [RelayCommand]
    private void BindDetectedDevice(HardwareConnection target)
    {
        var device = _pendingDetectedDevice;
        if (device is null || target is null || !DetectionTargets.Any(candidate => candidate.Id == target.Id)
            || !EnsureNativeHardwareScopeForBinding()
            || !EnsureCurrentLayoutForConnectionMutation())
        {
            return;
        }

        // The record's original driver type, connection string and sort order are kept so the
        // later save can tell what changed.
        _editingId = target.Id;
        _editingDriverConfig = target.DriverConfig;
        _editingOriginalDriverType = target.DriverType;
        _editingOriginalConnectionString = target.ConnectionString;
        _editingDetectedDevice = device;
        _editingOriginalSortOrder = target.SortOrder;

        SlotNumber = SlotFor(target);
        // The driver follows the device's protocol, which IsSafeDetectionTarget already required
        // to match the record's driver type apart from case.
        SelectedDriver = ResolveDriverForCode(device.ProtocolId);
        DisplayName = target.DisplayName;
        // Only the connection path is taken from the device; name, capabilities and flags keep the
        // target record's values instead of driver defaults.
        ConnectionString = device.ConnectionPath;
        CanTrackPower = target.CanTrackPower;
        CanLocoControl = target.CanLocoControl;
        CanTurnoutControl = target.CanTurnoutControl;
        CanDetection = target.CanDetection;
        CanSignalControl = target.CanSignalControl;
        CanRailCom = target.CanRailCom;
        CanProgramming = target.CanProgramming;
        IsPrimary = target.IsPrimary;
        IsEnabled = target.IsEnabled;
        AutoConnect = target.AutoConnect;
        OnPropertyChanged(nameof(FormTitle));
        IsEditing = true;
        // Safe to clear here because the device was copied into a local and into
        // _editingDetectedDevice above.
        ClearDetectedDeviceChoice();
        Status = $"{device.EffectiveDisplayName} is ready to bind to {target.DisplayName}. Review and save the connection.";
    }

    [RelayCommand]
    private void AddDetectedDeviceAsNew()
    {
        // Clears the pending choice before opening the add form so the target list and the form
        // are not shown together.
        var device = _pendingDetectedDevice;
        if (device is null || !EnsureNativeHardwareScopeForBinding() || !EnsureCurrentLayoutForConnectionMutation())
            return;

        ClearDetectedDeviceChoice();
        OpenDetectedDeviceForAdd(device);
    }

    /// <summary>
    /// Returns whether device binding may proceed; on refusal it also discards any pending device
    /// choice and explains why in Status.
    /// </summary>
    private bool EnsureNativeHardwareScopeForBinding()
    {
        if (HasNativeHardwareScope)
            return true;

        ClearDetectedDeviceChoice();
        Status = "Hardware Setup needs the signed local layout package to be mounted in RenvaTor. Resolve the connected-cache activation message, then refresh this page.";
        return false;

    }

    [RelayCommand]
    private void CancelDetectedDevice()
    {
        // A cancel with nothing pending leaves Status untouched.
        if (_pendingDetectedDevice is null)
            return;
        ClearDetectedDeviceChoice();
        Status = DescribeConnectionCount();
    }

    /// <summary>
    /// With no connections the add prompt is shown; 3 connections and 0 open slots give "3
    /// connection(s) configured.", and 2 open slots are appended when present.
    /// </summary>
    private string DescribeConnectionCount()
    {
        if (Connections.Count == 0)
            return "No hardware connections yet; add your command station below.";
        return OpenSlotCount <= 0
            ? $"{Connections.Count} connection(s) configured."
            : $"{Connections.Count} connection(s) configured; {OpenSlotCount} open slot(s).";
    }

    private void ClearDetectedDeviceChoice()
    {
        // Clearing the device, the list and the derived properties together keeps the prompt and
        // the targets in step.
        _pendingDetectedDevice = null;
        DetectionTargets.Clear();
        NotifyDetectionTargetState();
    }

    private void NotifyDetectionTargetState()
    {
        OnPropertyChanged(nameof(PendingDetectedDevice));
        OnPropertyChanged(nameof(HasDetectionTargets));
        OnPropertyChanged(nameof(DetectionTargetPrompt));
    }

    private void OnWizardDismissed(object? sender, EventArgs e) => CloseWizard();

    /// <summary>
    /// Unsubscribes before disposing so no wizard event reaches this view model afterwards; calling
    /// it with no wizard open does nothing.
    /// </summary>
    private void CloseWizard()
    {
        var wizard = Wizard;
        if (wizard is null) return;
        wizard.DeviceSelected -= OnDeviceSelected;
        wizard.Dismissed -= OnWizardDismissed;
        wizard.Dispose();
        Wizard = null;
    }

    // --- Preflight checklist panel ---------------------------------------

    public bool IsCheckingSystem => Checklist is not null;

    /// <summary>
    /// Both the checklist button and SystemCheck depend on a preflight service being present.
    /// </summary>
    public bool CanRunPreflight => _preflight is not null;

    [RelayCommand]
    private void SystemCheck()
    {
        // Only one checklist can be open; a second request is ignored.
        if (_preflight is null || Checklist is not null) return;
        var checklist = new HardwareChecklistViewModel(_preflight);
        checklist.Completed += OnChecklistCompleted;
        Checklist = checklist;
    }

    private void OnChecklistCompleted(object? sender, EventArgs e) => CloseChecklist();

    /// <summary>
    /// Removes the Completed handler before clearing Checklist, so a later Completed from the old
    /// instance is not handled; safe to call with no checklist.
    /// </summary>
    private void CloseChecklist()
    {
        var checklist = Checklist;
        if (checklist is null) return;
        checklist.Completed -= OnChecklistCompleted;
        Checklist = null;
    }

    /// <summary>
    /// Tears down the view model. The owned session id and poll source are taken and cleared
    /// together under _learnGate, along with setting _isDisposed and incrementing
    /// _learnLifecycleEpoch; the cancel, dispose and stop calls then run outside the lock.
    /// </summary>
    public void Dispose()
    {
        DisposeFirstConnection();
        Guid? stopSessionId;
        CancellationTokenSource? pollCts;
        lock (_learnGate)
        {
            _isDisposed = true;
            _learnLifecycleEpoch++;
            stopSessionId = _ownedLearnSessionId;
            _ownedLearnSessionId = null;
            pollCts = _learnPollCts;
            _learnPollCts = null;
        }
        IsLearning = false;
        IsStartingLearn = false;
        if (_briefcaseContext is not null)
            _briefcaseContext.Changed -= OnBriefcaseContextChanged;
        OnPropertyChanged(nameof(CanLearn));
        OnPropertyChanged(nameof(CanStartLearning));
        // Cancellation comes before disposal so a running poll loop sees the cancellation.
        pollCts?.Cancel();
        pollCts?.Dispose();

        // Send the lifecycle Stop for a still-owned listening window.
        if (_learner is not null && stopSessionId is { } disposedLearnSessionId)
            _ = StopOwnedLearnSessionOnDisposeAsync(disposedLearnSessionId);
        // The stop request is not awaited; the remaining teardown carries on while it runs.
        CloseWizard();
        CloseChecklist();
        StopConnectionWatch();
        StopMicroNodeWatch();
    }

    /// <summary>
    /// Reloads the layout's connections from the catalog. The package generation is read before the
    /// await, and a changed generation afterwards means a newer load superseded this one, so its
    /// results are dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        var packageGeneration = Volatile.Read(ref _packageGeneration);
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout to configure its hardware connections.";
            return;
        }
        if (!HasNativeHardwareScope)
        {
            SetNativeHardwareUnavailable();
            return;
        }
        IReadOnlyList<HardwareConnection> all;
        try
        {
            all = await _catalog.ListAsync(_layoutId);
        }
        catch (Exception ex)
        {
            // A failed load that is already superseded is ignored; otherwise all lists and the
            // slot count are cleared so nothing stale stays visible.
            if (IsSupersededPackageLoad(packageGeneration))
                return;
            Connections.Clear();
            LearnConnectionChoices.Clear();
            _openSlotIds.Clear();
            OpenSlotCount = 0;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowEmptyConnectionMessage));
            // Scope is read again because it may have changed during the await.
            Status = HasNativeHardwareScope
                ? "RenvaTor could not load the mounted package's hardware connections: " + ex.Message
                : "Hardware Setup needs the signed local layout package to be mounted in RenvaTor.";
            LearnStatus = Status;
            return;
        }
        if (IsSupersededPackageLoad(packageGeneration))
            return;
        // The scope check is repeated after the await, since the package may have been unmounted
        // while the list was loading.
        if (!HasNativeHardwareScope)
        {
            SetNativeHardwareUnavailable();
            return;
        }
        // Empty slots are kept apart as ids in SortOrder order; only real connections appear in
        // the list.
        var connections = all.Where(connection => !connection.IsEmptySlot).ToList();
        _openSlotIds.Clear();
        _openSlotIds.AddRange(all.Where(connection => connection.IsEmptySlot).OrderBy(connection => connection.SortOrder).Select(connection => connection.Id));
        OpenSlotCount = _openSlotIds.Count;
        Connections.Clear();
        foreach (var connection in connections)
            Connections.Add(connection);
        // Keeps the user's learn selection across reloads: earlier selected ids stay selected, and
        // when nothing was selected every enabled connection starts selected. For example, with A
        // selected and B not, a reload offering A, B and C selects only A.
        var selectedLearnConnectionIds = LearnConnectionChoices
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.Id)
            .ToHashSet();
        LearnConnectionChoices.Clear();
        // Only enabled connections are offered for listening.
        foreach (var connection in connections.Where(connection => connection.IsEnabled))
            LearnConnectionChoices.Add(new HardwareLearnConnectionChoice(
                connection,
                selectedLearnConnectionIds.Count == 0 || selectedLearnConnectionIds.Contains(connection.Id)));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEmptyConnectionMessage));
        Status = DescribeConnectionCount();
        OnConnectionsLoadedForFirstConnection();
        // Review recovery runs last, once the connections it may refer to are loaded.
        await RestoreOpenLearnReviewAsync();
    }

    /// <summary>
    /// Clears every connection view and closes detection, then raises each scope-dependent property
    /// so buttons disable.
    /// </summary>
    private void SetNativeHardwareUnavailable()
    {
        Connections.Clear();
        LearnConnectionChoices.Clear();
        _openSlotIds.Clear();
        OpenSlotCount = 0;
        ClearDetectedDeviceChoice();
        CloseWizard();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEmptyConnectionMessage));
        OnPropertyChanged(nameof(HasNativeHardwareScope));
        OnPropertyChanged(nameof(CanConfigureHardware));
        OnPropertyChanged(nameof(CanMutateHardware));
        OnPropertyChanged(nameof(CanLearn));
        OnPropertyChanged(nameof(CanStartLearning));
        Status = "Hardware Setup needs the signed local layout package to be mounted in RenvaTor. Resolve the connected-cache activation message, then refresh this page.";
        LearnStatus = "Listen & Learn is unavailable until the signed local layout package is mounted; cloud connection records are not native runtime interfaces.";
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked increment in OnBriefcaseContextChanged so a load
    /// started on an older package sees the newer generation.
    /// </summary>
    private bool IsSupersededPackageLoad(int generation) => generation != Volatile.Read(ref _packageGeneration);

    private void OnBriefcaseContextChanged(object? sender, EventArgs e)
    {
        // Changes arriving after Dispose are ignored.
        if (_isDisposed)
            return;
        // Bumping the generation first makes any load still in flight discard its results once it
        // resumes.
        Interlocked.Increment(ref _packageGeneration);
        OnPropertyChanged(nameof(HasNativeHardwareScope));
        OnPropertyChanged(nameof(CanConfigureHardware));
        OnPropertyChanged(nameof(CanMutateHardware));
        OnPropertyChanged(nameof(ShowEmptyConnectionMessage));
        OnPropertyChanged(nameof(CanLearn));
        OnPropertyChanged(nameof(CanStartLearning));
        _ = ReloadAfterBriefcaseContextChangedAsync();
    }

    /// <summary>
    /// Catches everything because the caller starts this without awaiting it; a failure is shown in
    /// both status lines rather than left unobserved.
    /// </summary>
    private async Task ReloadAfterBriefcaseContextChangedAsync()
    {
        try { await LoadAsync(); }
        catch (Exception ex)
        {
            Status = "RenvaTor could not refresh native hardware configuration: " + ex.Message;
            LearnStatus = Status;
        }
    }

    /// <summary>
    /// Reopens a durable review stored for the layout and reconciles it with the engine's exact
    /// listening window: a terminal or mismatched status closes it, an unreadable status keeps
    /// polling, an active capture is stopped, and a finished one is persisted and finalised.
    /// </summary>
    private async Task RestoreOpenLearnReviewAsync()
    {
        if (_learnPersistence?.IsAvailable != true || !HasLayout)
            return;

        var active = await _learnPersistence.GetActiveAsync(_layoutId);
        // A NotFound failure just means no review is stored, so only other failures are reported.
        if (!active.Success)
        {
            if (active.FailureKind != HardwareLearnPersistenceFailureKind.NotFound)
                LearnStatus = "Listen & Learn review recovery failed: " + (active.Error ?? "unknown persistence error");
            return;
        }
        if (active.Session is null)
            return;

        // The roster is loaded first, before the stored candidates are rendered.
        await LoadLearnRosterAsync(CancellationToken.None);
        SetDurableLearnReviewOpen(true);
        _explicitLearnRecoveryFailed = false;
        _lastPersistedLearnSession = active.Session;
        _latestOwnedLearnSnapshot = null;
        // The stored threshold is converted to the double the view model uses.
        LearnConfidenceThreshold = Convert.ToDouble(active.Session.ConfidenceThreshold);
        LearnSessionId = active.Session.LearnSessionId;
        var display = BuildDurableLearnDisplay(active.Session);
        RenderLearnSnapshotCandidates(display);
        // Without a configured learner the engine capture can neither be checked nor stopped, so
        // the review is held as learning with evidence pending until the engine is reachable.
        if (_learner?.IsConfigured != true)
        {
            IsLearning = true;
            SetLearnEvidenceWritePending(true);
            LearnStatus = "Recovered an unfinished Listen & Learn review, but this head cannot verify or stop its exact engine capture. Reconnect the RenvaTor engine before reviewing or aborting it.";
            return;
        }

        HardwareLearnSnapshot status;
        // An exception is turned into an unavailable snapshot with the offline code so it takes
        // the same path as a refused status read.
        try { status = await _learner.GetStatusAsync(active.Session.LearnSessionId, CancellationToken.None); }
        catch (Exception)
        {
            status = HardwareLearnSnapshot.Unavailable("engine_offline_or_unauthorized");
        }
        if (!status.Available)
        {
            if (IsTerminalExactLearnStatusError(status.Error))
            {
                HandleMissingExactLearnSnapshot(active.Session.LearnSessionId, status.Error);
                return;
            }
            // A failed status read is not proof the exact engine capture ended;
            // keep polling it.
            if (TryAdoptRecoveredLearnSession(active.Session.LearnSessionId))
            {
                IsLearning = true;
                SetLearnEvidenceWritePending(true);
                RestartOwnedLearnPolling(active.Session.LearnSessionId);
                LearnStatus = DescribeLearnError(status.Error)
                    + " The recovered exact listening window may still be active; Stop remains available and status recovery will retry.";
            }
            return;
        }
        // A snapshot for another session or scope is not the exact evidence; it is handled like a
        // lost snapshot, with a code DescribeLearnError explains.
        if (status.LearnSessionId != active.Session.LearnSessionId)
        {
            HandleMissingExactLearnSnapshot(active.Session.LearnSessionId, "learn_session_identity_mismatch");
            return;
        }
        if (!HasExactRecoveredCaptureScope(active.Session, status))
        {
            HandleMissingExactLearnSnapshot(active.Session.LearnSessionId, "learn_capture_scope_mismatch");
            return;
        }

        if (status.Active)
        {
            // If this instance cannot adopt the running capture, it is stopped and nothing more is
            // done here.
            if (!TryAdoptRecoveredLearnSession(active.Session.LearnSessionId))
            {
                await StopOwnedLearnSessionOnDisposeAsync(active.Session.LearnSessionId);
                return;
            }
            // The live snapshot is applied first so the stop below works on its latest candidates.
            ApplyOwnedLearnSnapshot(status, active.Session.LearnSessionId);
            // Stop the exact running window before persisting its result.
            await StopLearningCore(persistAttempted: false);
        }
        else
        {
            // A capture that already ended is applied, persisted and finalised in one pass,
            // passing on the persistence result.
            ApplyOwnedLearnSnapshot(status, active.Session.LearnSessionId);
            var persisted = await PersistOwnedLearnSnapshotAsync(status, active.Session.LearnSessionId, CancellationToken.None);
            await FinalizeInactiveLearnSnapshotAsync(
                active.Session.LearnSessionId,
                persisted,
                "Recovered the completed Listen & Learn capture",
                CancellationToken.None);
        }
    }
}

using NorraTia.App.Navigation;
using NorraTia.App.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    /// <summary>
    /// Runs one connect or disconnect on a row. The flag and the row's IsActing are raised before
    /// any await so the commands are disabled at once, and both are always lowered in finally, even
    /// when the page is disposed mid-action.
    /// </summary>
    private async Task ActCoreAsync(HardwareConnectionRowViewModel row, bool connect)
    {
        _connectionActing = true;
        row.IsActing = true;
        row.ActionMessage = null;
        NotifyConnectionCommands();
        try
        {
            // The action is ordered behind the last status read rather than overlapped with it,
            // so a read that captured the connection before the action cannot finish after it
            // and paint the row with the old state. The wait is inside the flag, so a refresh
            // landing while one is in flight does not get a read of its own.
            var observation = _connectionObservation;
            if (observation is not null && !observation.IsCompleted)
            {
                // A failed earlier read is of no interest here; only its completion matters for
                // ordering.
                try { await observation; } catch { }
            }

            // Anything the runtime throws stands in as a refused answer, so the row still gets
            // a message and the controls come back.
            HardwareConnectionRuntimeRead read;
            try
            {
                read = connect
                    ? await _connectionRuntime.ConnectAsync(_layoutId, row.Id)
                    : await _connectionRuntime.DisconnectAsync(_layoutId, row.Id);
            }
            catch (Exception)
            {
                // The refused read carries no rows, so the live states stay as they were and only
                // the message is shown.
                read = HardwareConnectionRuntimeRead.Refused(
                    "account_outcome_uncertain",
                    UserAccountViewModel.HardwareRuntimeReason("account_outcome_uncertain"));
            }

            // Navigation finished while the action was in flight. There is nothing left here to
            // show it on.
            if (_isDisposed)
            {
                return;
            }

            // An empty row set means the runtime gave no states, so the current ones are kept
            // rather than cleared.
            if (read.Rows.Count > 0)
            {
                ApplyLiveStates(read, replace: true);
            }
            if (!read.Success
                && read.Message is { } text
                && (!_liveStates.TryGetValue(row.Id, out var state)
                    || state.Detail != text))
            {
                // Only when it is not already the row's own detail; otherwise the same words
                // would show twice.
                row.ActionMessage = text;
            }
            // Starts the settle window from the end of the action, so later status reads during it
            // are weighed against a state that has just been changed.
            _settleUntil = DateTimeOffset.UtcNow + ConnectionSettleWindow;
        }
        finally
        {
            row.IsActing = false;
            _connectionActing = false;
            NotifyConnectionCommands();
        }
    }

    private void NotifyConnectionCommands()
    {
        OnPropertyChanged(nameof(HasLiveConnections));
        ConnectRowCommand.NotifyCanExecuteChanged();
        DisconnectRowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The last search or connect run the first connection page started, or null. Completes
    /// with the run.
    /// </summary>
    public Task? FirstConnectionRun { get; private set; }

    /// <summary>
    /// The setter raises every derived property and command that reads the phase, so the view
    /// follows a change without each caller raising them.
    /// </summary>
    public FirstConnectionPhase FirstConnectionPhase
    {
        get => _firstConnectionPhase;
        private set
        {
            if (!SetProperty(ref _firstConnectionPhase, value))
            {
                return;
            }
            OnPropertyChanged(nameof(ShowFirstConnection));
            OnPropertyChanged(nameof(ShowEmptyConnectionMessage));
            OnPropertyChanged(nameof(FirstConnectionTitle));
            OnPropertyChanged(nameof(FirstConnectionText));
            OnPropertyChanged(nameof(IsFirstConnectionSearching));
            OnPropertyChanged(nameof(ShowFirstConnectionSystems));
            OnPropertyChanged(nameof(HasFirstConnectionOffers));
            FindCommandStationCommand.NotifyCanExecuteChanged();
            ConnectFirstConnectionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The banner shows only while the list is empty, detection is available and there is a layout;
    /// Hidden turns it off whatever the rest says.
    /// </summary>
    public bool ShowFirstConnection => FirstConnectionPhase != FirstConnectionPhase.Hidden
        && CanDetect
        && HasLayout
        && IsEmpty;

    public bool IsFirstConnectionSearching => FirstConnectionPhase is FirstConnectionPhase.Searching
        or FirstConnectionPhase.Connecting;

    /// <summary>
    /// Found with no offers is not reached by SearchAsync, which picks NotFound when there are
    /// none, but this keeps the list hidden if offers are cleared while Found.
    /// </summary>
    public bool HasFirstConnectionOffers => FirstConnectionPhase == FirstConnectionPhase.Found
        && FirstConnectionOffers.Count > 0;

    public bool ShowFirstConnectionSystems => FirstConnectionPhase is FirstConnectionPhase.Found or FirstConnectionPhase.NotFound;

    /// <summary>
    /// With one offer the title names it; any other count, including zero, uses the plural form.
    /// </summary>
    public string FirstConnectionTitle => FirstConnectionPhase switch
    {
        FirstConnectionPhase.Searching => "Looking for your command station",
        FirstConnectionPhase.Found => FirstConnectionOffers.Count == 1
            ? "Found your " + FirstConnectionOffers[0].Name
            : $"Found {FirstConnectionOffers.Count} command stations",
        FirstConnectionPhase.Connecting => "Connecting",
        _ => "Connect your command station"
    };

    public string FirstConnectionText
    {
        get
        {
            // A set message wins over every phase text, so a failure or passive-only note stays
            // until the next search or connect clears it.
            if (_firstConnectionMessage is { } message)
            {
                return message;
            }
            return FirstConnectionPhase switch
            {
                FirstConnectionPhase.Searching => _firstConnectionSystem is { } searched
                    ? "Searching every port on this computer for your " + SystemWords(searched) + ". This takes a few seconds."
                    : "Checking the USB ports and the network on this computer. This takes a few seconds.",
                FirstConnectionPhase.Found => "Connect saves it for this layout with its system, port and the usual settings, and connects it. You can change anything later with Edit.",
                FirstConnectionPhase.NotFound => _firstConnectionSystem is { } missing
                    ? "No " + SystemWords(missing) + " answered on this computer. Check that it is plugged in and switched on, then search again, or use Add connection to enter it yourself."
                    : "Nothing RenvaTor can connect to answered on this computer. Plug in your command station and switch it on, then choose which one you have.",
                _ => ""
            };
        }
    }

    // The connections only become known a moment after this page is shown, when the first
    // status read finishes, so the page decides there. The search starts at most once.
    private void OnConnectionsLoadedForFirstConnection()
    {
        if (!IsEmpty)
        {
            // A connection arrived while the list was empty, so the page has nothing left to
            // offer.
            if (FirstConnectionPhase != FirstConnectionPhase.Connecting)
            {
                // Connecting is left alone because ConnectAsync is what added the connection and
                // will set the phase itself once its save returns.
                FirstConnectionPhase = FirstConnectionPhase.Idle;
            }
            return;
        }
        // The list can become empty again during the life of the page, after the last
        // connection is deleted, so the banner is reevaluated.
        OnPropertyChanged(nameof(ShowFirstConnection));
        if (_firstConnectionAsked || !CanDetect || !HasLayout || !HasNativeHardwareScope || _isDisposed)
        {
            return;
        }
        _firstConnectionAsked = true;
        // The flag is set before the search starts so a second load during the search cannot start
        // another.
        FirstConnectionRun = SearchAsync(null);
    }

    /// <summary>
    /// Searches for one system, or for every system when none is given.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFindCommandStation))]
    private Task FindCommandStation(string? system) => FirstConnectionRun = SearchAsync(system);

    /// <summary>
    /// A system may be searched again from Found or NotFound, but never while a search or connect
    /// is running.
    /// </summary>
    private bool CanFindCommandStation(string? system)
        => !IsFirstConnectionSearching && CanDetect && !IsOverlayOpen;

    [RelayCommand(CanExecute = nameof(CanConnectFirstConnection))]
    private Task ConnectFirstConnection(FirstConnectionOffer? offer) => FirstConnectionRun = ConnectAsync(offer!);

    private bool CanConnectFirstConnection(FirstConnectionOffer? offer)
        => offer is not null
           && FirstConnectionPhase == FirstConnectionPhase.Found
           && CanMutateHardware
           && !IsEditing
           && !IsOverlayOpen;

    private async Task SearchAsync(string? system)
    {
        if (_detectionClient is null || _isDisposed)
        {
            return;
        }
        var client = _detectionClient;
        _firstConnectionSystem = system;
        _firstConnectionMessage = null;
        // Devices and offers from a previous run are dropped before the new run can add to them.
        _firstConnectionDevices.Clear();
        FirstConnectionOffers.Clear();
        FirstConnectionPhase = FirstConnectionPhase.Searching;
        var completed = new TaskCompletionSource<HardwareDetectionCompletedEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _firstConnectionClient = client;

        void OnFound(object? _, DetectedHardwareDevice device)
        {
            // DeviceDetected may be raised off the UI thread, so the list is locked both here and
            // where it is copied.
            lock (_firstConnectionDevices)
            {
                _firstConnectionDevices.Add(device);
            }
        }

        void OnCompleted(object? sender, HardwareDetectionCompletedEventArgs e)
        {
            completed.TrySetResult(e);
        }

        client.DeviceDetected += OnFound;
        client.DetectionCompleted += OnCompleted;
        HardwareDetectionCompletedEventArgs outcome;
        try
        {
            // A run that ended without raising its completed event counts as a full,
            // successful one.
            await (system is null
                ? client.StartDetectionAsync()
                : client.SearchDetectionAsync(system));
            // The completed event is read only if it already fired; waiting for it otherwise could
            // hang when a client ends without raising it.
            outcome = completed.Task.IsCompleted
                ? await completed.Task
                : HardwareDetectionCompletedEventArgs.Success(HardwareDetectionMode.Full);
        }
        catch (Exception)
        {
            outcome = new HardwareDetectionCompletedEventArgs(
                HardwareDetectionCompletionStatus.Failed,
                HardwareDetectionFailureReason.TransportFailure,
                HardwareDetectionMode.None,
                "hardware_detection_transport_failed");
        }
        finally
        {
            // Handlers are removed in finally so a failed or ended run cannot keep adding devices
            // to a later search.
            client.DeviceDetected -= OnFound;
            client.DetectionCompleted -= OnCompleted;
            _firstConnectionClient = null;
        }
        if (_isDisposed)
        {
            return;
        }

        DetectedHardwareDevice[] devices;
        lock (_firstConnectionDevices)
        {
            devices = _firstConnectionDevices.ToArray();
        }
        // One offer per port, the most confident answer on it, most confident ports first.
        var offers = devices
            .Where(device => !string.IsNullOrWhiteSpace(device.ConnectionPath))
            .GroupBy(device => device.ConnectionPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(device => device.Confidence)
                .ThenByDescending(device => device.DetectionLayer)
                .First())
            .OrderByDescending(device => device.Confidence)
            .ThenBy(device => device.DetectionLayer)
            .Select(device => new FirstConnectionOffer(device, SystemWords(device.ProtocolId)))
            .ToArray();
        foreach (var offer in offers)
        {
            FirstConnectionOffers.Add(offer);
        }
        // A failure that still produced offers is shown as Found; the failure message appears only
        // when there is nothing to offer.
        if (outcome.Status == HardwareDetectionCompletionStatus.Failed && offers.Length == 0)
        {
            _firstConnectionMessage = outcome.Mode == HardwareDetectionMode.PassiveOnly
                || outcome.FailureReason == HardwareDetectionFailureReason.OperatingSessionActive
                ? "RenvaTor cannot search while a session is running or a connection is open, because a search talks to the ports. End the session, then search again."
                : "RenvaTor could not search this computer's ports just now. Search again, or use Add connection to enter your command station yourself.";
        }
        else if (offers.Length == 0 && outcome.Mode == HardwareDetectionMode.PassiveOnly)
        {
            // Only the USB ports were looked at because a session is running or a connection
            // is open. Say so rather than that nothing answered.
            _firstConnectionMessage = "RenvaTor only looked at the USB ports, because a session is running or a connection is open. End the session to search every port.";
        }
        // Set last so the title and text computed from offers and message see the final values.
        FirstConnectionPhase = offers.Length == 0 ? FirstConnectionPhase.NotFound : FirstConnectionPhase.Found;
    }

    // Opens the add form on the offer, saves it through the ordinary save path and connects
    // the saved row. A save that is refused leaves the offer in place with the form's message.
    private async Task ConnectAsync(FirstConnectionOffer offer)
    {
        // Checked again because the phase or editing state may have changed since the command was
        // enabled.
        if (!CanConnectFirstConnection(offer))
        {
            return;
        }
        var device = offer.Device;
        _firstConnectionMessage = null;
        FirstConnectionPhase = FirstConnectionPhase.Connecting;
        OpenDetectedDeviceForAdd(device);
        await Save();
        if (_isDisposed)
        {
            return;
        }
        // Save leaves IsEditing set when it refuses, which is the only sign here that nothing was
        // saved; Status then holds the form's reason.
        if (IsEditing)
        {
            // Save stayed on the form, so the connection was not saved. The offer stays to be
            // taken again, with the form's own message.
            _firstConnectionMessage = "The connection was not saved. " + Status;
            FirstConnectionPhase = FirstConnectionPhase.Found;
            return;
        }
        // The saved row is found by driver and port, ignoring case, since Save does not hand it
        // back. Null means no row matched and only the count is reported.
        var row = ConnectionRows.FirstOrDefault(candidate =>
            string.Equals(candidate.Connection.DriverType, device.ProtocolId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Connection.ConnectionString, device.ConnectionPath, StringComparison.OrdinalIgnoreCase));
        FirstConnectionPhase = FirstConnectionPhase.Idle;
        // The saved row is connected when live connections are available.
        if (row is not null && HasLiveConnections)
        {
            await Act(row, connect: true);
        }
        // Set after Act so the saved message replaces whatever the connect step left in Status.
        Status = row is null
            ? DescribeConnectionCount()
            : "Saved " + row.Connection.DisplayName + " for this layout. Its state is shown on its row.";
    }

    private bool IsKnownDriver(string code)
        => Drivers.Any(driver => string.Equals(driver.Code, code, StringComparison.OrdinalIgnoreCase));

    // The name a person knows the system by.
    private static string SystemWords(string code) => code.ToUpperInvariant() switch
    {
        "LOCONET" => "Digitrax LocoNet",
        "NCE" => "NCE",
        "DCC_EX" => "DCC-EX",
        "XPRESSNET" => "Lenz XpressNet",
        "Z21" => "Roco Z21",
        "ESU" => "ESU ECoS",
        "MAERKLIN" => "Märklin",
        "JMRI" => "JMRI",
        "LCC" => "LCC",
        "SPROG" => "SPROG",
        _ => code
    };

    private void DisposeFirstConnection()
    {
        // A search still running is cancelled; its result is dropped because the page is gone.
        var client = _firstConnectionClient;
        // Only a run still in Searching is cancelled, and the call is not awaited because disposal
        // does not wait for the client.
        if (client is not null && FirstConnectionPhase == FirstConnectionPhase.Searching)
        {
            _ = client.CancelDetectionAsync(default);
        }
    }

    public bool ShowMicroNodes
    {
        get => _showMicroNodes;
        private set => SetProperty(ref _showMicroNodes, value);
    }

    public string? MicroNodeSummary
    {
        get => _microNodeSummary;
        private set => SetProperty(ref _microNodeSummary, value);
    }

    public string? MicroNodePairing
    {
        get => _microNodePairing;
        private set
        {
            if (SetProperty(ref _microNodePairing, value))
            {
                OnPropertyChanged(nameof(HasMicroNodePairing));
            }
        }
    }

    public bool HasMicroNodePairing => MicroNodePairing is not null;

    // The number of micro-node reads that have finished while the page was open.
    public int MicroNodeObservations { get; private set; }

    private void StartMicroNodeWatch()
    {
        if (_microNodes is null || !HasLayout || _isDisposed)
        {
            return;
        }
        // Each start makes a new source; StopMicroNodeWatch cancels and disposes the old one, so
        // the two are meant to be called in pairs.
        _microNodeWatch = new CancellationTokenSource();
        _ = WatchMicroNodesAsync(_microNodeWatch.Token);
    }

    private void StopMicroNodeWatch()
    {
        var source = _microNodeWatch;
        _microNodeWatch = null;
        if (source is null)
        {
            return;
        }
        source.Cancel();
        source.Dispose();
    }

    private async Task WatchMicroNodesAsync(CancellationToken token)
    {
        try
        {
            if (Ready is { } first)
            {
                // The first read waits for the page to finish loading, and a failed load still
                // lets the watch go on.
                try { await first; } catch { }
            }
            // The disposed check ends the loop even if the token was never cancelled.
            while (!token.IsCancellationRequested && !_isDisposed)
            {
                await ObserveMicroNodesOnceAsync();
                // The delay is the only await that observes the token, so a cancel during a read
                // takes effect after that read.
                await Task.Delay(ConnectionWatchInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Navigating away stops the watch. A read already in flight finishes unobserved.
        }
    }

    /// <summary>
    /// Reads the hosted micro-nodes once. While a read is in flight, callers get that read
    /// instead of starting another.
    /// </summary>
    public Task ObserveMicroNodesOnceAsync()
    {
        if (_microNodes is null || !HasLayout || _isDisposed)
        {
            return Task.CompletedTask;
        }
        // Reuses the read in flight so a poll and an outside caller share one read instead of
        // overlapping.
        var current = _microNodeObservation;
        if (current is not null && !current.IsCompleted)
        {
            return current;
        }
        return _microNodeObservation = ObserveMicroNodesCoreAsync();
    }

    private async Task ObserveMicroNodesCoreAsync()
    {
        MicroNodeStatusRead read;
        try
        {
            read = await _microNodes!.ReadAsync();
        }
        catch (Exception)
        {
            // A failed read leaves the last state on screen.
            return;
        }
        if (_isDisposed)
        {
            return;
        }
        // Counted for every finished read, also one that has nothing to show.
        MicroNodeObservations++;
        // Unsuccessful reads and reads without a snapshot leave the previous rows and summary as
        // they were.
        if (read is not { Success: true, Snapshot: { } snapshot })
        {
            return;
        }
        ApplyMicroNodes(snapshot);
    }

    private void ApplyMicroNodes(global::RenvaTor.Runtime.Contracts.MicroNodes.MicroNodeHostSnapshot snapshot)
    {
        // A snapshot for another layout counts as having no nodes, so the section hides rather
        // than showing foreign nodes.
        var hasNodes = snapshot.LayoutId == _layoutId && !snapshot.Nodes.IsDefaultOrEmpty;
        var rows = hasNodes
            ? snapshot.Nodes.Select(row => MicroNodeRowViewModel.From(
                row,
                Connections.FirstOrDefault(connection => connection.Id == row.ConnectionId),
                TimeZoneInfo.Local)).ToList()
            : [];

        // Rows are replaced only when their content changed, so a poll does not close a
        // drop-down the person has open.
        if (!rows.SequenceEqual(MicroNodeRows))
        {
            MicroNodeRows.Clear();
            foreach (var row in rows)
            {
                MicroNodeRows.Add(row);
            }
        }
        // With no nodes the summary is blank, and ShowMicroNodes below hides the section anyway.
        var summary = !hasNodes ? ""
            : snapshot.State switch
            {
                "hosting" when snapshot.ConnectedMqttClients == 1
                    => "This computer is hosting the micro-nodes. 1 MQTT node is connected.",
                "hosting"
                    => $"This computer is hosting the micro-nodes. {snapshot.ConnectedMqttClients} MQTT nodes are connected.",
                "placed_elsewhere" => MicroNodeWords.Sentence("micro_node_broker_placed_elsewhere"),
                _ => MicroNodeWords.Sentence(snapshot.Reason) ?? "Micro-nodes are not being hosted on this computer."
            };

        MicroNodeSummary = summary;
        // Pairing details show only while this computer is hosting and a PIN is set; otherwise the
        // line is cleared.
        MicroNodePairing = hasNodes && snapshot.State == "hosting" && snapshot.PairingPin is { } pin
            ? $"Pairing PIN {pin} · MQTT port {snapshot.MqttPort} · WebSocket port {snapshot.WebSocketPort}"
            : null;
        ShowMicroNodes = hasNodes;
    }
}

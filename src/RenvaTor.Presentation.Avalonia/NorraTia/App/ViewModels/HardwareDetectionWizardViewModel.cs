/*
 * Drives a hardware detection dialog. It subscribes to a detection client's device, progress and
 * completion events, and routes each one through a dispatch delegate so that the row list and
 * properties change on the UI thread. The device list has no duplicates and is ordered by
 * confidence, then by detection layer. Start launches the scan once. Use, Cancel and Done raise
 * Dismissed so the owner can close the dialog, and Use raises DeviceSelected first. After the scan
 * completes, a LocoNet row can open an inventory panel: it asks for confirmation, awaits the
 * client's inventory call, then shows either the roster or a refusal sentence. An attempt counter
 * discards results from asks that were closed or replaced, and Dispose unsubscribes from the
 * client and requests cancellation.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using RenvaTor.Runtime.Contracts;


namespace NorraTia.App.ViewModels;

/// <summary>
/// A single use-optional row plus the immutable detection evidence it represents.
/// </summary>
public sealed class DetectedDeviceRow
{
    public DetectedDeviceRow(DetectedHardwareDevice device)
    {
        Device = device;
    }

    public DetectedHardwareDevice Device
    {
        get;
    }

    public string DisplayName => Device.EffectiveDisplayName;

    public string ProtocolId => Device.ProtocolId;

    public string ConnectionPath => Device.ConnectionPath;

    /// <summary>
    /// Formats as, for example, "Layer 2 • Confidence 0.90" for layer 2 and confidence 0.9.
    /// AdditionalInfo is appended after another bullet only when it is not blank.
    /// </summary>
    public string Meta => $"Layer {Device.DetectionLayer} • Confidence {Device.Confidence:0.00}" +
                          (string.IsNullOrWhiteSpace(Device.AdditionalInfo) ? string.Empty : $" • {Device.AdditionalInfo}");

    /// <summary>
    /// Gates the Use command. A row lacking either a protocol or a connection path can still be
    /// listed, but it shows UnusableReason instead.
    /// </summary>
    public bool CanUse => Device.HasProtocol && Device.HasConnectionPath;

    /// <summary>
    /// The only device class the desktop can interrogate for a roster: a LocoNet interface with a
    /// known connection path.
    /// </summary>
    public bool CanInventory => Device.ProtocolId == "LOCONET" && Device.HasConnectionPath;

    /// <summary>
    /// A user-facing explanation for a row whose engine detection was not definitive.
    /// </summary>
    public string? UnusableReason
    {
        get
        {
            // The checks run in order, so the final return is reached only when a protocol is
            // present and the path is missing.
            if (CanUse)
            {
                return null;
            }

            if (!Device.HasProtocol && !Device.HasConnectionPath)
            {
                return "No protocol or connection path was reported. Add the connection manually in Hardware Setup.";
            }

            if (!Device.HasProtocol)
            {
                return "No protocol identified. Add the connection manually in Hardware Setup to choose a driver.";
            }

            return "No connection path was reported. Add the connection manually in Hardware Setup and enter the device's port or address.";
        }
    }
}

/// <summary>
/// The Use/Cancel hardware detection wizard.
/// Cancel closes without returning a device; Use returns the detected device evidence.
/// </summary>
public sealed partial class HardwareDetectionWizardViewModel : ViewModelBase, IDisposable
{
    private readonly IHardwareDetectionClient _client;
    /// <summary>
    /// Every client callback's work goes through this delegate. The default runs work inline when
    /// already on the Avalonia UI thread and posts it otherwise.
    /// </summary>
    private readonly Action<Action> _dispatch;

    /// <summary>
    /// Set by the first Start call and never cleared, so a view model scans at most once.
    /// </summary>
    private bool _autoStarted;
    /// <summary>
    /// The last completion arguments. They stay null until the client reports completion, and
    /// Subtitle reads them to pick its text.
    /// </summary>
    private HardwareDetectionCompletedEventArgs? _completion;

    public event EventHandler<DetectedHardwareDevice>? DeviceSelected;

    public event EventHandler? Dismissed;

    /// <summary>
    /// Chains to the main constructor with a MockHardwareDetectionClient and the default dispatch.
    /// </summary>
    public HardwareDetectionWizardViewModel()
        : this(new MockHardwareDetectionClient())
    {
    }

    public HardwareDetectionWizardViewModel(IHardwareDetectionClient client, Action<Action>? dispatch = null)
    {
        _client = client;
        _dispatch = dispatch ?? DefaultDispatch;
        // These subscriptions are removed only in Dispose. The handlers may be called from any
        // thread because each one hands its work to _dispatch.
        _client.DeviceDetected += OnDeviceDetected;
        _client.ProgressChanged += OnProgressChanged;
        _client.DetectionCompleted += OnDetectionCompleted;
    }

    private static void DefaultDispatch(Action action)
    {
        // When the caller is already on the UI thread, the action runs synchronously and its
        // effects are visible on return. Otherwise Post queues it and returns at once.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Kept sorted by InsertSorted. HasDevices has no backing field, so OnDeviceDetected raises its
    /// change notification by hand after each insert.
    /// </summary>
    public ObservableCollection<DetectedDeviceRow> Devices { get; } = [];

    [ObservableProperty]
    private double _progress;

    /// <summary>
    /// Set only by OnDetectionCompleted and never reset. The attributes re-raise every property
    /// whose text or visibility depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    [NotifyPropertyChangedFor(nameof(EmptyStateText))]
    [NotifyPropertyChangedFor(nameof(ShowCancel))]
    [NotifyPropertyChangedFor(nameof(DoneLabel))]
    [NotifyPropertyChangedFor(nameof(CanAskInventory))]
    private bool _isComplete;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInventory))]
    [NotifyPropertyChangedFor(nameof(InventoryTitle))]
    private string? _inventoryPort;

    [ObservableProperty]
    private bool _inventoryConfirming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAskInventory))]
    private bool _inventoryRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInventory))]
    [NotifyPropertyChangedFor(nameof(InventorySections))]
    private LocoNetInventory? _inventory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInventoryError))]
    private string? _inventoryError;

    /// <summary>
    /// Invalidates a roster another ask has since replaced, so a refused ask never puts a
    /// refusal line in front of a running one.
    /// </summary>
    private int _inventoryAttempt;

    public bool HasDevices => Devices.Count > 0;

    public string Title => "Hardware Detection";

    /// <summary>
    /// PassiveOnly mode picks its sentence from ReasonToken whatever the status. Otherwise, the
    /// malformed-entry cases must come before the general Partial and Failed cases or they would
    /// never match. Any other status, including a null _completion, falls through to the
    /// device-count sentences.
    /// </summary>
    public string Subtitle => !IsComplete
        ? "Searching for connected hardware…"
        : _completion?.Mode == HardwareDetectionMode.PassiveOnly
            ? _completion.ReasonToken switch
            {
                "hardware_connection_open" => "USB detection is complete. Connected USB devices are usable; active probes were skipped because a hardware connection is open. Disconnect it to run a full scan.",
                "operating_session_active" => "USB detection is complete. Connected USB devices are usable; active probes were skipped because an operating session is active.",
                _                          => "USB detection is complete. Connected USB devices are usable; the layout engine skipped active probes."
            }
            : _completion?.Status switch
            {
                HardwareDetectionCompletionStatus.Partial when _completion.ReasonToken == "malformed_device_entries"
                    => "Hardware detection finished, but some devices the layout engine reported could not be read and were skipped. Any devices shown are still usable.",
                HardwareDetectionCompletionStatus.Partial
                    => "Hardware detection ended early: " + DescribeFailure(_completion.FailureReason) + " Devices found before the interruption are still available.",
                HardwareDetectionCompletionStatus.Failed when _completion.ReasonToken == "malformed_device_entries"
                    => "Hardware detection failed: none of the devices the layout engine reported could be read.",
                HardwareDetectionCompletionStatus.Failed
                    => "Hardware detection failed: " + DescribeFailure(_completion.FailureReason),
                HardwareDetectionCompletionStatus.Cancelled => "Hardware detection was cancelled.",
                _ when HasDevices => "Scan complete. Click 'Use this' on a device, or Done to return.",
                _ => "Scan complete. No compatible devices were found."
            };

    public string EmptyStateText => IsComplete
        ? "No devices were returned."
        : "No devices detected yet; scanning…";

    public bool ShowCancel => !IsComplete;

    public string DoneLabel => IsComplete ? "Done" : "Done (skip)";

    /// <summary>
    /// The detection run started by <see cref="Start"/>; null until then.
    /// </summary>
    public Task? DetectionRun { get; private set; }

    /// <summary>
    /// Begins device discovery exactly once.
    /// </summary>
    public Task Start()
    {
        if (_autoStarted)
        {
            // Later calls hand back the same task. If StartDetectionAsync threw synchronously, the
            // flag is already set, DetectionRun is still null, and Task.CompletedTask is returned
            // instead.
            return DetectionRun ?? Task.CompletedTask;
        }

        _autoStarted = true;
        DetectionRun = _client.StartDetectionAsync();
        return DetectionRun;
    }

    private void OnDeviceDetected(object? sender, DetectedHardwareDevice device)
    {
        // Two reports count as the same device when their connection paths match ignoring case and
        // their protocol ids match exactly. For example, "COM3"/"LOCONET" after "com3"/"LOCONET"
        // is dropped, but "COM3"/"LocoNet" is added.
        _dispatch(() =>
        {
            // Skip a device that is already listed.
            foreach (var existing in Devices)
            {
                if (string.Equals(existing.Device.ConnectionPath, device.ConnectionPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Device.ProtocolId, device.ProtocolId, StringComparison.Ordinal))
                {
                    return;
                }
            }

            InsertSorted(new DetectedDeviceRow(device));
            OnPropertyChanged(nameof(HasDevices));
        });
    }

    /// <summary>
    /// Finds the first row that the new row outranks: higher confidence, or equal confidence with a
    /// lower layer. Ties on both go after existing rows, which keeps arrival order. For example,
    /// inserting 0.7/L1 into [0.9/L1, 0.7/L2] stops at index 1.
    /// </summary>
    private void InsertSorted(DetectedDeviceRow row)
    {
        var insertIndex = 0;
        while (insertIndex < Devices.Count)
        {
            var existing = Devices[insertIndex].Device;
            if (row.Device.Confidence > existing.Confidence ||
                (row.Device.Confidence == existing.Confidence && row.Device.DetectionLayer < existing.DetectionLayer))
            {
                break;
            }

            insertIndex++;
        }

        Devices.Insert(insertIndex, row);
    }

    private void OnProgressChanged(object? sender, HardwareDetectionProgress e)
    {
        // Keeps the bar in range whatever the client reports: 1.2 becomes 1 and -0.1 becomes 0.
        _dispatch(() => Progress = Math.Clamp(e.Fraction, 0, 1));
    }

    private void OnDetectionCompleted(object? sender, HardwareDetectionCompletedEventArgs e)
    {
        _dispatch(() =>
        {
            // Assigned before IsComplete so that the Subtitle notification raised by IsComplete
            // reads the new arguments. Progress is forced to 1 even if the last reported fraction
            // was lower.
            _completion = e;
            IsComplete = true;
            Progress = 1;
        });
    }

    /// <summary>
    /// Enum values without a case, including any added later, get the generic sentence.
    /// </summary>
    private static string DescribeFailure(HardwareDetectionFailureReason reason) => reason switch
    {
        HardwareDetectionFailureReason.EngineUnavailable => "The layout engine is unavailable or is not paired with the desktop.",
        HardwareDetectionFailureReason.AuthenticationRequired => "The layout engine did not accept the desktop session. Sign in again and retry.",
        HardwareDetectionFailureReason.AccessDenied => "This signed-in session is not allowed to start hardware detection.",
        HardwareDetectionFailureReason.OperatingSessionActive => "An operating session is active. End it before running active hardware probes.",
        HardwareDetectionFailureReason.DetectorUnavailable => "The layout engine's hardware detector is unavailable.",
        HardwareDetectionFailureReason.UnsupportedEngine => "This layout-engine build does not support desktop hardware detection.",
        HardwareDetectionFailureReason.TransportFailure => "The desktop lost contact with the layout engine.",
        HardwareDetectionFailureReason.TimedOut => "The layout engine did not finish the scan before its deadline.",
        HardwareDetectionFailureReason.InvalidResponse => "The layout engine returned an invalid detection response.",
        HardwareDetectionFailureReason.EngineRefused => "The layout engine refused the detection request.",
        _ => "The scan did not complete."
    };

    [RelayCommand]
    private void Use(DetectedDeviceRow? row)
    {
        // Ignores a null command parameter and rows that CanUse rejects, so a button bound to an
        // unusable row does nothing.
        if (row is null || !row.CanUse)
        {
            return;
        }

        // DeviceSelected comes first so the owner holds the device before it reacts to Dismissed.
        DeviceSelected?.Invoke(this, row.Device);
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // The cancellation task is discarded and Dismissed is raised without waiting for it.
        _ = _client.CancelDetectionAsync();
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Done()
    {
        // Unlike Cancel, this sends no cancellation to the client, and the event subscriptions
        // remain until Dispose.
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Detaches from the detection client. Closing the dialog is <see cref="Done"/> or
    /// <see cref="Cancel"/> and leaves the finished scan on screen; this runs when the window goes
    /// for good and stops the client from invoking handlers on a view model nobody shows.
    /// </summary>
    public void Dispose()
    {
        _client.DeviceDetected -= OnDeviceDetected;
        _client.ProgressChanged -= OnProgressChanged;
        _client.DetectionCompleted -= OnDetectionCompleted;
        // Cancellation is requested fire-and-forget after the handlers are detached, so later
        // client events no longer reach this view model.
        _ = _client.CancelDetectionAsync();
    }

    /// <summary>
    /// The panel that answers a LocoNet inventory question. It stays visible through the
    /// confirmation, the wait and the roster, and ends only when its close button does.
    /// </summary>
    public bool ShowInventory => InventoryPort is not null;

    public string InventoryTitle => InventoryPort is null ? string.Empty : $"What's on the LocoNet at {InventoryPort}?";

    /// <summary>
    /// What the ask does, in plain words.
    /// </summary>
    public string InventoryReadOnly => "RenvaTor asks this LocoNet a fixed list of read-only questions: which devices are connected, how the command station is set up, which locomotives it holds, and which detectors answer. It never sends a locomotive command, speed, function, switch command, track power or CV write. It first sends the mode-set that puts a PR3 or PR4 in LocoNet mode, which is a write to that interface, not to the layout; other interfaces pass it on as a message LocoNet devices ignore. The one question every device on the LocoNet hears is the interrogate: switch requests to addresses 1017 to 1020 with the output off, first closed and then thrown, the same sweep the command station sends at power on. A stationary decoder set to one of those addresses would receive them as ordinary switch requests.";

    public string InventoryRunningText => "Asking the LocoNet. This takes about fifteen seconds on a command station with 400 slots.";

    /// <summary>
    /// Inventory may be asked only after the scan has completed and while no inventory run is in
    /// flight.
    /// </summary>
    public bool CanAskInventory => IsComplete && !InventoryRunning;

    public bool HasInventory => Inventory is not null;

    public bool HasInventoryError => InventoryError is not null;

    /// <summary>
    /// Rebuilt from Inventory on every read. Changing Inventory raises a notification for this
    /// property.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LocoNetInventorySection> InventorySections =>
        LocoNetInventoryText.Sections(Inventory);

    /// <summary>
    /// The inventory run started by the last confirmation; null until then.
    /// </summary>
    public Task? InventoryRun { get; private set; }

    [RelayCommand]
    private void AskInventory(DetectedDeviceRow? row)
    {
        // Ignores null rows, non-LocoNet rows, rows without a path, and asks made before
        // completion or while a run is active.
        if (row is null || !row.CanInventory || !CanAskInventory)
        {
            return;
        }

        // Bumping the counter makes any in-flight result stale. This only opens the confirmation
        // step; the run itself starts in ConfirmInventory.
        _inventoryAttempt++;
        InventoryPort = row.ConnectionPath;
        Inventory = null;
        InventoryError = null;
        InventoryConfirming = true;
    }

    [RelayCommand]
    private Task ConfirmInventory()
    {
        // A run needs a pending confirmation and a port, and must not already be running. This
        // makes repeated confirm clicks harmless.
        if (!InventoryConfirming || InventoryPort is not { } port || InventoryRunning)
        {
            return Task.CompletedTask;
        }

        InventoryConfirming = false;
        InventoryRunning = true;
        // The run is tagged with the new counter value. If the counter was 3, the run carries 4; a
        // later ask or close moves the counter to 5, and this run's result is dropped.
        var attempt = ++_inventoryAttempt;
        InventoryRun = RunInventoryAsync(port, attempt);
        return InventoryRun;
    }

    private async Task RunInventoryAsync(string port, int attempt)
    {
        // The continuation may resume off the UI thread, which is why the state update below goes
        // through _dispatch.
        var result = await _client.InventoryLocoNetAsync(port)
            .ConfigureAwait(false);

        _dispatch(() =>
        {
            if (attempt != _inventoryAttempt)
            {
                // Closed, or replaced by another ask while this one ran.
                return;
            }

            InventoryRunning = false;
            // A null result, an unsuccessful result, or a successful one with no inventory all
            // show the refusal sentence built from ErrorMessage, which may be null.
            if (result is not null && result.Success && result.Inventory is not null)
            {
                Inventory = result.Inventory;
            }
            else
            {
                InventoryError = DescribeInventoryRefusal(result?.ErrorMessage);
            }
        });
    }

    [RelayCommand]
    private void CloseInventory()
    {
        // The counter is bumped first so that a run still awaiting its result is discarded when it
        // finishes. Clearing InventoryPort hides the panel.
        _inventoryAttempt++;

        if (InventoryRunning)
        {
            // A running inventory is stopped through the client's detection cancellation, and the
            // returned task is not awaited.
            _ = _client.CancelDetectionAsync();
        }

        InventoryRunning = false;
        InventoryConfirming = false;
        Inventory = null;
        InventoryError = null;
        InventoryPort = null;
    }

    /// <summary>
    /// Maps a refusal token to a sentence.
    /// </summary>
    public static string DescribeInventoryRefusal(string? reason)
        => LocoNetInventoryText.DescribeRefusal(reason);
}

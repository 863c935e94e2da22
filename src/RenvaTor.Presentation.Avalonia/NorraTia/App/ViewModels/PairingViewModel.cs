/*
 * Pairs this device with a layout host in one of two ways: from a scanned or pasted QR payload, or
 * from a host, port and PIN that are typed in or filled from a discovered host. It can also
 * restore a saved credential or unpair. Discovery and scanner events are posted to the UI thread
 * before they change the endpoint list or start pairing. The coordinator owns the pairing. After
 * each pair, restore or leave, ApplyPairing copies CurrentPairing into IsPaired, and only then
 * does RefreshSavedPairingAsync recompute HasSavedPairing, which depends on IsPaired. IsBusy,
 * IsPaired and IsScanning together enable or disable the commands.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.Services.Pairing;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The pairing screen: joins this device to a layout host by a scanned or pasted pairing QR, or by
/// host, port and PIN, through <see cref="SidecarPairingCoordinator"/>. Nearby hosts come from the
/// mDNS discovery, the camera from the QR scanner; where either is unsupported (the desktop), its
/// part of the screen stays hidden.
/// </summary>
public sealed partial class PairingViewModel : ViewModelBase
{
    private readonly SidecarPairingCoordinator _coordinator;
    private readonly ISecureTokenStore _store;
    private readonly IMdnsSidecarDiscovery _discovery;
    private readonly ICameraQrScanner _scanner;
    private readonly ILocalNetworkAccess _localNetwork;
    /// <summary>
    /// True between a started discovery and StopDiscovery, so repeated starts and stops do nothing.
    /// It is reset when starting fails, so the search can be tried again.
    /// </summary>
    private bool _discovering;
    /// <summary>
    /// PlatformManaged until the first check; NeedsLocalNetworkPermission treats that state as not
    /// needing permission.
    /// </summary>
    private LocalNetworkAccessState _localNetworkState = LocalNetworkAccessState.PlatformManaged;

    public PairingViewModel(
        SidecarPairingCoordinator coordinator,
        ISecureTokenStore store,
        IMdnsSidecarDiscovery discovery,
        ICameraQrScanner scanner,
        ILocalNetworkAccess localNetwork)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _localNetwork = localNetwork ?? throw new ArgumentNullException(nameof(localNetwork));
        // Posted to the UI thread because the handlers change DiscoveredEndpoints and the bound
        // fields.
        _discovery.SidecarDiscovered += (_, e) => Dispatcher.UIThread.Post(() => AddEndpoint(e.Endpoint));
        _discovery.SidecarLost += (_, e) => Dispatcher.UIThread.Post(() => RemoveEndpoint(e.Endpoint));
        // The decode task is discarded; OnDecodedAsync hands pairing to PairCommand, whose own
        // handler catches pairing exceptions.
        _scanner.PairingPayloadDecoded += (_, e) => Dispatcher.UIThread.Post(() => _ = OnDecodedAsync(e));
        // Reads the coordinator's existing pairing first, so the saved-pairing check below already
        // knows IsPaired.
        ApplyPairing();
        // Not awaited; RefreshSavedPairingAsync catches every exception and reports it in
        // StatusMessage.
        _ = RefreshSavedPairingAsync();
    }

    /// <summary>Hosts the discovery sees, one row per host.</summary>
    public ObservableCollection<SidecarEndpoint> DiscoveredEndpoints { get; } = new();

    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private string _port = string.Empty;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string _qrPayload = string.Empty;
    [ObservableProperty] private string _certificateFingerprint = string.Empty;
    /// <summary>
    /// Set from the discovered host's protocol: true for https.
    /// </summary>
    [ObservableProperty] private bool _isFingerprintRequired;
    /// <summary>
    /// Chooses what Pair reads: the manual fields when true, QrPayload when false.
    /// </summary>
    [ObservableProperty] private bool _isManualEntry;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _pairedLayoutName;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand), nameof(RetrySavedPairingCommand),
        nameof(LeaveLayoutCommand), nameof(StartScanCommand))]
    private bool _isBusy;

    /// <summary>
    /// Pairing hides the nearby-hosts list and disables pairing and scanning, while enabling leave.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanLeaveLayout), nameof(ShowNearbyLayouts)),
     NotifyCanExecuteChangedFor(nameof(PairCommand), nameof(LeaveLayoutCommand), nameof(StartScanCommand))]
    private bool _isPaired;

    [ObservableProperty] private bool _hasSavedPairing;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartScanCommand), nameof(CancelScanCommand))]
    private bool _isScanning;

    public bool IsQrScanSupported => _scanner.IsAvailable;

    /// <summary>Discovery unsupported means QR or manual entry only, not that no host exists.</summary>
    public bool ShowNearbyLayouts => _discovery.IsSupported && !IsPaired;

    public bool CanLeaveLayout => IsPaired;

    /// <summary>
    /// Required, Denied and Unavailable all block discovery; PlatformManaged and any other state
    /// let it run.
    /// </summary>
    public bool NeedsLocalNetworkPermission => _localNetworkState is LocalNetworkAccessState.Required
        or LocalNetworkAccessState.Denied or LocalNetworkAccessState.Unavailable;

    /// <summary>
    /// Required, and any other state reaching the default arm, gets the generic message.
    /// </summary>
    public string LocalNetworkPermissionMessage => _localNetworkState switch
    {
        LocalNetworkAccessState.Denied =>
            "Local network access is denied, so this device cannot find or reach the layout. Allow it in the app settings.",
        LocalNetworkAccessState.Unavailable =>
            "Local network access could not be checked. Ask again to find and reach the layout.",
        _ => "This device needs local network access to find and reach the layout.",
    };

    public bool CanOpenAppSettings => _localNetwork.CanOpenSettings;

    [RelayCommand]
    private async Task StartDiscovery()
    {
        if (_discovering)
        {
            return;
        }

        // Checks local network access first. When access is missing or discovery is unsupported,
        // it stops here and leaves _discovering false.
        await CheckLocalNetworkAsync(_localNetwork.CheckAsync);
        if (NeedsLocalNetworkPermission || !_discovery.IsSupported)
        {
            return;
        }

        _discovering = true;
        try
        {
            await _discovery.StartAsync();
        }
        catch (Exception ex)
        {
            // Reset so a later StartDiscovery can try again.
            _discovering = false;
            StatusMessage = "Nearby layouts could not be searched: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task StopDiscovery()
    {
        if (!_discovering)
        {
            return;
        }

        _discovering = false;
        // The list is cleared before the await, so hosts from the stopped search disappear at
        // once.
        DiscoveredEndpoints.Clear();
        await _discovery.StopAsync();
    }

    [RelayCommand]
    private async Task RequestLocalNetworkPermission()
    {
        await CheckLocalNetworkAsync(_localNetwork.RequestAsync);
        // Starts the search as soon as the request leaves access no longer missing.
        if (!NeedsLocalNetworkPermission)
        {
            await StartDiscovery();
        }
    }

    [RelayCommand]
    private Task OpenAppSettings() => _localNetwork.OpenSettingsAsync();

    [RelayCommand]
    private void SelectEndpoint(SidecarEndpoint? endpoint)
    {
        if (endpoint is null)
        {
            return;
        }

        // Fills the manual fields from the host and switches to manual entry; pairing still needs
        // the PIN.
        Host = endpoint.Host;
        // Formatted with the invariant culture so Pair's invariant parse reads it back.
        Port = endpoint.Port.ToString(CultureInfo.InvariantCulture);
        CertificateFingerprint = endpoint.CertSha256 ?? string.Empty;
        IsFingerprintRequired = string.Equals(endpoint.Protocol, "https", StringComparison.OrdinalIgnoreCase);
        IsManualEntry = true;
        // An incompatible host still fills the fields; the message only warns before pairing is
        // tried.
        StatusMessage = endpoint.IsVersionCompatible
            ? null
            : $"{endpoint.DisplayName} speaks a pairing protocol this device does not support.";
    }

    [RelayCommand(CanExecute = nameof(CanStartScan))]
    private async Task StartScan()
    {
        var started = await _scanner.StartAsync();
        // Scanning counts as started only on Started. Every other result leaves IsScanning false
        // and explains why, with unknown results treated as no camera.
        IsScanning = started == CameraScanStartResult.Started;
        StatusMessage = started switch
        {
            CameraScanStartResult.Started => null,
            CameraScanStartResult.PermissionDenied => "Camera access was denied. Enter the host and PIN instead.",
            CameraScanStartResult.CameraError => "The camera could not be started. Enter the host and PIN instead.",
            _ => "No camera is available. Enter the host and PIN instead.",
        };
    }

    private bool CanStartScan() => IsQrScanSupported && !IsScanning && !IsBusy && !IsPaired;

    [RelayCommand(CanExecute = nameof(IsScanning))]
    private async Task CancelScan()
    {
        // Cleared before the await, so a decode arriving during StopAsync fails OnDecodedAsync's
        // IsScanning check and is dropped.
        IsScanning = false;
        await _scanner.StopAsync();
    }

    [RelayCommand]
    private async Task EnterManually()
    {
        if (IsScanning)
        {
            await CancelScan();
        }

        IsManualEntry = true;
    }

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task Pair()
    {
        PairingIntake intake;
        if (IsManualEntry)
        {
            // An empty port field keeps this default; a filled field must parse to a value from 1
            // to 65535.
            var port = SidecarOptions.DefaultPort;
            // NumberStyles.None rejects signs and separators. For example, "8443" gives 8443, ""
            // gives the default, and "0", "-1" or "70000" show the message below.
            if (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(Pin)
                || (!string.IsNullOrWhiteSpace(Port)
                    && (!int.TryParse(Port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                        || port is < 1 or > 65535)))
            {
                StatusMessage = "Enter the host, a port from 1 to 65535 and the PIN.";
                return;
            }

            // Host and PIN are trimmed; a blank fingerprint is passed as null.
            intake = PairingIntake.FromManual(Host.Trim(), port, Pin.Trim(),
                string.IsNullOrWhiteSpace(CertificateFingerprint) ? null : CertificateFingerprint.Trim());
        }
        else
        {
            if (!PairingQrParser.TryParse(QrPayload, out var parsed))
            {
                // A failed parse still tells apart a protocol version this device does not support
                // from an unreadable payload.
                StatusMessage = parsed.IsVersionIncompatible
                    ? $"This layout's pairing QR uses protocol {parsed.ProtocolVersion}, which this device does not support."
                    : "The pairing QR payload could not be read.";
                return;
            }

            // The trimmed payload goes to the coordinator together with the certificate hash the
            // parser found.
            intake = PairingIntake.FromQrPayload(QrPayload.Trim(), parsed.CertSha256);
        }

        IsBusy = true;
        StatusMessage = "Pairing…";
        try
        {
            var result = await _coordinator.PairAsync(intake);
            if (result.Succeeded)
            {
                // Only on success are the PIN and payload cleared; after a failure they stay so
                // the user can correct them.
                Pin = string.Empty;
                QrPayload = string.Empty;
                StatusMessage = null;
            }
            else
            {
                StatusMessage = result.ErrorDetail ?? $"Pairing failed ({result.Error}).";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Pairing failed: " + ex.Message;
        }
        finally
        {
            // Re-reads the pairing before IsBusy clears, so commands re-evaluate with the new
            // IsPaired.
            ApplyPairing();
            IsBusy = false;
        }

        // Runs after the finally, so it sees the updated IsPaired.
        await RefreshSavedPairingAsync();
    }

    private bool CanPair() => !IsBusy && !IsPaired;

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task RetrySavedPairing()
    {
        IsBusy = true;
        StatusMessage = "Restoring the saved pairing…";
        try
        {
            var restored = await _coordinator.RestorePersistedPairingAsync();
            // Success clears the status. Otherwise the message says whether no credential was left
            // or a saved one failed, giving "unknown" when there is no reason.
            StatusMessage = restored.Succeeded ? null
                : !restored.HadPersistedCredential ? "No saved pairing remains on this device."
                : $"The saved pairing could not be restored ({restored.FailureReason ?? "unknown"}). Pair again.";
        }
        catch (Exception ex)
        {
            StatusMessage = "The saved pairing could not be restored: " + ex.Message;
        }
        finally
        {
            ApplyPairing();
            IsBusy = false;
        }

        await RefreshSavedPairingAsync();
    }

    [RelayCommand(CanExecute = nameof(CanLeave))]
    private async Task LeaveLayout()
    {
        IsBusy = true;
        try
        {
            await _coordinator.UnpairAsync();
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            // Whatever state the coordinator keeps after a failure, ApplyPairing shows it.
            StatusMessage = "The layout could not be fully left: " + ex.Message;
        }
        finally
        {
            ApplyPairing();
            IsBusy = false;
        }

        await RefreshSavedPairingAsync();
    }

    private bool CanLeave() => IsPaired && !IsBusy;

    private void ApplyPairing()
    {
        var current = _coordinator.CurrentPairing;
        IsPaired = current is not null;
        // The shown layout name is the pairing's HostPort.
        PairedLayoutName = current?.HostPort;
    }

    /// <summary>A saved credential is offered for retry only while this screen is not paired.</summary>
    private async Task RefreshSavedPairingAsync()
    {
        try
        {
            var saved = await _store.LoadResultAsync();
            // False while paired, even with a stored credential.
            HasSavedPairing = !IsPaired && saved.Credential is not null;
        }
        catch (Exception ex)
        {
            HasSavedPairing = false;
            StatusMessage = "The saved pairing could not be read: " + ex.Message;
        }
    }

    private async Task CheckLocalNetworkAsync(Func<CancellationToken, Task<LocalNetworkAccessState>> probe)
    {
        try
        {
            _localNetworkState = await probe(CancellationToken.None);
        }
        catch (Exception)
        {
            // Any failure of the probe counts as Unavailable, which asks the user to check again.
            _localNetworkState = LocalNetworkAccessState.Unavailable;
        }

        // _localNetworkState is a plain field, so the properties derived from it are raised by
        // hand.
        OnPropertyChanged(nameof(NeedsLocalNetworkPermission));
        OnPropertyChanged(nameof(LocalNetworkPermissionMessage));
    }

    /// <summary>A decode from a superseded scan attempt is dropped.</summary>
    private async Task OnDecodedAsync(CameraQrDecodedEventArgs decoded)
    {
        // Dropped when scanning has already stopped or the decode carries an older scan generation
        // than the scanner admits.
        if (!IsScanning || decoded.ScanGeneration != _scanner.AdmittedScanGeneration)
        {
            return;
        }

        // The scan stops before the payload is used, so a second decode of the same scan is
        // dropped by the check above.
        await CancelScan();
        QrPayload = decoded.Payload;
        // Switches Pair to the QR path even after manual entry had been chosen.
        IsManualEntry = false;
        // Pairs automatically only when pairing is allowed. When the device is busy or already
        // paired, the payload just stays in the field.
        if (PairCommand.CanExecute(null))
        {
            await PairCommand.ExecuteAsync(null);
        }
    }

    /// <summary>The discovery may announce one host again, or again after its address moved.</summary>
    private void AddEndpoint(SidecarEndpoint endpoint)
    {
        // A host announced again, or announced after its address moved, replaces its row in place
        // instead of adding a duplicate.
        for (var i = 0; i < DiscoveredEndpoints.Count; i++)
        {
            if (SameHost(DiscoveredEndpoints[i], endpoint))
            {
                DiscoveredEndpoints[i] = endpoint;
                return;
            }
        }

        DiscoveredEndpoints.Add(endpoint);
    }

    private void RemoveEndpoint(SidecarEndpoint endpoint)
    {
        // Iterates backwards so RemoveAt does not skip the following entry, and removes every row
        // matching the host.
        for (var i = DiscoveredEndpoints.Count - 1; i >= 0; i--)
        {
            if (SameHost(DiscoveredEndpoints[i], endpoint))
            {
                DiscoveredEndpoints.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Two endpoints are the same host when their stable discovery identity or their HostPort
    /// match, ignoring case.
    /// </summary>
    private static bool SameHost(SidecarEndpoint a, SidecarEndpoint b) =>
        string.Equals(a.StableDiscoveryIdentity, b.StableDiscoveryIdentity, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.HostPort, b.HostPort, StringComparison.OrdinalIgnoreCase);
}

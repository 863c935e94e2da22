/*
 * Runs one camera QR scan attempt at a time: StartAsync requests permission, opens the camera and
 * admits the attempt, subclasses feed frames to OnFrame, and StopAsync or the first valid pairing
 * decode closes it. Each start and stop bumps an epoch under _gate, and an in-flight start
 * rechecks it after every await, so a superseded start closes what it opened and ends in
 * cancellation. The _native semaphore keeps camera opens and closes from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services.Pairing;

public abstract class CameraQrScannerBase : ICameraQrScanner
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _native = new(1, 1);
    /// <summary>
    /// Bumped by each StartAsync and StopAsync; an attempt stays current only while this still
    /// equals the value it took.
    /// </summary>
    private int _epoch;
    private int _openedEpoch;
    private int _admittedEpoch;
    private bool _scanning;
    private bool _opened;
    private bool _decoded;

    protected enum FramePixelLayout { Luminance, Rgba32 }

    public abstract bool IsAvailable { get; }
    protected abstract Task<CameraScanStartResult> RequestCameraPermissionAsync(CancellationToken cancellationToken);
    protected abstract Task<CameraScanStartResult> OpenCameraAsync(CancellationToken cancellationToken);
    protected abstract Task CloseCameraAsync();

    // The open-attempt epoch a decode belongs to. The UI binds a decode to its
    // attempt and discards anything that does not match the current one, so a
    // late frame from a closed or superseded attempt cannot open an external
    // link. 0 while no attempt is open.
    public int ScanGeneration { get { lock (_gate) return _openedEpoch; } }

    // Current generation verdict for delayed native decoder work.
    public int AdmittedScanGeneration { get { lock (_gate) return _admittedEpoch; } }

    public event EventHandler<CameraQrDecodedEventArgs>? PairingPayloadDecoded;

    public async Task<CameraScanStartResult> StartAsync(CancellationToken cancellationToken = default)
    {
        if (!IsAvailable) return CameraScanStartResult.Unavailable;
        int epoch;
        lock (_gate)
        {
            // Only an attempt that finished opening sets _scanning, so two overlapping starts both
            // pass here and the later increment supersedes the earlier.
            if (_scanning) return CameraScanStartResult.Started;
            epoch = ++_epoch;
            _decoded = false;
            // A prior attempt may have left this epoch admitted; clear it so a
            // straggling native frame for the closed session is refused until
            // this attempt is admitted.
            _admittedEpoch = 0;
        }
        var permission = await RequestCameraPermissionAsync(cancellationToken).ConfigureAwait(false);
        // E.g. a start takes epoch 3, then StopAsync moves _epoch to 4 during the permission
        // prompt: this check fails and the start ends in cancellation.
        if (!IsCurrent(epoch)) return CanceledStart(cancellationToken);
        if (permission != CameraScanStartResult.Started) return permission;
        await _native.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!IsCurrent(epoch)) return CanceledStart(cancellationToken);
            // Passing 0 closes a camera left open by any earlier attempt before a new one is
            // opened.
            await CloseOpenedNativeAsync(0).ConfigureAwait(false);
            if (!IsCurrent(epoch)) return CanceledStart(cancellationToken);
            CameraScanStartResult result;
            try { result = await OpenCameraAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception)
            {
                if (!IsCurrent(epoch)) return CanceledStart(cancellationToken);
                return CameraScanStartResult.CameraError;
            }
            if (!IsCurrent(epoch))
            {
                // This open was never recorded in _opened, so no later close would catch it; close
                // it here.
                if (result == CameraScanStartResult.Started) await CloseCameraAsync().ConfigureAwait(false);
                return CanceledStart(cancellationToken);
            }
            if (result != CameraScanStartResult.Started) return result;
            bool started;
            lock (_gate)
            {
                // Final check under the lock, so a stop cannot slip in between the check and
                // publishing the scanning state.
                started = epoch == _epoch;
                if (started)
                {
                    _scanning = true;
                    _decoded = false;
                    _opened = true;
                    _openedEpoch = epoch;
                    _admittedEpoch = epoch;
                }
            }
            if (!started)
            {
                await CloseCameraAsync().ConfigureAwait(false);
                return CanceledStart(cancellationToken);
            }
            // Runs while still holding _native, so it cannot overlap a camera close.
            OnScanAdmitted();
            return CameraScanStartResult.Started;
        }
        finally
        {
            _native.Release();
        }
    }

    public async Task StopAsync()
    {
        int closeEpoch;
        lock (_gate)
        {
            // Invalidates any in-flight StartAsync, which then fails its next IsCurrent check.
            _epoch++;
            _scanning = false;
            closeEpoch = _opened ? _openedEpoch : 0;
        }
        if (closeEpoch == 0) return;
        await _native.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        // Closes only the attempt seen above; if a newer one opened meanwhile, the epoch mismatch
        // leaves it open.
        try { await CloseOpenedNativeAsync(closeEpoch).ConfigureAwait(false); }
        finally { _native.Release(); }
    }

    protected bool OnFrame(
        byte[] buffer,
        int width,
        int height,
        FramePixelLayout layout)
    {
        int epoch;
        lock (_gate)
        {
            if (!_scanning || _decoded) return false;
            epoch = _openedEpoch;
        }
        var raw = layout == FramePixelLayout.Luminance
            ? QrCodeDecodeCore.DecodeLuminance(buffer, width, height)
            : QrCodeDecodeCore.DecodeRgba(buffer, width, height);
        if (string.IsNullOrEmpty(raw)) return false;
        if (!PairingQrParser.TryParse(raw, out var parsed)) return false;
        lock (_gate)
        {
            // Rechecked since a stop, another decode or a reopen may occur while decoding; the
            // epoch ties the result to its frame's open.
            if (!_scanning || _decoded || _openedEpoch != epoch) return false;
            _decoded = true;
        }
        // Fires on whatever thread the native frame source delivers on.
        _ = StopAsync();
        PairingPayloadDecoded?.Invoke(this, new CameraQrDecodedEventArgs(raw)
        {
            Parsed = parsed,
            ScanGeneration = epoch
        });
        return true;
    }

    private async Task CloseOpenedNativeAsync(int expectedEpoch)
    {
        bool shouldClose;
        lock (_gate)
        {
            // expectedEpoch 0 means whatever is open; otherwise only that exact open is closed.
            shouldClose = _opened && (expectedEpoch == 0 || _openedEpoch == expectedEpoch);
            if (shouldClose) { _opened = false; _openedEpoch = 0; }
        }
        if (shouldClose) await CloseCameraAsync().ConfigureAwait(false);
    }

    private bool IsCurrent(int epoch) { lock (_gate) return epoch == _epoch; }
    private static CameraScanStartResult CanceledStart(CancellationToken cancellationToken)
    {
        // Throws whether or not the token was canceled, so a superseded start always surfaces as
        // OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
        throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Runs after an attempt is admitted into scanning state (and its camera
    /// opened) but before <see cref="StartAsync"/> reports Started.
    /// </summary>
    protected virtual void OnScanAdmitted() { }
}

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Callers that never read ScanGeneration get 0 from the default members and cannot tell attempts
/// apart.
/// </summary>
public interface ICameraQrScanner
{
    bool IsAvailable { get; }
    event EventHandler<CameraQrDecodedEventArgs>? PairingPayloadDecoded;
    Task<CameraScanStartResult> StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();

    /// <summary>
    /// Tags a decode event with the generation it was admitted under, so the UI
    /// can prove a late decode is not from a superseded attempt. A scanner that
    /// cannot distinguish attempts returns 0.
    /// </summary>
    int ScanGeneration => 0;

    /// <summary>
    /// Current generation verdict for delayed native work.
    /// </summary>
    int AdmittedScanGeneration => ScanGeneration;
}

/// <summary>
/// Parsed defaults to None and ScanGeneration to 0 unless the raiser sets them.
/// </summary>
public sealed record CameraQrDecodedEventArgs(string Payload)
{
    public ParsedPairingQr Parsed { get; init; } = ParsedPairingQr.None;
    public int ScanGeneration { get; init; }
}

/// <summary>
/// Never available: StartAsync always reports Unavailable and the decode event is never raised.
/// </summary>
public sealed class NullCameraQrScanner : ICameraQrScanner
{
    public bool IsAvailable => false;
    public int ScanGeneration => 0;
    public int AdmittedScanGeneration => 0;

    public event EventHandler<CameraQrDecodedEventArgs>? PairingPayloadDecoded;

    public Task<CameraScanStartResult> StartAsync(CancellationToken cancellationToken = default)
    {
        _ = PairingPayloadDecoded;
        return Task.FromResult(CameraScanStartResult.Unavailable);
    }

    public Task StopAsync() => Task.CompletedTask;
}

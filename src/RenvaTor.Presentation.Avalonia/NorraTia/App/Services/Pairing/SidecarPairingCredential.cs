namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Carries the operator's in-sidecar pairing code from the setup panel to
/// the session launcher. The code is set when the panel Pair succeeds and
/// consumed exactly once by the session launch that follows it; an orphan
/// code (setup left and the station re-launched fresh) is handed to the
/// fresh sidecar, which re-validates it against the saved pairing or fails
/// closed for re-pairing. Never persisted and never logged.
/// </summary>
public sealed class SidecarPairingCredential
{
    /// <summary>
    /// Volatile so the launcher sees a code written from the panel's thread without a lock. Set
    /// stores whitespace-only input as null, so PairingCode and HasPairingCode agree.
    /// </summary>
    private volatile string? _pairingCode;

    /// <summary>The pending code; null/empty when nothing is pending.</summary>
    public string? PairingCode { get => _pairingCode; }

    /// <summary>True when a code is pending hand-off to the launcher.</summary>
    public bool HasPairingCode => !string.IsNullOrWhiteSpace(_pairingCode);

    /// <summary>Records a code the operator just entered in the panel.</summary>
    public void Set(string pairingCode)
        => _pairingCode = string.IsNullOrWhiteSpace(pairingCode) ? null : pairingCode.Trim();

    /// <summary>Forgets any pending code (manual Unpair, or consumed at launch).</summary>
    public void Clear() => _pairingCode = null;
}

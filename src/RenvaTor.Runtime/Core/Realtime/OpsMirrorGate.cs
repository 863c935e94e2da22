namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// Consent/posture for the cloud-connected ops mirror's outbound path (FULFILLMENT-CLOUD-OPS-MIRROR-DESIGN.md
/// "Failure gating"; reasons: CONFIG-CC-SHADOW-CLOUD-01/-CC-SHADOW-BOUNDARY). A temporary local
/// transport fault never sits in this enum - that retries (bounded, jittered, cancellable) with no named
/// gate (reasons: CONFIG-CC-SHADOW-CLOUD-02).
/// </summary>
internal enum OpsMirrorGate
{
    /// <summary>
    /// Local transport faults never appear here; they are retried without any named gate.
    /// </summary>
    Ready,
    AuthRequired,
    CloudUnreachable,
    CloudDisabledByPolicy,

    /// <summary>
    /// The backend is stopping; nothing more goes out or streams.
    /// </summary>
    RuntimeStopping,
}

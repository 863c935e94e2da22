namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>Reasons: CONFIG-CC-MN-PROFILE-FALSE - the declared transport must match what the frame
/// actually rode in on; mismatches are admission failures, not fallbacks.</summary>
internal enum MicroNodeProtocol : byte
{
    /// <summary>
    /// The declared protocol must equal the transport the frame actually arrived on, and a mismatch
    /// is refused rather than used as a fallback.
    /// </summary>
    Unknown = 0,
    Mqtt = 1,
    JsonWebSocket = 2,
    BinarySerial = 3,
}

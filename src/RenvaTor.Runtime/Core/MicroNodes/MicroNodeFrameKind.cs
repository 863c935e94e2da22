namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>Profile wire vocabulary (MESH-MICRO-NODE-INTERFACE.md "Transfer"). Reasons:
/// CONFIG-CC-MN-PROFILE-FALSE - a spoofed/forged/replayed frame outcome here is fabricated evidence.</summary>
internal enum MicroNodeFrameKind : byte
{
    /// <summary>
    /// Wire byte values; treat any forged or replayed frame as fabricated evidence, never as fact.
    /// </summary>
    Unknown = 0,
    SensorState = 1,
    Heartbeat = 2,
    Telemetry = 3,
    Command = 4,
    Ack = 5,
    Error = 6,
    Slot = 7,
}

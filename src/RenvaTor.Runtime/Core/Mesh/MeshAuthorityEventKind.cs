namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Operator-visible authority transitions. Machine-readable kind strings live on the event pack and the
/// session API; hardware effects still belong only to the device service. Reasons:
/// CONFIG-CC-CONTROL-PLANE.
/// </summary>
internal enum MeshAuthorityEventKind
{
    /// <summary>
    /// These are operator-visible transitions; hardware effects stay with the device service and
    /// are never driven by these values.
    /// </summary>
    HardStopEngaged,
    HardStopCleared,
    BecameSequencer,
    SteppedDown,
    Displaced,
    Takeover,
    CertificateChanged,
    ClockMasterChanged,
    SequencersMerged,
    SessionConflict,
    SessionConflictCleared,
}

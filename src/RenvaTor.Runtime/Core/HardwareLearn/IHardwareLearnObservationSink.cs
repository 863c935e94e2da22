namespace RenvaTor.Runtime.Core.HardwareLearn;

/// <summary>
/// The single admission door every learning producer converges on - command-station speed port, wireless
/// bridge USB port, detection transcript/unique claim, firmware catalog, and RJCtools capture - before any
/// row ever reaches the private vault. Implementations perform the bounded, idempotent, deduplicated
/// enqueue; this slice only defines the contract and the deterministic partition. Reasons:
/// CONFIG-HBDB-SYNC-HARDENING.
/// </summary>
internal interface IHardwareLearnObservationSink
{
    /// <summary>
    /// Every learning producer goes through this one door, so the implementation must tolerate the
    /// same observation arriving twice and must keep its queue bounded.
    /// </summary>
    void Observe(HardwareLearnObservation observation);

    /// <summary>
    /// Discards an evidence connection that has already ended without committing a response-window fact;
    /// every residual proof not yet uploaded for it is removed so no abandoned attempt owns queue or disk
    /// space. Reasons: CONFIG-HBDB-SYNC-BOUNDED.
    /// </summary>
    void ObserveConnectionEnded(Guid connectionId, string reason);
}

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// The outcome of one snapshot or poll step. EpochChanged, Gapped and ResnapshotRequired each mean
/// the cursor cannot simply continue.
/// </summary>
public enum EngineStatePumpOutcome
{
    Snapshotted,
    Polled,
    EpochChanged,
    Gapped,
    ContactFailed,
    ResnapshotRequired,
}

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// The outcome of one snapshot or poll step. EpochChanged, Gapped and Held each mean
/// the cursor cannot simply continue.
/// </summary>
public enum EngineStatePumpOutcome
{
    Applied,
    CaughtUp,
    EpochChanged,
    Gapped,
    ContactFailed,
    Held,
}

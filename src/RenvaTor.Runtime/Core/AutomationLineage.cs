namespace RenvaTor.Runtime.Core;

/// <summary>
/// Where the automation state of an operating session comes from: the session and generation, the
/// request that initialised it and how (fresh, restored from the same session, or adopted from a
/// legacy checkpoint), the clock baseline it started from, the latest reset applied, and the saved
/// checkpoint it was restored from (absent for a fresh start).
/// </summary>
internal sealed record AutomationLineage(
    Guid OpsSessionId,
    long Generation,
    Guid InitializationRequestId,
    AutomationLineage.Policy InitializationPolicy,
    DateTimeOffset BaselineUtc,
    float BaselineRatio,
    AutomationResetReceipt? LatestReset,
    SavedCheckpointReference? Source)
{
    internal enum Policy
    {
        Fresh,
        RestoreSameSession,
        AdoptLegacyCheckpoint,
    }
}

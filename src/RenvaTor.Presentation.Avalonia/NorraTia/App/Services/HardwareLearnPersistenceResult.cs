namespace NorraTia.App.Services;

/// <param name="Success">
/// True when the session file was written (or deleted when <paramref name="Session"/> is null).
/// </param>
/// <param name="Session">The persisted session when <paramref name="Success"/> is true, or null when the file was deleted.</param>
/// <param name="Error">User-visible message when <paramref name="Success"/> is false.</param>
/// <param name="FailureKind">Machine-readable reason when <paramref name="Success"/> is false.</param>
/// <summary>
/// Outcome of writing or deleting the hardware learn session file.
/// </summary>
public sealed record HardwareLearnPersistenceResult(
    bool Success,
    PersistedHardwareLearnSession? Session,
    string? Error,
    HardwareLearnPersistenceFailureKind FailureKind = HardwareLearnPersistenceFailureKind.Unspecified)
{
    /// <summary>
    /// Passing null reports a successful delete; Error stays null and FailureKind stays
    /// Unspecified, so callers should check Success rather than FailureKind.
    /// </summary>
    public static HardwareLearnPersistenceResult Ok(PersistedHardwareLearnSession? session) =>
        new(true, session, null);

    /// <summary>
    /// Session is always null on failure, and omitting failureKind leaves it Unspecified.
    /// </summary>
    public static HardwareLearnPersistenceResult Fail(
        string error,
        HardwareLearnPersistenceFailureKind failureKind = HardwareLearnPersistenceFailureKind.Unspecified) =>
        new(false, null, error, failureKind);
}

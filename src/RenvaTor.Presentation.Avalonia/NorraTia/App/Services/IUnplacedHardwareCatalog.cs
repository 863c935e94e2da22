namespace NorraTia.App.Services;

/// <summary>
/// Read-only Module 30 catalog of controllables that are real, persisted and armable but that no canvas
/// hardware marker has been built for, so the Signals/Hardware side "build onto" picker can offer them.
/// Implementations must never throw into the UI and must report a missing or malformed region as an empty
/// catalog (with the refusal reason where available) rather than fabricating an object.
/// </summary>
public interface IUnplacedHardwareCatalog
{
    /// <summary>Gets the durable, unplaced controllables for the active layout; empty means "nothing to build onto right now".</summary>
    Task<IReadOnlyList<UnplacedHardwareObject>> GetUnplacedAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Machine failure class of the last read (<see cref="ShellLabels.UnplacedRefusalUnsupported"/> /
    /// <see cref="ShellLabels.UnplacedRefusalUnavailable"/>), or empty after a successful read; lets the view
    /// model keep «Nie udostępniono» distinct from a transient «Niedostępne» without parsing label copy.
    /// </summary>
    string LastFailure { get; }
}

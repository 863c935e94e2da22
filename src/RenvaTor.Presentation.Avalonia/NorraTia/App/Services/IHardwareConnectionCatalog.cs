namespace NorraTia.App.Services;

/// <summary>Module 30 platform hardware-object connection catalog boundary.</summary>
/// <remarks>
/// The catalog lives in the app layer because it issues engine write commands, whereas the hardware
/// Learn «Wykryj» detector (<see cref="IHardwareLearnerClient"/>) is a read-only advisory enumeration.
/// Callers must consult <see cref="HardwareWriteResult.Failure"/> before treating a payload as completed
/// because refused writes and transport failures never project into rows.
/// </remarks>
public interface IHardwareConnectionCatalog
{
    /// <summary>Lists wired connections for the active layout.</summary>
    Task<IReadOnlyList<HardwareConnection>> ListAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Creates one wired hardware connection; refused writes explain for the «Złożyć» badge.</summary>
    Task<HardwareWriteResult> CreateAsync(Guid layoutId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default);

    /// <summary>Updates one wired hardware connection's electrical source by id.</summary>
    Task<HardwareWriteResult> UpdateAsync(Guid connectionId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default);

    /// <summary>Removes one wired hardware connection by id.</summary>
    Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default);
}

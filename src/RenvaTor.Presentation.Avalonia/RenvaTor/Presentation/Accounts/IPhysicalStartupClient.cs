namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0215 native physical startup authority client. A later cloud begin for a stopped
/// rail replaces current authority, including placement state, and is never reconciled
/// against placement evidence left from the rail being wound down.
/// Every request/response crosses as a versioned DTO, and observations/errors carry
/// no machine locator, credentials, raw device payload, MAC, channel, pin, serial address
/// or ephemeral bootstrap material.
/// </summary>
public interface IPhysicalStartupClient
{
    /// <summary>
    /// The governing fast-clock is cloud-owned; selected startup state never becomes the clock
    /// owner again.
    /// </summary>
    Task<PhysicalStartupResult> SendPhysicalClockAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalStartupResult> ReadPhysicalStartupAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A later cloud begin for a stopped rail replaces current authority, placement included.
    /// </summary>
    Task<PhysicalStartupResult> RefreshPhysicalEpisodeAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalStartupResult> PreparePhysicalStartupAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Placement evidence left from a rail being wound down is never reconciled against new
    /// authority.
    /// </summary>
    Task<PhysicalStartupResult> AcceptPhysicalStartupStateAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reset and its stop are separate commands, so a reset in progress can be halted.
    /// </summary>
    Task<PhysicalStartupResult> ResetPhysicalDevicesAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalStartupResult> StopPhysicalDeviceResetAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalStartupResult> ReleasePhysicalStartupAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalStartupResult> AdoptPhysicalLocomotiveAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Placement state belongs to the current authority and is discarded when a later begin
    /// replaces it.
    /// </summary>
    Task<PhysicalStartupResult> PlacePhysicalTrainAsync(
        PhysicalStartupRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits in-flight startup commands to their outcome.
    /// </summary>
    Task DrainPhysicalStartupAsync();

    /// <summary>
    /// ADR-0219 The current opened rail's governing cloud fast-clock status only; selected
    /// startup state never becomes the clock owner again.
    /// </summary>
    PhysicalStartupSnapshot CurrentPhysicalStartup { get; }
}

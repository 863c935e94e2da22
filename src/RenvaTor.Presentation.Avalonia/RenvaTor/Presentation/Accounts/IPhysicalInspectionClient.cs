namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0219 native client for the selected physical stock's post-session diagnostic
/// review. Its observation carries no raw telemetry, tuning, identity, expected
/// sequence, locator, credential, rights or authority; service application is optional,
/// server-authorized, idempotent and one-shot.
/// </summary>
public interface IPhysicalInspectionClient
{
    /// <summary>
    /// Carries no raw telemetry, tuning, identity or expected sequence.
    /// </summary>
    PhysicalInspectionSnapshot CurrentPhysicalInspection { get; }

    Task<PhysicalInspectionResult> ReadPhysicalInspectionAsync(
        PhysicalInspectionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applying service is optional, server-authorized, idempotent and one-shot.
    /// </summary>
    Task<PhysicalInspectionResult> CommandPhysicalInspectionAsync(
        PhysicalInspectionRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalInspectionAsync();
}

namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native physical cab-decoder ownership; takeover releases the prior owner locally over
/// the scanned bus while cloud evidence projects from the new owner. Observations carry no
/// machine locator,
/// credential or raw device payload. Absence is a semantic channel state, not a blank.
/// </summary>
public interface IPhysicalCabAssignmentClient
{
    /// <summary>
    /// Absence of an assignment is a semantic channel state, not a blank.
    /// </summary>
    PhysicalCabAssignmentSnapshot CurrentPhysicalCabAssignments { get; }

    Task<PhysicalCabAssignmentResult> ReadPhysicalCabAssignmentsAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalCabAssignmentResult> ObservePhysicalCabAssignmentsAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalCabAssignmentResult> AssociatePhysicalCabAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalCabAssignmentResult> ReleasePhysicalCabAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takeover releases the prior owner locally over the scanned bus while cloud evidence projects
    /// from the new owner.
    /// </summary>
    Task<PhysicalCabAssignmentResult> TakeoverPhysicalCabDecoderAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits in-flight assignment commands to their outcome.
    /// </summary>
    Task DrainPhysicalCabAssignmentsAsync();
}

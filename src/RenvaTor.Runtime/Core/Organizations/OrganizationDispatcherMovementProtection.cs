/*
 * Pairs a dispatcher assignment lease with the set of block ids.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationDispatcherMovementProtection(
    DispatcherAssignmentLease Assignment,
    IReadOnlySet<Guid> Blocks);

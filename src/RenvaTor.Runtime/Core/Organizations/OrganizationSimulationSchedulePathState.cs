/*
 * A path as a starting member plus an ordered list of link indexes.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationSchedulePathState(
    Guid StartMemberId,
    ImmutableArray<int> LinkIndexes);

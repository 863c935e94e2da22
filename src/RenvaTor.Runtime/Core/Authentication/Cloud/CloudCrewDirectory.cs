using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// One organization's crew directory as held by the cloud: who exists,
/// their statuses, and their run assignments.
/// </summary>
internal sealed record CloudCrewDirectory(
    ImmutableArray<CloudCrewMemberObservation> Members);

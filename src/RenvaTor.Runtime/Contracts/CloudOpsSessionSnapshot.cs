/*
 * Groups session summaries and participants into one snapshot, and a default ImmutableArray here
 * is uninitialized, not empty.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudOpsSessionSnapshot(
    ImmutableArray<CloudOpsSessionSummary> Sessions,
    ImmutableArray<CloudOpsParticipant> Participants);

/*
 * Pairs a committed-or-refused flag with the workspace's committed state, which is carried in both
 * cases.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record WorkspaceChangeOutcome(bool Committed, WorkspaceCommittedState State)
{
    internal static WorkspaceChangeOutcome Accepted(WorkspaceCommittedState state) => new(true, state);
    internal static WorkspaceChangeOutcome Refused(WorkspaceCommittedState state) => new(false, state);
}

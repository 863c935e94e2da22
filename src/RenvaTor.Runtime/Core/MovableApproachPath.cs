using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One approach to a movable device from one exit port: the block it ends in, the nodes and edges
/// walked from the exit, and the turnout states those edges require.
/// </summary>
internal sealed record MovableApproachPath(
    string Port,
    Guid TerminalBlockId,
    ImmutableArray<Guid> Nodes,
    ImmutableArray<Guid> EdgeIds,
    ImmutableArray<RuntimeTurnoutConstraint> Requirements);

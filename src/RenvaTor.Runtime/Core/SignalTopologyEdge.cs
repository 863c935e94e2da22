namespace RenvaTor.Runtime.Core;

/// <summary>
/// One track edge of the signal topology: its two node ends and the ports it leaves them by, with
/// the turnout states the edge needs.
/// </summary>
internal sealed record SignalTopologyEdge(
    string Id,
    string SourceNodeId,
    string TargetNodeId,
    string SourcePort,
    string TargetPort,
    IReadOnlyList<RuntimeTurnoutConstraint>? TurnoutStates)
{
    /// <summary>The blocks this edge runs through besides its end nodes; none unless given.</summary>
    internal IReadOnlyList<string> CoveredBlockIds { get; init; } = [];

    /// <summary>The node at the far end from <paramref name="node"/>.</summary>
    internal string OtherEnd(string node) =>
        string.Equals(node, SourceNodeId, StringComparison.Ordinal) ? TargetNodeId
        : string.Equals(node, TargetNodeId, StringComparison.Ordinal) ? SourceNodeId
        : throw new InvalidDataException("Signal edge does not touch that node.");

    /// <summary>The port by which this edge leaves <paramref name="node"/>.</summary>
    internal string PortAt(string node) =>
        string.Equals(node, SourceNodeId, StringComparison.Ordinal) ? SourcePort
        : string.Equals(node, TargetNodeId, StringComparison.Ordinal) ? TargetPort
        : throw new InvalidDataException("Signal edge does not touch that node.");
}

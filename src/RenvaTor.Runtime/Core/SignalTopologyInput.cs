namespace RenvaTor.Runtime.Core;

/// <summary>
/// What the signal topology deriver walks: the graph nodes and edges, the masts anchored on them and
/// the interlocking routes, all spelled as topology identities. DirectionalMastGates makes a mast
/// gate a walk only on the branch it faces.
/// </summary>
internal sealed record SignalTopologyInput(
    IReadOnlyList<SignalTopologyNode> Nodes,
    IReadOnlyList<SignalTopologyEdge> Edges,
    IReadOnlyList<SignalTopologyMast> Masts,
    IReadOnlyList<SignalInterlockingDefinition> InterlockingRoutes,
    bool DirectionalMastGates = false)
{
    /// <summary>
    /// Crossing nodes carry the crossing routes their configuration requires; a mast carries its
    /// block-end attachment (role, block and end) when it has one.
    /// </summary>
    internal static SignalTopologyInput FromLayout(LayoutRuntimeDefinition layout, bool directionalMastGates = false)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var nodes = layout.Nodes.Select(node => new SignalTopologyNode(
            SignalTopologyIdentity.Normalize(node.Id.ToString()), node.Kind, node.GridX, node.GridY,
            node.Kind is RuntimeGraphNodeKind.Crossing or RuntimeGraphNodeKind.GradeCrossing
                ? SignalArtifactReader.Crossings(node.ConfigJson)
                : null)).ToArray();
        var edges = layout.Edges.Select(edge => new SignalTopologyEdge(
            SignalTopologyIdentity.Normalize(edge.Id.ToString()),
            SignalTopologyIdentity.Normalize(edge.SourceNodeId.ToString()),
            SignalTopologyIdentity.Normalize(edge.TargetNodeId.ToString()),
            edge.SourcePortName, edge.TargetPortName, edge.RequiredTurnoutStates)).ToArray();
        var masts = layout.SignalMasts.Select(mast => new SignalTopologyMast(
            SignalTopologyIdentity.Normalize(mast.MastId.ToString()),
            SignalTopologyIdentity.Normalize(mast.NodeId.ToString()),
            mast.FacingPort ?? "", mast.Role ?? "", mast.IsAdvance, mast.HeadCount)
        {
            AttachmentRole = mast.Attachment?.Role is SignalAttachmentRole.Entry or SignalAttachmentRole.Exit
                ? mast.Attachment.Role.ToString() : "",
            AttachmentBlock = mast.Attachment?.BlockNodeId is { } block ? SignalTopologyIdentity.Normalize(block.ToString()) : "",
            AttachmentEnd = mast.Attachment?.BlockEnd ?? ""
        }).ToArray();
        return new(nodes, edges, masts, layout.SignalInterlockingRoutes.ToArray(), directionalMastGates);
    }
}

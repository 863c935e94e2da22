namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Where a conductor's train stood when freight work at a stop began: the edge and offset
    /// along it, the facing and travel direction, and the block. Saved with the conductor's
    /// freight state, so it stands in its own piece (moved here from OrganizationSimulationTrainEngine.Usage.cs).
    /// </summary>
    internal sealed record ConductorStopAnchor(
        Guid EdgeId, double OffsetMm, bool AlongEdge, bool Forward, Guid BlockId);
}

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// The state one bounded depth-first route search carries through Traverse: the node it
    /// started from, the node that bounds it, the head edge it looks for and the direction that
    /// edge must be crossed in, the departure edges allowed at the start, the signal route the
    /// geometry is checked against, the edges on the current branch, the remaining step budget,
    /// the number of matching routes found and the first reason a branch was refused.
    /// </summary>
    private struct PathSearch
    {
        public Guid start;
        public Guid boundary;
        public Guid headEdge;
        public bool along;
        public IReadOnlySet<Guid>? departures;
        public SignalRoutePlan? route;
        public HashSet<Guid> visited;
        public int budget;
        public int found;
        public string? unresolved;
    }
}

/*
 * Holds the relations and issues derived for a signal topology.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record SignalTopologyDerivation(
    IReadOnlyList<SignalRelation> Relations,
    IReadOnlyList<SignalTopologyIssue> Issues);

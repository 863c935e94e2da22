/*
 * Holds runtime turnout sets by id; Absent is a shared empty catalog with IsPresent false.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeTurnoutSetCatalog(
    bool IsPresent,
    System.Collections.Immutable.ImmutableDictionary<Guid, RuntimeTurnoutSet> Sets) {
    internal static RuntimeTurnoutSetCatalog Absent { get; } = new(
        false,
        System.Collections.Immutable.ImmutableDictionary<Guid, RuntimeTurnoutSet>.Empty);
}

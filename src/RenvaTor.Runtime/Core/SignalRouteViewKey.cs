/*
 * Pairs a source route id with a reversed flag as an equality key.
 */
namespace RenvaTor.Runtime.Core;
internal readonly record struct SignalRouteViewKey(Guid SourceRouteId, bool Reversed);

/*
 * Immutable snapshot of protected blocks and fouled turnout nodes, used to test whether a signal
 * route touches either.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record FreightTrackProtection(
  ImmutableHashSet<Guid> ProtectedBlockIds,
  ImmutableHashSet<Guid> FouledTurnoutNodeIds,
  long Generation = 0)
{
  internal static FreightTrackProtection Empty { get; } = new(
    ImmutableHashSet<Guid>.Empty, ImmutableHashSet<Guid>.Empty, 0);

  internal static FreightTrackProtection Capture(
    IEnumerable<Guid> protectedBlockIds,
    IEnumerable<Guid> fouledTurnoutNodeIds,
    long generation = 0)
  {
    if (protectedBlockIds is null || fouledTurnoutNodeIds is null)
      throw new InvalidDataException("freight_protection_invalid");
    // Taking one past the 4096 limit detects oversize input without enumerating all of it; the
    // limit counts entries before duplicates collapse in the set.
    var blocks = protectedBlockIds.Take(4097).ToArray();
    var turnouts = fouledTurnoutNodeIds.Take(4097).ToArray();
    if (blocks.Length > 4096 || turnouts.Length > 4096)
      throw new InvalidDataException("freight_protection_invalid");
    return new FreightTrackProtection(
      blocks.ToImmutableHashSet(),
      turnouts.ToImmutableHashSet(),
      generation);
  }

  /// <summary>
  /// A route is restricted if any of its blocks is protected or the node of any of its turnouts is
  /// fouled.
  /// </summary>
  internal bool Restricts(SignalRoutePlan route)
    => ProtectedBlockIds.Overlaps(route.Blocks)
      || route.Turnouts.Keys.Any(turnout => FouledTurnoutNodeIds.Contains(turnout.NodeId));
}

/*
 * Immutable record describing one directed or bidirectional edge between two named nodes, with
 * millimetre length and reason text.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockStopGeometryEdge(
  Guid EdgeId,
  Guid SourceNodeId,
  string SourceName,
  Guid TargetNodeId,
  string TargetName,
  double LengthMm,
  bool AlongEdge,
  bool IsBidirectional,
  string Reason)
{
  /// <summary>
  /// Optional, outside the positional constructor, yet included in record equality.
  /// </summary>
  public int? End { get; init; }
}

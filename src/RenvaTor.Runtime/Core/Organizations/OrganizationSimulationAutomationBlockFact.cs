/*
 * Stores an immutable snapshot of one block's state for an automation simulation: trains,
 * reservations, travel and facing directions, schedule membership and locks. Detail renders it as
 * one semicolon-separated text line.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationAutomationBlockFact(
  ImmutableArray<Guid> Trains,
  bool TrainsKnown,
  ImmutableArray<Guid> ReservedBy,
  ImmutableArray<string> TravelToward,
  ImmutableArray<string> TravelAway,
  ImmutableArray<string> FacingToward,
  ImmutableArray<string> FacingAway,
  string TrainDirection,
  string TrainFacing,
  bool? InSchedule,
  ImmutableArray<string> Locks)
{
  /// <summary>
  /// These init-only extras start empty, so they are set through an object initializer or a
  /// with-expression rather than the constructor.
  /// </summary>
  internal ImmutableArray<string> EndWords { get; init; } = ImmutableArray<string>.Empty;

  internal ImmutableArray<string> EntryLockedWords { get; init; } = ImmutableArray<string>.Empty;

  internal ImmutableArray<string> ExitLockedWords { get; init; } = ImmutableArray<string>.Empty;

  internal ImmutableArray<string> EndLocks { get; init; } = ImmutableArray<string>.Empty;

  internal ImmutableArray<Guid> DescriptionsMatched { get; init; } = ImmutableArray<Guid>.Empty;

  internal ImmutableArray<Guid> DescriptionsUnknown { get; init; } = ImmutableArray<Guid>.Empty;

  /// <summary>
  /// The seven core sections always appear, and the three extras are appended only when non-empty.
  /// For example, no trains with TrainsKnown false and a null InSchedule give "trains=?" and
  /// "schedule=?". GUIDs use the "D" format: hyphenated, without braces.
  /// </summary>
  internal string Detail =>
    string.Join(";",
      $"trains={string.Join(",", Trains.Select(id => id.ToString("D")))}{(TrainsKnown ? "" : "?")}",
      $"reserved={string.Join(",", ReservedBy.Select(id => id.ToString("D")))}",
      $"toward={string.Join(",", TravelToward)}/{string.Join(",", TravelAway)}",
      $"facing={string.Join(",", FacingToward)}/{string.Join(",", FacingAway)}",
      $"direction={TrainDirection}/{TrainFacing}",
      $"schedule={(InSchedule is { } inSchedule ? (inSchedule ? "yes" : "no") : "?")}",
      $"locks={string.Join(",", Locks)}") +
    (EndLocks.IsDefaultOrEmpty ? "" : $";endLocks={string.Join(",", EndLocks)}") +
    (DescriptionsMatched.IsDefaultOrEmpty ? "" : $";matches={string.Join(",", DescriptionsMatched.Select(id => id.ToString("D")))}") +
    (DescriptionsUnknown.IsDefaultOrEmpty ? "" : $";matchesUnknown={string.Join(",", DescriptionsUnknown.Select(id => id.ToString("D")))}");
}

/*
 * Defines immutable records for authored train descriptions and schedule successors. A description
 * decides whether a set of unit identities, with an optional speed, matches: Matches gives null
 * when undecidable, false for empty or out-of-band input, and otherwise applies per-unit include
 * and exclude lists, while Admits treats only true as a match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

#region Station-Host authored relations

internal sealed partial record AuthoredTrainDescription(
  Guid Id,
  string Name,
  string Match,
  bool IncludeAll,
  ImmutableArray<Guid> Include,
  ImmutableArray<Guid> Exclude,
  JsonElement Data,
  string? UnsupportedReason)
{
  internal const string MatchAny = "any";
  internal const string MatchAll = "all";
  internal double? MinSpeedKmh { get; init; }
  internal double? MaxSpeedKmh { get; init; }
  internal bool HasSpeedBand => MinSpeedKmh is not null || MaxSpeedKmh is not null;

  /// <summary>Whether one resolved identity matches this description alone.</summary>
  internal bool AdmitsUnit(Guid unit) =>
    (Exclude.IsDefault || !Exclude.Contains(unit)) &&
    (IncludeAll || !Include.IsDefault && Include.Contains(unit));

  /// <summary>Whether a resolved bundle and speed satisfy this description.</summary>
  internal bool Admits(IReadOnlyCollection<Guid> units, double? speedKmh) =>
    Matches(units, speedKmh) is true;

  /// <summary>
  /// Turns a resolved bundle identity over to one matching rule. A speed band only
  /// admits a sample that can be compared.
  /// </summary>
  internal bool? Matches(IReadOnlyCollection<Guid> units, double? speedKmh)
  {
    ArgumentNullException.ThrowIfNull(units);
    // An unsupported rule stays undecided (null), so Admits rejects it.
    if (UnsupportedReason is not null) return null;
    if (units.Count is 0) return false;
    if (HasSpeedBand)
    {
      // Under a speed band, a missing, NaN or infinite speed is undecided rather than false.
      if (speedKmh is not { } speed || !double.IsFinite(speed))
        return null;
      // Both bounds are inclusive: with a minimum of 40 and a maximum of 80, a speed of 80 passes
      // and 80.5 fails.
      if (MinSpeedKmh is { } floor && speed < floor ||
          MaxSpeedKmh is { } ceiling && speed > ceiling)
        return false;
    }
    // Any Match value other than "all" behaves as "any".
    return Match == MatchAll ? units.All(AdmitsUnit) : units.Any(AdmitsUnit);
  }
}

internal sealed record AuthoredScheduleSuccessor(
  Guid Id,
  Guid ScheduleId,
  int Order,
  string Selection,
  bool KeepTrain,
  int DelaySeconds,
  bool OneShot,
  string? ConditionJson,
  Guid? TrainDescriptionId,
  JsonElement Data,
  string? UnsupportedReason)
{
  internal const string Ordered = "ordered";
  internal const string Random = "random";
  /// <summary>
  /// This is the largest whole-second count whose millisecond value, 2,147,483,000, still fits in
  /// an int.
  /// </summary>
  internal const int MaximumDelaySeconds = 2_147_483;
  internal RuleConditionTree? Condition { get; init; }
  internal AuthoredTrainDescription? TrainDescription { get; init; }
  internal int DelayMs => DelaySeconds * 1_000;
}
#endregion

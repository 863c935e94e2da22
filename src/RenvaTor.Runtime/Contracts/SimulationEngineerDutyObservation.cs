/*
 * Immutable record describing one engineer duty observation, where the nullable tenure, assignment
 * time and minutes may be absent.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationEngineerDutyObservation(
    Guid? TenureId,
    DateTimeOffset? AssignedUtc,
    decimal? OnDutyMinutes,
    string Status,
    string Reason,
    string SourceKind,
    string CatalogDigest,
    ImmutableArray<Guid> RuleIds)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it is set through an object initializer
    /// or with-expression.
    /// </summary>
    public bool? PositiveCommandsAllowed { get; init; }
    public bool ElapsedUnavailable { get; init; }
}

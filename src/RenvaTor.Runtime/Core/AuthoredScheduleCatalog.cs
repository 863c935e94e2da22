/*
 * Holds one loaded schedule catalog: its schema and minimum engine versions, the schedules and
 * operation lists, the source bytes with their SHA-256 text, and an optional reason it cannot be
 * used. Absent is the empty placeholder, and RetainedSourceRequired is that placeholder carrying a
 * reason.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record AuthoredScheduleCatalog(
    bool IsPresent,
    int SchemaVersion,
    string EngineMinVersion,
    int SkippedCount,
    ImmutableArray<AuthoredScheduleDefinition> Schedules,
    ImmutableArray<AuthoredScheduleOperationList> OperationLists,
    ImmutableArray<byte> Source,
    string SourceSha256,
    string? UnsupportedReason)
{
    /// <summary>
    /// Every array here is Empty, not default, so callers can enumerate it without a default check.
    /// </summary>
    internal static AuthoredScheduleCatalog Absent { get; } = new(
        IsPresent: false,
        SchemaVersion: 0,
        EngineMinVersion: string.Empty,
        SkippedCount: 0,
        Schedules: ImmutableArray<AuthoredScheduleDefinition>.Empty,
        OperationLists: ImmutableArray<AuthoredScheduleOperationList>.Empty,
        Source: ImmutableArray<byte>.Empty,
        SourceSha256: string.Empty,
        UnsupportedReason: null);

    /// <summary>
    /// The with-copy changes only UnsupportedReason, so IsPresent stays false and everything else
    /// stays empty.
    /// </summary>
    internal static AuthoredScheduleCatalog RetainedSourceRequired { get; } = Absent with
    {
        UnsupportedReason = "schedule_retained_source_required"
    };

    /// <summary>
    /// Set only through object initializers; they stay 0 and Empty unless a creator assigns them.
    /// </summary>
    internal int DeclaredScheduleCount { get; init; }
    internal ImmutableArray<AuthoredTrainDescription> TrainDescriptions { get; init; } =
        ImmutableArray<AuthoredTrainDescription>.Empty;
}

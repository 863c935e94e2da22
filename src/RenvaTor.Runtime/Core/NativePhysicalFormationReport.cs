using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable acceptance evidence for one consisted train at one layout revision. All times are
/// UTC; train and car identifiers are opaque deterministic layout entity identifiers.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativePhysicalFormationReport(
    Guid ReportId, Guid TrainId, long FormationRevision, Guid OperatorId,
    DateTimeOffset RecordedAtUtc, ImmutableArray<Guid> CarIds, double LengthMm);

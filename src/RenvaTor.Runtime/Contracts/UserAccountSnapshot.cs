/*
 * Immutable records describe a page of locomotive speed profiles. The result pairs a success flag
 * and optional error message with optional account, files and profile snapshots. The snapshot
 * holds paging counts, the filter, the listed locomotives, the selected locomotive, and that
 * locomotive's variants.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Contracts;

public sealed record LocomotiveSpeedProfileChoice(Guid LocomotiveId, string Name, double? ScaleRatio, int VariantCount, Guid? SelectedVariantId, bool RecordingAvailable, string? RecordingReason = null);

public sealed record LocomotiveSpeedProfilesResult(bool Success, UserAccountSnapshot? Account, OrganizationFilesSnapshot? Files, LocomotiveSpeedProfilesSnapshot? Profiles, string? ErrorMessage = null);

/// <summary>
/// BrakingObservations defaults to an uninitialized ImmutableArray, so readers should check
/// IsDefault before enumerating it. JsonIgnore leaves the property out of serialized output while
/// it holds that default.
/// </summary>
public sealed record LocomotiveSpeedProfilesSnapshot(Guid MountId, Guid OrganizationId, long CatalogRevision, int TotalLocomotives, int MatchingLocomotives, int Offset, string Filter, ImmutableArray<LocomotiveSpeedProfileChoice> Locomotives, LocomotiveSpeedProfileChoice? SelectedLocomotive, long LibraryRevision, Guid? SelectedVariantId, ImmutableArray<LocomotiveSpeedProfileVariant> Variants, bool EditingAvailable, string? EditingReason = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<LocomotiveBrakingObservationSummary> BrakingObservations = default);

/*
 * Immutable JSON record of a crew duty claim: source kind, catalog revision and crew status must
 * be present, while the digests, template details, operating time, match result and reason are
 * optional.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationCrewDutyClaimState(
    [property: JsonRequired]
    string SourceKind,
    [property: JsonRequired]
    long CatalogRevision,
    string? SelectedCatalogDigest,
    int? DefaultTemplateVersion,
    string? DefaultTemplateSha256,
    string? ImportedDigest,
    DateTimeOffset? OperatingUtc,
    bool? Matched,
    string? Reason,
    [property: JsonRequired]
    string CrewStatus,
    ImmutableArray<OrganizationCrewDutyEvidenceState> Evidence);

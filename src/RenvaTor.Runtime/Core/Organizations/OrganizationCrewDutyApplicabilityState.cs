/*
 * Two immutable records hold crew duty applicability outcomes, one for an expiry observation and
 * one for a fault. Both carry the source kind, catalog revision, optional digests, template
 * version, a reason and evidence, and System.Text.Json deserialization fails if a JsonRequired
 * property is absent.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

// Bookkeeping-only synchronous applicability state. No IO, DI, or temporal reads.
internal sealed record OrganizationCrewDutyExpiryState(
    [property: JsonRequired] DateTimeOffset ObservedUtc,
    DateTimeOffset? OperatingUtc,
    [property: JsonRequired] string SourceKind,
    [property: JsonRequired] long CatalogRevision,
    string? SelectedCatalogDigest,
    int? DefaultTemplateVersion,
    string? DefaultTemplateSha256,
    string? ImportedDigest,
    bool? Matched,
    string Reason,
    ImmutableArray<OrganizationCrewDutyEvidenceState> Evidence);

/// <summary>
/// Unlike the expiry record, both timestamps are nullable and paired with required unavailable
/// flags, and there is no Matched result.
/// </summary>
internal sealed record OrganizationCrewDutyFaultState(
    DateTimeOffset? ObservedUtc,
    DateTimeOffset? OperatingUtc,
    [property: JsonRequired] bool ObservedUtcUnavailable,
    [property: JsonRequired] bool OperatingUtcUnavailable,
    [property: JsonRequired] string SourceKind,
    [property: JsonRequired] long CatalogRevision,
    string? SelectedCatalogDigest,
    int? DefaultTemplateVersion,
    string? DefaultTemplateSha256,
    string? ImportedDigest,
    string Reason,
    ImmutableArray<OrganizationCrewDutyEvidenceState> Evidence);

/*
 * Immutable records carry a crew-duty rule outcome: a nullable match flag, reason, evidence and
 * decision, plus the rule source's provenance and catalog revision.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeCrewDutySourceProvenance(
    string Kind,
    long CatalogRevision,
    string? SelectedCatalogDigest,
    int? DefaultTemplateVersion,
    string? DefaultTemplateSha256,
    string? ImportedDigest
);

internal sealed record NativeCrewDutyRulesResult(
    bool? Matched,
    string Reason,
    NativeCrewDutySourceProvenance Provenance,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    NativeCrewDutyDecision Decision
);

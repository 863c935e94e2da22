/*
 * Immutable record grouping an organization id and a layout id with immutable arrays of sites,
 * spot definitions and car type strings, plus two revision numbers.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

internal sealed record OrganizationIndustrySpotCatalog(
    Guid OrganizationId,
    Guid LayoutId,
    long DefinitionRevision,
    ImmutableArray<SimulationIndustrySite> Sites,
    ImmutableArray<IndustrySpotDefinition> Spots,
    ImmutableArray<string> CarTypes,
    long CompatibleStateFromDefinitionRevision);

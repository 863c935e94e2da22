/*
 * Immutable state of an organization mount: optional ids, catalog revision, layout summaries,
 * changing/stopping flags and optional warning.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationFileSnapshot(
    Guid? MountId,
    Guid? OrganizationId,
    Guid? SelectedLayoutId,
    long CatalogRevision,
    ImmutableArray<OrganizationLayoutSummary> Layouts,
    bool IsChanging = false,
    bool IsStopping = false,
    string? Warning = null);

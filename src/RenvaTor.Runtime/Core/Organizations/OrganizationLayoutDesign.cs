using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One layout of an organization's design: its canonical definition bytes at a revision, and the
/// artifacts stored beside it, keyed by their path (for example "layout/layout.json").
/// </summary>
internal sealed record OrganizationLayoutDesign(
    Guid OrganizationId,
    Guid LayoutId,
    string Name,
    long DefinitionRevision,
    ImmutableArray<byte> Definition,
    ImmutableDictionary<string, ImmutableArray<byte>> Artifacts);

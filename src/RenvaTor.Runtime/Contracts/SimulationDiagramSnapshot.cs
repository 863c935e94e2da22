/*
 * Immutable record holding one session's diagram: its owning identifiers, definition revision,
 * layout name, source text with its hash string, and panels.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationDiagramSnapshot(
    Guid SessionId,
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long DefinitionRevision,
    string LayoutName,
    string Source,
    string SourceSha256,
    ImmutableArray<SimulationDiagramPanel> Panels);

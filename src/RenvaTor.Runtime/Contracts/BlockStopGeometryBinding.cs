namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>
/// One accepted train stop judgement, bound to its sources and the definition revision it was recorded against.
/// </summary>
public sealed record BlockStopGeometryBinding(
    BlockStopGeometryEdit Edit,
    long DefinitionRevision,
    Guid OperatorId,
    DateTimeOffset RecordedAtUtc,
    string BindingSha256,
    ImmutableArray<BlockStopGeometrySource> Sources,
    string Reason);

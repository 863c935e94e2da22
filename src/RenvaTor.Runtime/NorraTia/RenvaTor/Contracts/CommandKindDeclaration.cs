namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// One command kind's contract: which deduplication scope it belongs to,
/// which evidence kind its responses carry, and how that evidence's
/// deadline is anchored.
/// </summary>
public sealed record CommandKindDeclaration(
    string Kind,
    CommandDeduplication Deduplication,
    CommandEvidenceKind Evidence,
    CommandDeadlineBasis DeadlineBasis);

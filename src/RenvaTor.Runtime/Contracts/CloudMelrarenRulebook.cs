namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Prover-owned rulebook metadata. The rulebook bytes themselves are never
/// uploaded; only the id crosses this boundary for audit correlation.
/// </summary>
public sealed record CloudMelrarenRulebook(
    Guid RulebookId);

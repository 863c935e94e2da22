using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Replaces one rule's Enabled flag in a simulation session.
/// Key meanings:
/// - SessionId: target simulation session.
/// - ExpectedRevision: the session revision the caller expects.
/// - RuleId: the rule to update.
/// - Enabled: the new enabled state to write onto that rule.
/// </summary>
public sealed record SimulationRuleCommand(
    Guid SessionId,
    long ExpectedRevision,
    Guid RuleId,
    bool Enabled);

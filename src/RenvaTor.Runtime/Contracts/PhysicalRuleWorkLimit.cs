using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Bounded physical evaluator work charged for a rule.</summary>
/// <param name="RuleId">Detection rule instance identifier.</param>
/// <param name="RuleName">Authored rule diagnostic label.</param>
/// <param name="TargetId">Protected target identifier, or <see cref="Guid.Empty"/>.</param>
/// <param name="Work">Configured rule charge.</param>
/// <param name="WorldNodes">Node count when the evaluator exposes one.</param>
public sealed record PhysicalRuleWorkLimit(
    Guid RuleId,
    string RuleName,
    Guid TargetId,
    int Work,
    long? WorldNodes);

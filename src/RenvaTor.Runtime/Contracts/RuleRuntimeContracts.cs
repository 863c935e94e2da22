/*
 * Two immutable records share a rule's identity and source fields; one adds a nullable outcome
 * with its reason, the other JSON parameters and remediation text.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Value is a nullable bool, so evidence can record no outcome as well as true or false.
/// </summary>
public sealed record PhysicalTurnoutRuleEvidence(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    bool? Value,
    string Reason,
    string RuleNumber,
    string Name,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction);

/// <summary>
/// ActionParamsJson is kept as an unparsed string.
/// </summary>
public sealed record PhysicalTurnoutRuleAction(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string RuleNumber,
    string Name,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    string ActionParamsJson,
    string AuthoredReason,
    string Remediation);

/*
 * Records one automation rule's outcome per tick, with optional trigger and condition results and
 * correlation ids.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalAutomationDecision(
	System.Guid RuleId,
	long TickSequence,
	bool? Trigger,
	bool? Condition,
	string ActionType,
	string Status,
	string Reason)
{
	public System.Guid? CorrelationId { get; init; }
	public System.Guid? OwnerCorrelationId { get; init; }
}

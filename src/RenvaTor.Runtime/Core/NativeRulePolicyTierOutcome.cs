/*
 * Public four-way outcome of a policy tier, with Conflict kept apart from Decided.
 */
namespace RenvaTor.Runtime.Core;

public enum NativeRulePolicyTierOutcome
{
    Conflict,
    Decided,
    Missing,
    Unresolved,
}

/*
 * Three ways a signal rule override can apply: replace, restrict, upgrade.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalRuleOverrideType
{
    Replace,
    Restrict,
    Upgrade,
}

/*
 * Two support values, where an unset field defaults to Supported, value 0.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetCommandSupport
{
    Supported,
    Unsupported,
}

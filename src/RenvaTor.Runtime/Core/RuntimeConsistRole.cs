/*
 * A single role, Lead, which is therefore also the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimeConsistRole
{
    Lead,
}

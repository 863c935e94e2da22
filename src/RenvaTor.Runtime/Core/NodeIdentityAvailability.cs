/*
 * Two-state value: whether a node identity is available or unavailable.
 */
namespace RenvaTor.Runtime.Core;

public enum NodeIdentityAvailability
{
    Available,
    Unavailable,
}

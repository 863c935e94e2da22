/*
 * Seven discovery phases, numbered zero to six; an unset value reads Disabled.
 */
namespace RenvaTor.Runtime.Core;

public enum WiThrottleDiscoveryPhase
{
    Disabled,
    Unavailable,
    Requested,
    Probing,
    Announcing,
    Advertised,
    Retired,
}

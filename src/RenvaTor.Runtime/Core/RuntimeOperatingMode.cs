/*
 * Ten operating modes numbered alphabetically, so Coupling, not Normal, is the default value.
 */
namespace RenvaTor.Runtime.Core;

internal enum RuntimeOperatingMode
{
    Coupling,
    Demo,
    FreightTransfer,
    Hostler,
    Maintenance,
    Model,
    Normal,
    RestrictedSpeed,
    Shoving,
    Switching,
}

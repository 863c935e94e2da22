/*
 * Three named release modes for a push button.
 */
namespace RenvaTor.Runtime.Core;

internal enum PushButtonRelease
{
    AfterPulse,
    ByRelease,
    Now,
}

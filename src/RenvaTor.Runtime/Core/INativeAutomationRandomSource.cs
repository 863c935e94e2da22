/*
 * Partial interface that supplies a long between a given minimum and maximum.
 */
namespace RenvaTor.Runtime.Core;

internal partial interface INativeAutomationRandomSource
{
    long Next(long minimum, long maximum);
}

/*
 * Holds the shared value bounds that trigger thresholds and occurrence values must both stay
 * within.
 */
namespace RenvaTor.Runtime.Core;

internal static class NativeAutomationAdmissionLimits
{
    internal const int MaximumAccumulatorRows = 65536;
    internal const int MaximumMutationBatch = 256;
    internal const int ValueScale = 4;
    internal const decimal MaximumValue = 99999999999999.9999m;
    internal const decimal MinimumValue = -99999999999999.9999m;
}

/*
 * Accepts a threshold marker only if it exists, has a non-negative reset generation, and its
 * address has no control characters, is at most 512 characters, and ordinally equals the expected
 * address.
 */
using System.Linq;
namespace RenvaTor.Runtime.Core;
internal sealed record NativeAutomationAccumulatorThresholdMarker(
    string AccumulatorAddress,
    long ResetGeneration)
{
    internal static bool IsValid(
        NativeAutomationAccumulatorThresholdMarker? marker,
        string expectedAddress) =>
        marker is not null
        && marker.ResetGeneration >= 0
        && !string.IsNullOrEmpty(marker.AccumulatorAddress)
        && marker.AccumulatorAddress.Length <= 512
        && !marker.AccumulatorAddress.Any(char.IsControl)
        && string.Equals(
            marker.AccumulatorAddress,
            expectedAddress,
            StringComparison.Ordinal);
}

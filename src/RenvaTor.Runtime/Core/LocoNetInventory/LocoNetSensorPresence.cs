/*
 * Sorts the detector addresses, drops duplicates and folds them into inclusive runs of consecutive
 * numbers for a one-line summary. For example, addresses 5, 3, 4, 9, 9 become the runs 3-5 and 9,
 * with a count of 4.
 */
namespace RenvaTor.Runtime.Core.LocoNetInventory;

using System.Collections.Immutable;
using System.Globalization;

/// <summary>
/// The detector input addresses that answered the interrogate, folded into runs of consecutive
/// addresses.
/// </summary>
internal sealed record LocoNetSensorPresence(ImmutableArray<(int First, int Last)> Ranges)
{
    /// <summary>
    /// The runs are inclusive at both ends, so (3, 5) contributes 3 addresses.
    /// </summary>
    internal int Count => Ranges.Sum(range => range.Last - range.First + 1);

    internal static LocoNetSensorPresence From(IEnumerable<int> addresses)
    {
        var ranges = ImmutableArray.CreateBuilder<(int First, int Last)>();
        foreach (var address in addresses.Distinct().Order())
        {
            // A run is extended only when the address directly follows its last one. Because the
            // input is already sorted and distinct, any gap starts a new single-address run.
            if (ranges.Count > 0 && ranges[^1].Last + 1 == address)
            {
                ranges[^1] = (ranges[^1].First, address);
            }
            else
            {
                ranges.Add((address, address));
            }
        }

        return new LocoNetSensorPresence(ranges.ToImmutable());
    }

    internal ImmutableArray<string> Describe() =>
    [
        $"{Count.ToString(CultureInfo.InvariantCulture)} detector inputs answered the interrogate: "
            + string.Join(", ", Ranges.Select(range => range.First == range.Last
                ? range.First.ToString(CultureInfo.InvariantCulture)
                : range.First.ToString(CultureInfo.InvariantCulture) + "-" + range.Last.ToString(CultureInfo.InvariantCulture)))
            + ".",
    ];
}

/*
 * Finds where each coupling between adjacent units sits on the track. Unit lengths are summed from
 * the front, and Point walks backward from the last body span's ToMm to turn each distance into an
 * edge and a millimetre offset.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static class NativeCouplerGaps
{
    internal static ImmutableArray<TrainCouplerGap> Locate(
        IReadOnlyList<NativeSimulationTrackSpan> body,
        IReadOnlyList<double?> unitLengths)
    {
        // Fewer than two units, or any missing, non-finite or non-positive length, yields no gaps
        // at all.
        if (body.Count == 0 || unitLengths.Count < 2 ||
            unitLengths.Any(length => length is not { } value || !double.IsFinite(value) || value <= 0))
        {
            return [];
        }
        var builder = ImmutableArray.CreateBuilder<TrainCouplerGap>();
        var lead = 0d;
        // With lengths 20000 and 15000, one gap at index 1 sits 20000 mm behind the lead. If the
        // body is shorter than a running total, the loop stops and keeps the gaps already found.
        for (var index = 1; index < unitLengths.Count; index++)
        {
            lead += unitLengths[index - 1]!.Value;
            if (Point(body, lead) is not { } point) break;
            builder.Add(new(index, point.Edge, point.Mm));
        }
        return builder.ToImmutable();
    }

    private static (Guid Edge, double Mm)? Point(IReadOnlyList<NativeSimulationTrackSpan> body, double fromLead)
    {
        var remaining = fromLead;
        for (var index = body.Count - 1; index >= 0; index--)
        {
            var span = body[index];
            var length = Math.Abs(span.ToMm - span.FromMm);
            // The small tolerance lets a point that falls exactly at a span's far end resolve in
            // that span instead of moving on to the next.
            if (remaining <= length + 0.000001)
            {
                return (span.EdgeId, span.ToMm - Math.Sign(span.ToMm - span.FromMm) * Math.Min(remaining, length));
            }
            remaining -= length;
        }
        return null;
    }
}

/*
 * Models a train as locomotives positioned by how many cars precede each, plus an ordered car
 * list, and rebuilds the mixed running order on demand. Sequence merges the two lists and
 * FromSequence splits them back, recomputing positions, so Separate, Join and Reversed work by
 * flattening, slicing or turning the sequence and rebuilding. An explicit lead is kept only when
 * it differs from the first locomotive. Failures throw InvalidDataException carrying one of the
 * code strings.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeCompositionMakeup
{
    internal const string SeparateAtInvalid = "native_composition_separate_at_invalid";
    internal const string VehicleRequired = "native_train_vehicle_required";
    internal const string OrderInvalid = "native_composition_running_order_invalid";

    internal NativeCompositionMakeup(
        ImmutableArray<NativeCompositionUnit> locomotives,
        ImmutableArray<Guid> cars,
        Guid? lead = null)
    {
        // Rejects default arrays, null units, CarsAhead outside 0..cars.Length, locomotives not in
        // ascending CarsAhead order, and a named lead that is not one of the locomotives; an empty
        // list with a lead fails here, so locomotives[0] below is reachable.
        if (locomotives.IsDefault || cars.IsDefault ||
            locomotives.Any(unit => unit is null || unit.CarsAhead < 0 || unit.CarsAhead > cars.Length) ||
            locomotives.Zip(locomotives.Skip(1)).Any(pair => pair.Second.CarsAhead < pair.First.CarsAhead) ||
            lead is { } named && locomotives.All(unit => unit.LocomotiveId != named))
            throw new InvalidDataException(OrderInvalid);

        Locomotives = locomotives;
        Cars = cars;
        // A lead equal to the first locomotive is stored as null, since LeadControllingLocomotive
        // already falls back to that id.
        Lead = lead is { } chosen && chosen != locomotives[0].LocomotiveId ? chosen : null;
    }

    internal ImmutableArray<NativeCompositionUnit> Locomotives { get; }

    internal ImmutableArray<Guid> Cars { get; }

    internal Guid? Lead { get; }

    internal Guid? LeadControllingLocomotive =>
        Lead ?? (Locomotives.IsEmpty ? null : Locomotives[0].LocomotiveId);


    /// <summary>
    /// Null for an empty order; otherwise true when there is a locomotive but the vehicle at the
    /// travelling end (first when forward, last otherwise) is not one.
    /// </summary>
    internal static bool? Shoves(
        IReadOnlyList<SimulationConductorEquipment> runningOrder,
        bool forward) =>
        runningOrder.Count == 0 ? null
            : runningOrder.Any(vehicle => vehicle.IsLocomotive)
              && !(forward ? runningOrder[0] : runningOrder[^1]).IsLocomotive;

    internal NativeCompositionMakeup WithLead(Guid? lead) =>
        new(Locomotives, Cars, lead);

    internal int Count => Locomotives.Length + Cars.Length;

    internal ImmutableArray<NativeCompositionVehicle> Sequence
    {
        get
        {
            var sequence = ImmutableArray.CreateBuilder<NativeCompositionVehicle>(Count);
            // For each slot, emits the locomotives with that CarsAhead and then the car. Example:
            // cars [A, B] and locomotive L with CarsAhead 1 gives A, L, B; with CarsAhead 2, L
            // follows B. `next` only advances, which depends on the sort order checked in the
            // constructor.
            for (int carsAhead = 0, next = 0; carsAhead <= Cars.Length; ++carsAhead)
            {
                while (next < Locomotives.Length && Locomotives[next].CarsAhead == carsAhead)
                    sequence.Add(new(Locomotives[next++], null));
                if (carsAhead < Cars.Length)
                    sequence.Add(new(null, Cars[carsAhead]));
            }
            // MoveToImmutable needs the builder filled to its capacity Count, which holds because
            // every locomotive's CarsAhead lies within 0..Cars.Length.
            return sequence.MoveToImmutable();
        }
    }

    internal ImmutableArray<bool> Engines =>
        [.. Sequence.Select(item => item.Unit is not null)];

    internal Guid At(NativeCompositionEnd end)
    {
        var sequence = Sequence;
        return sequence.IsEmpty ? throw new InvalidDataException(VehicleRequired)
            : (end == NativeCompositionEnd.Lead ? sequence[0] : sequence[^1]).VehicleId;
    }

    internal static NativeCompositionMakeup FromSequence(IEnumerable<NativeCompositionVehicle> vehicles)
    {
        ArgumentNullException.ThrowIfNull(vehicles);
        var locomotives = ImmutableArray.CreateBuilder<NativeCompositionUnit>();
        var cars = ImmutableArray.CreateBuilder<Guid>();
        foreach (var vehicle in vehicles)
        {
            // Each entry must carry exactly one of a unit or a car id.
            if (vehicle is null || (vehicle.Unit is null) == vehicle.CarId is null)
                throw new InvalidDataException(OrderInvalid);
            if (vehicle.Unit is { } locomotive)
                locomotives.Add(locomotive with { CarsAhead = cars.Count });
            else cars.Add(vehicle.CarId!.Value);
        }
        // No lead is passed, so callers reapply one with WithLead where needed.
        return new(locomotives.ToImmutable(), cars.ToImmutable());
    }

    internal (NativeCompositionMakeup Front, NativeCompositionMakeup Rear) Separate(int separateAt)
    {
        // separateAt is the number of vehicles in the front part; both parts must be non-empty.
        if (separateAt < 1 || separateAt >= Count)
            throw new InvalidDataException(SeparateAtInvalid);
        var sequence = Sequence;
        NativeCompositionMakeup front = FromSequence(sequence.Take(separateAt)),
                                rear = FromSequence(sequence.Skip(separateAt));
        // The lead stays with whichever part holds it; the other part defaults to its first
        // locomotive.
        return Lead is not { } lead ? (front, rear)
            : (front.Locomotives.Any(unit => unit.LocomotiveId == lead) ? front.WithLead(lead) : front,
               rear.Locomotives.Any(unit => unit.LocomotiveId == lead) ? rear.WithLead(lead) : rear);
    }

    internal NativeCompositionMakeup Join(
        NativeCompositionEnd primaryEnd,
        NativeCompositionMakeup secondary,
        NativeCompositionEnd secondaryEnd)
    {
        ArgumentNullException.ThrowIfNull(secondary);
        // Coupling like ends (lead to lead or rear to rear) turns the secondary so its coupled end
        // meets this one; the joined makeup carries no explicit lead.
        var joinedSecondary = primaryEnd == secondaryEnd
            ? Turned(secondary.Sequence)
            : secondary.Sequence;
        ImmutableArray<NativeCompositionVehicle> joined =
            primaryEnd == NativeCompositionEnd.Rear
                ? [.. Sequence, .. joinedSecondary]
                : [.. joinedSecondary, .. Sequence];
        return FromSequence(joined);
    }

    /// <summary>
    /// The controlling locomotive is pinned explicitly because turning changes which locomotive
    /// comes first.
    /// </summary>
    internal NativeCompositionMakeup Reversed() =>
        FromSequence(Turned(Sequence)).WithLead(LeadControllingLocomotive);
    internal TrainCouplingDecider.SplitPart AsSplitPart(
        bool holdsHeadEnd,
        Guid? trainLead)
    {
        // True only when the given lead is among this part's locomotives; otherwise the part's
        // first locomotive, or null, is reported.
        var trainSmallLead = trainLead is { } lead
            && Locomotives.Any(unit => unit.LocomotiveId == lead);
        var leadingLocomotive = trainSmallLead ? trainLead
            : Locomotives.IsEmpty ? null : Locomotives[0].LocomotiveId;
        return new TrainCouplingDecider.SplitPart(
            [.. Sequence.Select(item => item.VehicleId)],
            trainSmallLead,
            holdsHeadEnd,
            leadingLocomotive);
    }

    /// <summary>
    /// Reverses the order and flips each locomotive's FacingForward so their facing matches the new
    /// direction.
    /// </summary>
    private static ImmutableArray<NativeCompositionVehicle> Turned(
        ImmutableArray<NativeCompositionVehicle> sequence) =>
        [.. sequence.Reverse().Select(item => item.Unit is { } locomotive
            ? item with { Unit = locomotive with { FacingForward = !locomotive.FacingForward } }
            : item)];
}

internal sealed record NativeCompositionVehicle(NativeCompositionUnit? Unit, Guid? CarId)
{
    internal Guid VehicleId => Unit?.LocomotiveId ?? CarId ?? Guid.Empty;
}

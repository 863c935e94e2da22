/*
 * Decides which train id survives when two trains couple, which half of a split keeps the original
 * id, and what a newly split train is called. Survivor works on TrainFacts built by
 * TrainFacts.From against an inventory. KeepsIdentity and NewTrainName run Check on both
 * SplitParts before deciding anything. Invalid input throws an InvalidDataException whose message
 * is one of the code constants below.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class TrainCouplingDecider
{
    /// <summary>
    /// Each of these codes is the message of an InvalidDataException thrown by this class.
    /// </summary>
    internal const string FactsInvalid = "train_coupling_facts_invalid";
    internal const string JoinVehicleUnknown = "train_coupling_vehicle_unknown";
    internal const string MoverUnknown = "train_coupling_mover_unknown";
    internal const string SplitPartsInvalid = "train_split_parts_invalid";
    internal const string SplitVehicleUnknown = "train_split_vehicle_unknown";
    internal const string TypedNameTooLong = "train_split_typed_name_too_long";

    /// <summary>
    /// Counted in UTF-16 code units. Typed names over this length are refused, while default names
    /// are clipped to it.
    /// </summary>
    private const int MaximumNameLength = 128;

    internal static Guid Survivor(
        TrainFacts a, TrainFacts b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // The same id or a shared vehicle means the two facts do not describe two distinct trains.
        if (a.TrainId == b.TrainId
            || a.Vehicles.Intersect(b.Vehicles).Any())
        {
            throw new InvalidDataException(FactsInvalid);
        }
        // When the name origins differ, a survives only if its name was typed; otherwise b
        // survives, whichever train moved.
        if (a.NameOrigin != b.NameOrigin)
        {
            return a.NameOrigin == TrainNameOrigin.Typed
                ? a.TrainId
                : b.TrainId;
        }
        // Example: a light engine (a locomotive with no cars) moves onto a standing rake that has
        // cars. The rake's id survives, so the engine joins the rake's train. In every other case
        // the mover's id survives.
        var (mover, stayer) = MoverOf(a, b);
        return mover.HasLocomotive && !mover.HasCars && stayer.HasCars
            ? stayer.TrainId
            : mover.TrainId;
    }

    /// <summary>
    /// The moving train is the mover. If both or neither are moving, the one that chose to couple
    /// is the mover. If that is also tied, no mover can be picked and the coupling is refused.
    /// </summary>
    private static (TrainFacts Mover, TrainFacts Stayer) MoverOf(
        TrainFacts a, TrainFacts b)
    {
        if (a.Moving != b.Moving)
        {
            return a.Moving ? (a, b) : (b, a);
        }
        if (a.ChoseCoupleTo != b.ChoseCoupleTo)
        {
            return a.ChoseCoupleTo ? (a, b) : (b, a);
        }
        throw new InvalidDataException(MoverUnknown);
    }

    /// <summary>
    /// True when part keeps the train's id. The parts must hold opposite ends, must not both claim
    /// the lead controlling locomotive, and must share no vehicle.
    /// </summary>
    internal static bool KeepsIdentity(SplitPart part, SplitPart other)
    {
        Check(part);
        Check(other);
        if (part.HoldsHeadEnd == other.HoldsHeadEnd
            || (part.HoldsLeadControllingLocomotive
                && other.HoldsLeadControllingLocomotive)
            || part.Vehicles.Intersect(other.Vehicles).Any())
        {
            throw new InvalidDataException(SplitPartsInvalid);
        }
        if (part.HoldsLeadControllingLocomotive
            || other.HoldsLeadControllingLocomotive)
        {
            // The half holding the lead controlling locomotive keeps the id, whichever end it is
            // on.
            return part.HoldsLeadControllingLocomotive;
        }
        // If neither half holds the controlling locomotive, a lead locomotive on either half is
        // rejected. Otherwise the head-end half keeps the id.
        if (part.LeadLocomotiveId.HasValue
            || other.LeadLocomotiveId.HasValue)
        {
            throw new InvalidDataException(SplitPartsInvalid);
        }
        return part.HoldsHeadEnd;
    }

    /// <summary>
    /// Names an engineless cut after its first vehicle. Returns null for an empty or default list,
    /// or when that vehicle's name cannot be used.
    /// </summary>
    internal static string? EnginelessPartName(
        ImmutableArray<Guid> vehiclesFromCut,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        return vehiclesFromCut.IsDefaultOrEmpty
            ? null
            : NameFor(vehiclesFromCut[0], inventory);
    }

    private static string? NameFor(
        Guid vehicle,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // A vehicle missing from the inventory, or one with a blank name, gives null; NewTrainName
        // turns that null into SplitVehicleUnknown.
        if (!inventory.TryGetValue(vehicle, out var item)
            || string.IsNullOrWhiteSpace(item.Name))
        {
            return null;
        }
        return Fit(item.Name.Trim());
    }

    // A default name never fails, however long the vehicle's own name.
    private static string Fit(string name)
    {
        if (name.Length <= MaximumNameLength)
        {
            return name;
        }
        // Counts whole runes, so a surrogate pair that would cross the limit is dropped rather
        // than split. Example: 127 units followed by a two-unit emoji keeps 127 units. Trailing
        // whitespace is then trimmed.
        var kept = 0;
        foreach (var rune in name.EnumerateRunes())
        {
            if (kept + rune.Utf16SequenceLength
                > MaximumNameLength)
            {
                break;
            }
            kept += rune.Utf16SequenceLength;
        }
        return name[..kept].TrimEnd();
    }

    /// <summary>
    /// The name of the part that leaves under a new id: the typed name when one is given (over
    /// 128 characters is refused), otherwise the name of the part's lead locomotive, or of its
    /// first vehicle when it has none.
    /// </summary>
    internal static string NewTrainName(
        SplitPart part,
        SplitPart other,
        string? typedName,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        Check(part);
        Check(other);
        // The length check runs on the trimmed text, so spaces around a 128-character name do not
        // cause a refusal.
        if (Typed(typedName) is { } typed)
        {
            return typed.Length <= MaximumNameLength
                ? typed
                : throw new InvalidDataException(TypedNameTooLong);
        }
        // Check has already guaranteed at least one vehicle, so Vehicles[0] exists. A default name
        // is clipped by Fit rather than refused.
        return NameFor(part.LeadLocomotiveId ?? part.Vehicles[0], inventory)
            ?? throw new InvalidDataException(SplitVehicleUnknown);
    }

    /// <summary>
    /// Uses the same trimmed test as NewTrainName, so a whitespace-only name counts as no name and
    /// gives Default.
    /// </summary>
    internal static TrainNameOrigin NewTrainOrigin(string? typedName)
        => Typed(typedName) is null
            ? TrainNameOrigin.Default
            : TrainNameOrigin.Typed;

    private static string? Typed(string? typedName)
        => string.IsNullOrWhiteSpace(typedName)
            ? null
            : typedName.Trim();

    /// <summary>
    /// Rejects an empty or default list, Guid.Empty, duplicate ids, a lead locomotive that is not
    /// among the vehicles, and a claimed controlling locomotive without a lead id.
    /// </summary>
    private static void Check(SplitPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (part.Vehicles.IsDefaultOrEmpty
            || part.Vehicles.Contains(Guid.Empty)
            || part.Vehicles.Distinct().Count() != part.Vehicles.Length
            || (part.LeadLocomotiveId is { } lead
                && !part.Vehicles.Contains(lead))
            || (part.HoldsLeadControllingLocomotive
                && part.LeadLocomotiveId is null))
        {
            throw new InvalidDataException(SplitPartsInvalid);
        }
    }

    /// <summary>
    /// The constructor is private, so every instance comes through From and has passed its checks.
    /// </summary>
    internal sealed record TrainFacts
    {
        private TrainFacts(
            Guid trainId,
            TrainNameOrigin nameOrigin,
            ImmutableArray<Guid> vehicles,
            bool hasLocomotive,
            bool hasCars,
            bool moving,
            bool choseCoupleTo)
        {
            TrainId = trainId;
            NameOrigin = nameOrigin;
            Vehicles = vehicles;
            HasLocomotive = hasLocomotive;
            HasCars = hasCars;
            Moving = moving;
            ChoseCoupleTo = choseCoupleTo;
        }

        public Guid TrainId { get; }

        public TrainNameOrigin NameOrigin { get; }

        public ImmutableArray<Guid> Vehicles { get; }

        public bool HasLocomotive { get; }

        public bool HasCars { get; }

        public bool Moving { get; }

        public bool ChoseCoupleTo { get; }

        /// <summary>
        /// Throws FactsInvalid for an empty id, an undefined origin, an empty vehicle list,
        /// Guid.Empty or a duplicate vehicle. Throws JoinVehicleUnknown when a vehicle is missing
        /// from the inventory.
        /// </summary>
        internal static TrainFacts From(
            Guid trainId,
            TrainNameOrigin nameOrigin,
            IEnumerable<Guid> vehicles,
            IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
            bool moving,
            bool choseCoupleTo)
        {
            ArgumentNullException.ThrowIfNull(vehicles);
            ArgumentNullException.ThrowIfNull(inventory);
            var collection = vehicles.ToImmutableArray();
            if (trainId == Guid.Empty
                || !Enum.IsDefined(nameOrigin)
                || collection.IsEmpty
                || collection.Contains(Guid.Empty)
                || collection.Distinct().Count() != collection.Length)
            {
                throw new InvalidDataException(FactsInvalid);
            }
            if (!collection.All(inventory.ContainsKey))
            {
                throw new InvalidDataException(JoinVehicleUnknown);
            }
            // Example: 3 vehicles with 1 locomotive give HasLocomotive and HasCars both true. 2
            // vehicles that are both locomotives give HasCars false.
            var locomotives = collection.Count(
                id => RuntimeTrainComposition.IsLocomotive(id, inventory));
            return new TrainFacts(
                trainId,
                nameOrigin,
                collection,
                locomotives > 0,
                locomotives < collection.Length,
                moving,
                choseCoupleTo);
        }
    }

    /// <summary>
    /// One half of a cut: the vehicles it carries, whether one of them
    /// holds the lead controlling locomotive, whether it holds the head
    /// end, and the lead locomotive it holds, if any.
    /// </summary>
    internal sealed record SplitPart(
        ImmutableArray<Guid> Vehicles,
        bool HoldsLeadControllingLocomotive,
        bool HoldsHeadEnd,
        Guid? LeadLocomotiveId);
}

/*
 * Checks saved consist states against the package roster, hardware connections and layout, and
 * turns them into software consist definitions for restoring. Build first checks the inventory,
 * materializations and package consists, gathering every real decoder address. It then matches
 * each saved consist to its package consist and train, and checks its dimensions, connections and
 * power units. Units are renumbered to dense positions; a position gap passes only when
 * PackageExplainsGap matches the package's locomotive order, and it is recorded as a recovery.
 * Each plan is then registered with a registry that already holds the real decoder addresses, and
 * every failure throws InvalidDataException with a reason code.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

internal static class SavedConsistRestoreValidator
{
    /// <summary>
    /// The first failed check throws, so callers get either a complete plan or no plan at all.
    /// </summary>
    internal static SavedConsistRestorePlan Build(
        ImmutableArray<SavedConsistState> savedConsists, RuntimeRosterDefinition roster,
        HardwareConfigurationSnapshot configuration, Guid layout)
    {
        if (layout == Guid.Empty) throw Invalid("saved_state_layout_unavailable");
        if (roster is null || !roster.LearnedAssignmentsRead)
            throw Invalid("saved_state_roster_read_incomplete");
        var inventory = new Dictionary<Guid, RuntimeRollingStock>();
        // Collects addresses from both the inventory and locomotive materializations; the set
        // seeds the address registry and is returned with the plan.
        var realDecoders = new HashSet<int>();
        // Default immutable arrays are rejected up front because enumerating them would throw; the
        // length caps bound the work done.
        if (roster.Inventory.IsDefault || roster.Consists.IsDefault
            || roster.Materializations.IsDefault || roster.Inventory.Length > 65536
            || roster.Consists.Length > 65536
            || roster.Materializations.Length > 65536
            || savedConsists.IsDefault
            || savedConsists.Length > 4096)
            throw Invalid("saved_state_restore_input_invalid");
        foreach (var stock in roster.Inventory)
        {
            // Inventory stock may carry address 0, which passes here but stays out of realDecoders
            // below; only positive addresses count as occupied.
            if (stock is null || stock.Id == Guid.Empty || stock.DccAddress is < 0 or > 10239
                || !Enum.IsDefined(stock.DecoderResolution))
                throw Invalid("saved_state_roster_invalid");
            if (!inventory.TryAdd(stock.Id, stock)) throw Invalid("saved_state_roster_identity_ambiguous");
            // Every installed locomotive occupies its learned DCC address,
            // whether or not a consist references it.
            if (stock.DccAddress > 0) realDecoders.Add(stock.DccAddress);
        }
        foreach (var materialization in roster.Materializations)
        {
            if (materialization is null) throw Invalid("saved_state_roster_invalid");
            // A materialization without an address passes unchecked; a locomotive one with an
            // address must be 1 to 10239. An address also found in the inventory collapses in the
            // set.
            if (materialization.Kind == HardwareLearnCandidateKind.Locomotive
                && materialization.DccAddress is { } address
                && (address is < 1 or > 10239))
                throw Invalid("saved_state_roster_invalid");
            if (materialization.Kind == HardwareLearnCandidateKind.Locomotive
                && materialization.DccAddress is { } authoritativeAddress)
                realDecoders.Add(authoritativeAddress);
        }
        var consists = new Dictionary<Guid, RuntimePackageConsist>();
        foreach (var consist in roster.Consists)
        {
            if (consist is null || consist.Id == Guid.Empty || consist.Name is null
                || consist.Members.IsDefault || consist.Members.Length > 4096
                || consist.Members.Any(unit => unit is null))
                throw Invalid("saved_state_package_consist_invalid");
            if (!consists.TryAdd(consist.Id, consist))
                throw Invalid("saved_state_consist_identity_ambiguous");
        }
        // This also rejects two package consists that share a non-empty train id, which the loop
        // above does not check.
        var knownTrains = BuildKnownTrains(roster.Consists);
        var connections = LocomotiveConnectionCatalog.Build(configuration, layout);
        // These sets span all saved consists, so a reused consist id, train, locomotive or
        // connection and decoder pair fails even across different consists.
        var ids = new HashSet<Guid>();
        var trains = new HashSet<Guid>();
        var locos = new HashSet<Guid>();
        var routes = new HashSet<(Guid Connection, int DecoderAddress)>();
        var plans = ImmutableArray.CreateBuilder<SoftwareConsistDefinition>();
        var recovered = ImmutableArray.CreateBuilder<SavedConsistPositionRecovery>();
        foreach (var saved in savedConsists)
        {
            // Every identity failure shares one reason: the id must parse to a non-empty Guid,
            // appear once, exist in the package, and carry that package consist's train id, which
            // must also be unique.
            if (saved is null || !Guid.TryParse(saved.ConsistId, out var consistId)
                || consistId == Guid.Empty || !ids.Add(consistId)
                || !consists.TryGetValue(consistId, out var current)
                || saved.TrainId == Guid.Empty || current.TrainId != saved.TrainId
                || !trains.Add(saved.TrainId))
                throw Invalid("saved_state_consist_not_in_package");
            if (saved.PowerUnits.IsDefault || saved.PowerUnits.Length > 4096)
                throw Invalid("saved_state_consist_units_invalid");
            if (!float.IsFinite(saved.TotalWeightTons) || saved.TotalWeightTons is < 0
                    or > 1_000_000f
                || !float.IsFinite(saved.TotalLengthFeet)
                || saved.TotalLengthFeet is < 0
                    or > 10_000_000f)
                throw Invalid("saved_state_consist_dimensions_invalid");
            // The consist output is checked even when every unit runs without a connection.
            RequireOutput(connections, saved.OutputConnectionId, "output");
            // An empty throttle bus id means no throttle bus; otherwise the bus must be
            // controllable and report throttle input.
            if (saved.ThrottleBusConnectionId != Guid.Empty)
            {
                var throttleBus = connections.Find(saved.ThrottleBusConnectionId);
                if (throttleBus is null || !throttleBus.Capability.ProtocolCanControl)
                    throw Invalid("saved_state_throttle_connection_invalid");
                if (!throttleBus.Capability.ThrottleInputAvailable)
                    throw Invalid("saved_state_throttle_connection_unavailable");
            }
            var positions = new HashSet<int>();
            var powerUnits = ImmutableArray.CreateBuilder<ConsistPowerUnit>();
            foreach (var unit in saved.PowerUnits)
            {
                // A unit marked WithoutConnection may point at a locomotive with address 0; a
                // connected unit needs a positive, unambiguous address that equals its saved
                // RealDccAddress.
                if (unit is null
                    || !inventory.TryGetValue(unit.LocoId, out var stock)
                    || !stock.IsLocomotive
                    || (!unit.WithoutConnection && stock.DccAddress <= 0))
                    throw Invalid("saved_state_consist_unit_not_in_roster");
                if (!unit.WithoutConnection
                    && stock.DecoderResolution == RosterDecoderResolution.AmbiguousLearned)
                    throw Invalid("saved_state_decoder_address_ambiguous");
                if (!unit.WithoutConnection && stock.DccAddress != unit.RealDccAddress)
                    throw Invalid("saved_state_decoder_address_mismatch");
                if (!locos.Add(unit.LocoId))
                    throw Invalid("saved_state_loco_reused");
                // Positions only need to be unique and non-negative here; gaps are judged after
                // the loop.
                if (unit.Position < 0 || !positions.Add(unit.Position))
                    throw Invalid("saved_state_consist_position_invalid");
                if (unit.RealDccAddress is < 0 or > 10239)
                    throw Invalid("saved_state_native_decoder_address_invalid");
                var connectionId = Guid.Empty;
                if (!unit.WithoutConnection)
                {
                    // A connected unit with an empty ConnectionId falls back to the consist's
                    // output connection.
                    connectionId = unit.ConnectionId == Guid.Empty
                        ? saved.OutputConnectionId : unit.ConnectionId;
                    var connection = RequireOutput(connections, connectionId, "unit");
                    if (!connection.Capability.AcceptsDecoder(unit.RealDccAddress))
                        throw Invalid("saved_state_native_decoder_address_invalid");
                    if (!routes.Add((connectionId, unit.RealDccAddress)))
                        throw Invalid("saved_state_decoder_route_reused");
                }
                powerUnits.Add(new ConsistPowerUnit(unit.LocoId, unit.RealDccAddress, connectionId,
                    unit.FacingForward, unit.Position, unit.IsDpu, unit.WithoutConnection));
            }
            // With n units at unique non-negative positions, a gap exists exactly when some
            // position is n or more: units at 0, 1, 3 give 3 >= 3, while 0, 1, 2 do not.
            if (positions.Any(position => position >= saved.PowerUnits.Length))
            {
                if (!PackageExplainsGap(saved, current, inventory))
                    throw Invalid("saved_state_consist_position_invalid");
                // Records the original positions in ascending order, for example [0, 1, 3].
                recovered.Add(new SavedConsistPositionRecovery(
                    consistId, saved.TrainId,
                    saved.PowerUnits.OrderBy(unit => unit.Position)
                        .Select(unit => unit.Position).ToArray().ToImmutableArray()));
            }
            // Renumbers units 0 to n-1 in saved order, so 0, 1, 3 becomes 0, 1, 2; the record copy
            // keeps every other field.
            var ordered = powerUnits.OrderBy(unit => unit.Position)
                .Select((unit, index) => unit with { Position = index })
                .ToImmutableArray();
            // The name comes from the package consist, not the saved TrainName, and a DPU router
            // is chosen when any unit is a DPU.
            plans.Add(new SoftwareConsistDefinition(consistId, saved.TrainId,
                saved.VirtualAddress, current.Name, saved.ThrottleBusConnectionId,
                saved.OutputConnectionId, saved.TotalWeightTons, saved.TotalLengthFeet,
                ordered, ConsistFunctionRouter.CreateDefault(
                    ordered.Any(unit => unit.IsDpu))));
        }
        // The registry is local to this call, so registering the plans in order catches clashes
        // among them and with real decoders before anything is returned.
        var registry = new ConsistAddressRegistry(9800, 9899);
        // DCC addresses already configured on real locomotives are known to
        // the registry before the saved consists are registered.
        registry.SetKnownRealDecoderAddresses(realDecoders);
        foreach (var plan in plans)
        {
            var registered = registry.Register(plan);
            if (!registered.Success)
                throw Invalid(registered.Reason ?? "saved_state_consist_restore_refused");
            // A registration that assigns a different virtual address is refused, so restored
            // consists keep their saved addresses.
            if (registered.Binding!.Definition.VirtualAddress != plan.VirtualAddress)
                throw Invalid("saved_state_virtual_address_changed");
        }
        // Recovered is empty when no saved consist had a gap.
        return new SavedConsistRestorePlan(knownTrains, plans.ToImmutable(),
            realDecoders.ToImmutableHashSet()) { Recovered = recovered.ToImmutable() };
    }

    // A position gap is accepted only when the package consist's members that
    // are locomotives or no longer in the inventory match the saved units in order.
    private static bool PackageExplainsGap(SavedConsistState saved, RuntimePackageConsist current,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // Members whose stock is missing from the inventory are kept alongside locomotives, so
        // stock removed since saving still takes part in the match.
        var expected = current.Members.Where(member =>
            !inventory.TryGetValue(member.RollingStockId, out var stock)
            || stock.IsLocomotive).ToArray();
        // Package positions must be distinct, and the member ids sorted by position must equal the
        // saved loco ids sorted by position; for example, members A at 2 and B at 5 match saved
        // units A at 0 and B at 3.
        return expected.Select(member => member.Position).Distinct().Count() == expected.Length
            && expected.OrderBy(member => member.Position)
                .Select(member => member.RollingStockId)
                .SequenceEqual(saved.PowerUnits.OrderBy(unit => unit.Position)
                    .Select(unit => unit.LocoId));
    }

    // Known trains by identity; a train identity authored twice fails the restore.
    internal static ImmutableDictionary<Guid, KnownRestoreTrain> BuildKnownTrains(
        ImmutableArray<RuntimePackageConsist> consists)
    {
        if (consists.IsDefault || consists.Length > 65536)
            throw Invalid("saved_state_package_consist_invalid");
        var builder = ImmutableDictionary.CreateBuilder<Guid, KnownRestoreTrain>();
        foreach (var consist in consists)
        {
            if (consist is null || consist.Name is null || consist.Members.IsDefault
                || consist.Members.Length > 4096 || consist.Members.Any(unit => unit is null))
                throw Invalid("saved_state_package_consist_invalid");
            // Consists without a train id are left out of the result rather than rejected.
            if (consist.TrainId == Guid.Empty) continue;
            // An explicit positive consist address wins; otherwise the first lead member with a
            // positive address is used, and -1 when there is none.
            var address = consist.ConsistAddress > 0 ? consist.ConsistAddress
                : consist.Members.FirstOrDefault(unit => unit.Role == RuntimeConsistRole.Lead
                    && unit.DccAddress > 0)?.DccAddress ?? -1;
            if (!builder.TryAdd(consist.TrainId, new KnownRestoreTrain(
                consist.TrainId, consist.Name, address)))
                throw Invalid("saved_state_train_identity_ambiguous");
        }
        return builder.ToImmutable();
    }

    private static LocomotiveConnection RequireOutput(LocomotiveConnectionCatalog connections, Guid id, string role)
    {
        var connection = connections.Find(id);
        // Only enabled connections with a native or simulator driver qualify; the role text picks
        // between the output and unit reason codes.
        if (connection is null || !connection.OutputEnabled
            || connection.Capability.Kind is not (LocomotiveDriverKind.Native or LocomotiveDriverKind.Simulator))
            throw Invalid($"saved_state_{role}_connection_invalid");
        if (!connection.Capability.NativeOutputAvailable)
            throw Invalid($"saved_state_{role}_connection_unavailable");
        return connection;
    }

    /// <summary>
    /// Every rejection in this class surfaces as this exception, with the reason code as its
    /// message.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
}

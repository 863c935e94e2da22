/*
 * Builds the consist address registry and one world record per consist at startup, from the layout
 * roster and a saved restore plan. Member counts and decoder addresses are checked first, and real
 * decoder addresses go into the registry before anything is registered. Registration runs in this
 * order: saved consists, then composed consists, then roster consists not yet bound or retired.
 * Each binding is then checked, and soft problems such as an unbound train, reused equipment, a
 * reused decoder route or a bad output are collected per consist. Only structural failures throw.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal static (ConsistAddressRegistry Registry,
        ImmutableDictionary<Guid, NativeWorldConsist> Consists) BootstrapConsists(
        LayoutRuntimeDefinition layout,
        SavedConsistRestorePlan restoration)
    {
        RuntimeRosterDefinition roster = layout.Roster;
        // The limits are checked before any registration, so an oversized roster fails before the
        // registry is touched.
        if (roster.Consists.Length > MaximumBootstrapConsists)
        {
            throw Invalid("stationary_consist_limit");
        }
        HashSet<int> known = restoration.KnownRealDecoderAddresses
            .ToHashSet();
        int members = 0;
        foreach (RuntimePackageConsist source in roster.Consists)
        {
            // Comparing against the remaining headroom avoids adding to members, which could
            // overflow. For example, with a limit of 100 and 90 members counted, a consist of 11
            // throws.
            if (source.Members.Length > MaximumBootstrapMembers - members)
            {
                throw Invalid("stationary_member_limit");
            }
            members += source.Members.Length;
            foreach (RuntimeConsistMember member in source.Members)
            {
                // Zero passes this check and is not recorded below. Any value outside 0 to 10,239
                // throws.
                if (member.DccAddress is < 0 or > 10_239)
                {
                    throw Invalid("stationary_member_address_invalid");
                }
                if (member.DccAddress > 0)
                {
                    known.Add(member.DccAddress);
                }
            }
        }
        // Saved and composed power units draw on the same member budget as the roster members
        // counted above.
        foreach (SoftwareConsistDefinition saved in restoration.Consists
            .Concat(restoration.Composed))
        {
            if (saved.PowerUnits.Length > MaximumBootstrapMembers - members)
            {
                throw Invalid("stationary_member_limit");
            }
            members += saved.PowerUnits.Length;
        }
        ConsistAddressRegistry registry = new(9800, 9899);
        registry.SetKnownRealDecoderAddresses(known);
        Dictionary<Guid, ConsistAddressBinding> bindings = [];
        HashSet<Guid> restored = [];
        // Saved consists must come back at exactly their saved virtual address, or bootstrap
        // fails.
        foreach (SoftwareConsistDefinition saved in restoration.Consists)
        {
            ConsistAddressRegistrationResult result = registry.Register(saved);
            if (!result.Success)
            {
                throw Invalid(result.Reason ?? "stationary_consist_registration_failed");
            }
            if (result.Binding.Definition.VirtualAddress != saved.VirtualAddress)
            {
                throw Invalid("saved_state_virtual_address_changed");
            }
            bindings.Add(saved.ConsistId, result.Binding);
            restored.Add(saved.ConsistId);
        }
        foreach (SoftwareConsistDefinition saved in restoration.Composed)
        {
            // A composed consist that is also restored or retired has two sources and throws. A
            // ConsistId repeated within Composed makes bindings.Add throw instead.
            if (restored.Contains(saved.ConsistId) ||
                restoration.Retired.Contains(saved.ConsistId))
            {
                throw Invalid("stationary_composed_consist_ambiguous");
            }
            ConsistAddressRegistrationResult result = registry.Register(saved);
            if (!result.Success)
            {
                throw Invalid(result.Reason ?? "stationary_consist_registration_failed");
            }
            if (result.Binding.Definition.VirtualAddress != saved.VirtualAddress)
            {
                throw Invalid("saved_state_virtual_address_changed");
            }
            bindings.Add(saved.ConsistId, result.Binding);
        }
        LocomotiveOutputSelection output =
            LocomotiveConnectionCatalog.ResolveDefaultOutput(
                layout.HardwareConfiguration,
                layout.LayoutId);
        LocomotiveConnectionCatalog catalog = LocomotiveConnectionCatalog.Build(
            layout.HardwareConfiguration,
            layout.LayoutId);
        foreach (RuntimePackageConsist source in roster.Consists)
        {
            // Roster entries already covered by a saved or composed binding, or marked retired,
            // are not registered again.
            if (restored.Contains(source.Id) ||
                bindings.ContainsKey(source.Id) ||
                restoration.Retired.Contains(source.Id))
            {
                continue;
            }
            ValidateStaticShape(source);
            // The bit is the number of bindings so far. With two saved consists bound, the first
            // new roster consist gets 2, the next 3, and so on.
            int terminalBit = bindings.Count;
            SoftwareConsistDefinition definition = SoftwareConsistFactory.FromPackage(
                source,
                terminalBit,
                output.ConnectionId ?? Guid.Empty,
                roster.Inventory,
                includeHeadAndEndAngles: true);
            ConsistAddressRegistrationResult result = registry.Register(definition);
            if (!result.Success)
            {
                throw Invalid(result.Reason ?? "stationary_consist_registration_failed");
            }
            bindings.Add(source.Id, result.Binding);
        }

        Dictionary<Guid, RuntimeRollingStock> inventory =
            roster.Inventory.ToDictionary(item => item.Id);
        // Grouping takes the member count of the first row for each id, so a repeated roster id
        // does not make ToDictionary throw.
        Dictionary<Guid, int> staticCounts = roster.Consists
            .GroupBy(row => row.Id)
            .ToDictionary(group => group.Key, group => group.First().Members.Length);
        // Reasons are kept in sets, so the same reason raised several times is listed once.
        Dictionary<Guid, HashSet<string>> problems = bindings.Keys
            .ToDictionary(id => id, _ => new HashSet<string>(StringComparer.Ordinal));
        Dictionary<Guid, Guid> equipment = [];
        Dictionary<(Guid Connection, int Address), Guid> routes = [];
        foreach ((Guid bindingId, ConsistAddressBinding binding) in bindings)
        {
            SoftwareConsistDefinition definition = binding.Definition;
            HashSet<string> bindingProblems = problems[bindingId];
            // Restored consists skip these shape and roster checks. They still take part in the
            // equipment and route conflict checks below.
            if (!restored.Contains(bindingId))
            {
                if (definition.TrainId == Guid.Empty)
                {
                    bindingProblems.Add("stationary_consist_train_unbound");
                }
                // An empty unit list is reported only when the roster row for this id also had no
                // members.
                if (definition.PowerUnits.IsEmpty &&
                    staticCounts.GetValueOrDefault(bindingId) == 0)
                {
                    bindingProblems.Add("stationary_consist_units_empty");
                }
                // Units at positions 0, 1, 1 give 2 distinct positions against 3 units, so the
                // consist is flagged.
                int positions = definition.PowerUnits
                    .Select(unit => unit.Position)
                    .Distinct()
                    .Count();
                if (positions != definition.PowerUnits.Length)
                {
                    bindingProblems.Add("stationary_consist_position_ambiguous");
                }
            }
            foreach (ConsistPowerUnit unit in definition.PowerUnits)
            {
                // Runs for every unit, restored or not, so one locomotive used by two consists
                // flags both of them.
                AddConflict(equipment, unit.LocoId, bindingId,
                    "stationary_consist_equipment_reused", problems);
                if (!restored.Contains(bindingId))
                {
                    if (!inventory.TryGetValue(unit.LocoId, out RuntimeRollingStock? rolling))
                    {
                        bindingProblems.Add("stationary_consist_unit_missing_from_roster");
                    }
                    else if (!unit.WithoutConnection)
                    {
                        if (rolling.DecoderResolution ==
                            RosterDecoderResolution.AmbiguousLearned)
                        {
                            bindingProblems.Add("stationary_consist_decoder_ambiguous");
                        }
                        if (rolling.DccAddress != unit.RealDccAddress)
                        {
                            bindingProblems.Add("stationary_consist_decoder_mismatch");
                        }
                    }
                }
                if (unit.WithoutConnection)
                {
                    continue;
                }
                // A unit with no connection of its own uses the consist's output connection.
                Guid connectionId = unit.ConnectionId == Guid.Empty
                    ? definition.OutputConnectionId
                    : unit.ConnectionId;
                // A route is a connection plus a decoder address. It is claimed only when both are
                // set.
                if (connectionId != Guid.Empty && unit.RealDccAddress > 0)
                {
                    AddConflict(routes, (connectionId, unit.RealDccAddress),
                        bindingId, "stationary_consist_decoder_route_reused",
                        problems);
                }
                if (restored.Contains(bindingId))
                {
                    continue;
                }
                // An unresolved output also carries the reason from the default-output lookup,
                // when one was given.
                if (connectionId == Guid.Empty)
                {
                    bindingProblems.Add("stationary_consist_output_unresolved");
                    if (output.Reason is not null)
                    {
                        bindingProblems.Add(output.Reason);
                    }
                    continue;
                }
                LocomotiveConnection? connection = catalog.Find(connectionId);
                // The else-if chain reports only the first capability that fails for each unit.
                if (connection is null ||
                    !connection.OutputEnabled ||
                    !connection.Capability.ProtocolCanControl)
                {
                    bindingProblems.Add("stationary_consist_output_invalid");
                }
                else if (!connection.Capability.LocomotiveControlImplemented)
                {
                    bindingProblems.Add("locomotive_driver_not_implemented");
                }
                else if (!connection.Capability.AcceptsDecoder(unit.RealDccAddress))
                {
                    bindingProblems.Add("stationary_consist_decoder_address_invalid");
                }
            }
        }
        // Problems are sorted with ordinal ordering, so the list order does not depend on hash-set
        // order.
        ImmutableDictionary<Guid, NativeWorldConsist> consists = bindings
            .ToImmutableDictionary(pair => pair.Key, pair => new NativeWorldConsist(
            pair.Value,
            restored.Contains(pair.Key),
            [.. problems[pair.Key].Order(StringComparer.Ordinal)]));
        return (registry, consists);
    }

    /// <summary>
    /// Applied only to roster consists being newly registered. An empty rolling stock id, or a
    /// position outside 0 to 4095, throws.
    /// </summary>
    private static void ValidateStaticShape(RuntimePackageConsist source)
    {
        foreach (RuntimeConsistMember member in source.Members)
        {
            if (member.RollingStockId == Guid.Empty || member.Position is < 0 or > 4095)
            {
                throw Invalid("stationary_static_member_invalid");
            }
        }
    }

    private static void AddConflict<TKey>(Dictionary<TKey, Guid> index,
        TKey key,
        Guid owner,
        string reason,
        Dictionary<Guid, HashSet<string>> problems)
    {
        // The first owner of a key is stored. Each later owner adds the reason to itself and to
        // that first owner, which keeps ownership of the key. A consist that claims the same key
        // twice is its own previous owner and flags only itself.
        if (!index.TryGetValue(key, out Guid previous))
        {
            index.Add(key, owner);
            return;
        }
        problems[previous].Add(reason);
        problems[owner].Add(reason);
    }
}

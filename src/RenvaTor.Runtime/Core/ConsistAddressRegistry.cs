/*
 * Hands out virtual DCC addresses from a fixed range to registered software consists, and maps
 * between virtual addresses, trains and real decoder addresses. Every method that reads or writes
 * the maps takes the lock on gate. Register makes sure an assigned virtual address never matches a
 * known real decoder address, and that a consist's real decoder is never an active virtual address
 * of another consist. SetKnownRealDecoderAddresses adds external real addresses. The lookup
 * methods only return bindings whose address is still in range, owned and not a real decoder.
 */
namespace RenvaTor.Runtime.Core;

using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Immutable;
using System.Linq;

/// <summary>
/// Pool figures: Count is the size of the inclusive range, and BoundCount is how many virtual
/// addresses are currently owned.
/// </summary>
sealed record ConsistAddressPoolSnapshot(
    int FirstAddress,
    int LastAddress,
    int Count,
    int BoundCount);

/// <summary>
/// Exactly one of Binding or Reason is set; Refuse produces the Reason-only form.
/// </summary>
sealed record ConsistAddressRegistrationResult(
    ConsistAddressBinding? Binding,
    string? Reason)
{
    internal bool Success => Binding is not null && Reason is null;
}

/// <summary>
/// Provides in-memory consist address coordination.
/// </summary>
/// <remarks>
/// This type is intended for use within a single application instance. It is not safe to share instances across multiple processes or machines.
/// </remarks>
sealed class ConsistAddressRegistry
{
    /// <summary>
    /// Caps both the number of registered consists and the number of power units in one definition.
    /// </summary>
    const int MaximumConsists = 4096;
    /// <summary>
    /// Caps how many items SetKnownRealDecoderAddresses will enumerate before throwing.
    /// </summary>
    const int MaximumAddressInputs = 1_048_576;
    /// <summary>
    /// Built from an empty 9800..9899 registry, so it reports Count 100 and BoundCount 0.
    /// </summary>
    internal static ConsistAddressPoolSnapshot DefaultPool { get; } =
        new ConsistAddressRegistry(9800, 9899).SnapshotPool();

    readonly int firstAddress;
    readonly int lastAddress;
    readonly object gate = new();
    readonly Dictionary<Guid, ConsistAddressBinding> consists = new();
    /// <summary>
    /// Virtual address to owning consist id; consists treated as passive never get an entry.
    /// </summary>
    readonly Dictionary<int, Guid> addressOwners = new();
    readonly Dictionary<Guid, Guid> trainOwners = new();
    /// <summary>
    /// Real decoder addresses that virtual addresses must avoid; it is replaced with a new set
    /// rather than edited, except by Clear.
    /// </summary>
    HashSet<int> knownRealDecoders = new();

    internal ConsistAddressRegistry(int firstAddress = 9800, int lastAddress = 9899)
    {
        // Both ends must be within 1..10239 and in order; for example, (9899, 9800) throws.
        if (firstAddress is < 1 or > 10239 || lastAddress is < 1 or > 10239 || firstAddress > lastAddress)
            throw new InvalidDataException("virtual_address_range_invalid");

        this.firstAddress = firstAddress;
        this.lastAddress = lastAddress;
    }

    internal ConsistAddressRegistrationResult Register(SoftwareConsistDefinition requested)
    {
        if (requested is null || requested.ConsistId == Guid.Empty)
            return Refuse("consist_id_missing");
        if (requested.PowerUnits.IsDefault
            || requested.PowerUnits.Length > MaximumConsists
            || requested.PowerUnits.Any(unit => unit is null))
            return Refuse("consist_units_invalid");
        // Zero is allowed here and means the unit has no real decoder; later steps only use
        // positive addresses.
        if (requested.PowerUnits.Any(unit =>
            unit.RealDccAddress is < 0 or > 10239))
            return Refuse("consist_decoder_address_invalid");

        lock (gate)
        {
            if (consists.Count >= MaximumConsists
                && !consists.ContainsKey(requested.ConsistId))
                return Refuse("consist_registration_limit");

            // Work on a copy so that a refused request leaves knownRealDecoders unchanged.
            HashSet<int> real = new(knownRealDecoders);
            foreach (ConsistAddressBinding existing in consists.Values
                .Where(binding => binding.Definition.ConsistId != requested.ConsistId))
            {
                foreach (ConsistPowerUnit unit in existing.Definition.PowerUnits
                    .Where(unit => unit.RealDccAddress > 0))
                    real.Add(unit.RealDccAddress);
            }
            // The requested units' own real addresses join the set first, so CanUse cannot pick
            // one of them as the virtual address.
            foreach (ConsistPowerUnit unit in requested.PowerUnits
                .Where(unit => unit.RealDccAddress > 0))
            {
                real.Add(unit.RealDccAddress);
                if (addressOwners.TryGetValue(unit.RealDccAddress, out Guid realOwner)
                    && realOwner != requested.ConsistId)
                    return Refuse("real_decoder_conflicts_with_active_virtual_address");
            }

            bool CanUse(int address) =>
                address >= firstAddress && address <= lastAddress
                && !real.Contains(address)
                && (!addressOwners.TryGetValue(address, out Guid owner)
                    || owner == requested.ConsistId);

            consists.TryGetValue(requested.ConsistId, out ConsistAddressBinding? existingBinding);
            // A consist whose drivability check returns a refusal gets address 0 and no
            // addressOwners entry.
            bool passiveExternal = TrainDrivability.Refusal(requested) is not null;

            // A driving consist that still owns the lease keeps its number; anything
            // else is tried at the proposal, then first-fit. Passive external units
            // own no virtual address.
            int assigned = passiveExternal ? 0 : existingBinding is not null
                && CanUse(existingBinding.Definition.VirtualAddress)
                ? existingBinding.Definition.VirtualAddress : -1;
            if (assigned < 0 && CanUse(requested.VirtualAddress))
                assigned = requested.VirtualAddress;
            // First-fit scan; the loop condition stops at the first usable address, so with 9800
            // taken and 9801 free, 9801 is chosen.
            for (int address = firstAddress;
                assigned < 0 && address <= lastAddress;
                address++)
            {
                if (CanUse(address)) assigned = address;
            }
            if (assigned < 0)
                return Refuse("virtual_address_pool_exhausted");

            if (requested.TrainId != Guid.Empty
                && trainOwners.TryGetValue(requested.TrainId, out Guid trainOwner)
                && trainOwner != requested.ConsistId)
                return Refuse("train_already_registered");

            // Each registration, including re-registration, gets a new binding id.
            ConsistAddressBinding binding = new(Guid.NewGuid(),
                requested with { VirtualAddress = assigned });

            // Drops the consist's old address and train entries first, so the Add calls below
            // cannot hit duplicate keys left by its previous binding.
            Remove(requested.ConsistId);
            consists.Add(requested.ConsistId, binding);
            if (!passiveExternal) addressOwners.Add(assigned, requested.ConsistId);
            if (requested.TrainId != Guid.Empty)
                trainOwners.Add(requested.TrainId, requested.ConsistId);
            // Real addresses stay remembered even after their consist is unregistered.
            knownRealDecoders = real;
            return new ConsistAddressRegistrationResult(binding, null);
        }
    }

    /// <summary>
    /// Replaces the known set with the given positive addresses plus every registered unit's real
    /// address; zero and negative inputs are skipped.
    /// </summary>
    internal void SetKnownRealDecoderAddresses(IEnumerable<int> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        HashSet<int> safe = [];
        int seen = 0;
        foreach (int address in addresses)
        {
            if (++seen > MaximumAddressInputs)
                throw new InvalidDataException("known_decoder_address_limit");
            if (address > 10239)
                throw new InvalidDataException("known_decoder_address_invalid");
            if (address > 0) safe.Add(address);
        }

        lock (gate)
        {
            // Existing bindings are not re-checked; one whose virtual address falls into the new
            // set stays registered but fails IsRoutable and ValidateAddressBinding.
            foreach (ConsistAddressBinding binding in consists.Values)
            {
                foreach (ConsistPowerUnit unit in binding.Definition.PowerUnits
                    .Where(unit => unit.RealDccAddress > 0))
                    safe.Add(unit.RealDccAddress);
            }
            knownRealDecoders = safe;
        }
    }

    /// <summary>
    /// Returns null when the binding is valid, otherwise the reason from the first failing check in
    /// this order.
    /// </summary>
    internal string? ValidateAddressBinding(int address, Guid consistId)
    {
        lock (gate)
        {
            if (address < firstAddress || address > lastAddress)
                return "virtual_address_out_of_range";
            if (knownRealDecoders.Contains(address))
                return "virtual_address_conflicts_with_real_decoder";
            if (!addressOwners.TryGetValue(address, out Guid owner))
                return "virtual_address_not_registered";
            return owner == consistId ? null : "virtual_address_consist_mismatch";
        }
    }

    /// <summary>
    /// Positive means a leased virtual address; passive consists hold 0.
    /// </summary>
    internal static bool IsLease(int virtualAddress) => virtualAddress > 0;

    internal ConsistAddressBinding? FindByVirtualAddress(int address)
    {
        // IsRoutable has confirmed the addressOwners key, and every owner id has a consists entry,
        // so neither indexer throws.
        lock (gate)
            return !IsRoutable(address) ? null : consists[addressOwners[address]];
    }

    internal ConsistAddressBinding? FindByTrainId(Guid trainId)
    {
        lock (gate)
            return trainId != Guid.Empty
                && trainOwners.TryGetValue(trainId, out Guid consistId)
                    ? consists[consistId] : null;
    }

    /// <summary>
    /// Finds the one consist whose units include this real decoder and returns its virtual address;
    /// a match in two consists is reported as ambiguous instead of picking one.
    /// </summary>
    internal ConsistDecoderResolution ResolveRealDecoderAddress(int realDccAddress)
    {
        if (realDccAddress is < 1 or > 10239)
            return new ConsistDecoderResolution(null, "real_decoder_address_invalid");

        lock (gate)
        {
            ConsistAddressBinding? match = null;
            foreach (ConsistAddressBinding binding in consists.Values)
            {
                if (!binding.Definition.PowerUnits.Any(unit =>
                    unit.RealDccAddress == realDccAddress))
                    continue;
                if (match is not null)
                    return new ConsistDecoderResolution(
                        null, "real_decoder_assignment_ambiguous");
                match = binding;
            }

            return match is null
                ? new ConsistDecoderResolution(
                    null, "consist_not_registered_for_decoder")
                : IsRoutable(match.Definition.VirtualAddress)
                    ? new ConsistDecoderResolution(
                        match.Definition.VirtualAddress, null)
                    : new ConsistDecoderResolution(
                        null, "registered_consist_virtual_address_invalid");
        }
    }

    internal ImmutableArray<ConsistAddressBinding> Snapshot()
    {
        lock (gate)
            return consists.Values
                .OrderBy(binding => binding.Definition.ConsistId)
                .ToImmutableArray();
    }

    internal ConsistAddressPoolSnapshot SnapshotPool()
    {
        lock (gate)
        {
            // Inclusive range, so 9800..9899 gives 100.
            int capacity = checked(lastAddress - firstAddress + 1);
            return new(firstAddress, lastAddress, capacity, addressOwners.Count);
        }
    }

    internal void Unregister(Guid consistId)
    {
        lock (gate) Remove(consistId);
    }

    internal void Clear()
    {
        lock (gate)
        {
            consists.Clear();
            addressOwners.Clear();
            trainOwners.Clear();
            knownRealDecoders.Clear();
        }
    }

    /// <summary>
    /// Passive consists (address 0) are never routable, because 0 is below any valid firstAddress.
    /// </summary>
    bool IsRoutable(int address) =>
        address >= firstAddress && address <= lastAddress
        && addressOwners.ContainsKey(address)
        && !knownRealDecoders.Contains(address);

    void Remove(Guid consistId)
    {
        if (!consists.Remove(consistId, out ConsistAddressBinding? binding))
            return;
        // The address entry is removed only if it still belongs to this consist.
        if (addressOwners.TryGetValue(binding.Definition.VirtualAddress, out Guid owner)
            && owner == consistId)
            addressOwners.Remove(binding.Definition.VirtualAddress);
        if (binding.Definition.TrainId != Guid.Empty)
            trainOwners.Remove(binding.Definition.TrainId);
    }

    static ConsistAddressRegistrationResult Refuse(string reason) =>
        new(null, reason);
}

/// <summary>
/// Exactly one of VirtualAddress or Reason is set by ResolveRealDecoderAddress.
/// </summary>
sealed record ConsistDecoderResolution(int? VirtualAddress, string? Reason)
{
    internal bool Success => VirtualAddress.HasValue && Reason is null;
}

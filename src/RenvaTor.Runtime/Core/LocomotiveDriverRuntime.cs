using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

// Hardware configuration contains connection capabilities. Loco Control decides which configured
// native control provider owns a locomotive actuator. One explicitly primary connection selects
// the layout-wide actuator; JMRI remains an adapter and never becomes a hardware authority.
internal sealed record LocomotiveDriverCapability(string DriverType, LocomotiveDriverKind Kind,
    bool LocomotiveControlImplemented)
{
    internal bool ProtocolCanControl => Kind is not LocomotiveDriverKind.NoLocomotives;
    /// <summary>
    /// Interoperability kinds are left out here, so a JMRI or WiThrottle connection is never picked
    /// as the layout default, even when enabled.
    /// </summary>
    internal bool CanBeDefault => Kind is LocomotiveDriverKind.Native or LocomotiveDriverKind.Simulator;
    /// <summary>
    /// The `is` pattern binds tighter than `&amp;&amp;`, so this reads as (Native or Simulator) and
    /// implemented; the same holds for the property below.
    /// </summary>
    internal bool NativeOutputAvailable => Kind is LocomotiveDriverKind.Native or LocomotiveDriverKind.Simulator
        && LocomotiveControlImplemented;
    internal bool LocomotiveOutputAvailable => Kind is LocomotiveDriverKind.Native
        or LocomotiveDriverKind.Simulator or LocomotiveDriverKind.Interoperability
        && LocomotiveControlImplemented;
    internal bool ThrottleInputImplemented { get; init; }
    // Complete selected runtime, not merely a declared method.
    internal bool ThrottleInputAvailable => ThrottleInputImplemented;
    internal bool AcceptsDecoder(int address) => LocomotiveOutputAvailable && LocoNetSlotReceiver.IsLocoAddress(address);

    internal static LocomotiveDriverCapability ForDriver(string driver)
    {
        string name = HardwareDriverCodes.Normalize(driver);
        LocomotiveDriverKind kind = name switch
        {
            "Z21" or "NCE" or "ESU" or "LCC" or "LOCONET" or "EASYDCC" or "DCC_EX"
                or "XPRESSNET" or "SELECTRIX" or "MAERKLIN" or "CBUS" or "BIDIB"
                => LocomotiveDriverKind.Native,
            "JMRI" or "WITHROTTLE" => LocomotiveDriverKind.Interoperability,
            "SIMULATOR" => LocomotiveDriverKind.Simulator,
            _ => LocomotiveDriverKind.NoLocomotives
        };
        // Kind comes only from the name, so a Native driver can still report false here when no
        // runtime declares locomotive operation.
        bool implemented = HardwareDriverRuntimes.Declares(name, HardwareDriverOperation.Locomotives);
        return new LocomotiveDriverCapability(name, kind, implemented)
        {
            ThrottleInputImplemented = HardwareDriverRuntimes.Declares(name, HardwareDriverOperation.CabInput)
                || HardwareDriverRuntimes.IsHostedListener(name)
        };
    }
}

internal sealed record LocomotiveConnection(Guid Id, bool OutputEnabled, bool Primary,
    LocomotiveDriverCapability Capability);

// Immutable admitted snapshot of the single layout's hardware configuration. The layout parameter
// still names the effective read scope, so a future second hardware authority must change the
// projected row rather than this lookup contract.
internal sealed class LocomotiveConnectionCatalog
{
    private readonly ImmutableDictionary<Guid, LocomotiveConnection> connections;

    private LocomotiveConnectionCatalog(ImmutableDictionary<Guid, LocomotiveConnection> connections)
    {
        this.connections = connections;
    }
    internal LocomotiveConnection? Find(Guid id) => connections.GetValueOrDefault(id);

    internal static LocomotiveConnectionCatalog Build(HardwareConfigurationSnapshot configuration, Guid layout)
    {
        // Null means incompatible host accounting, not an authorized empty catalog.
        if (configuration is null || configuration.Connections is null)
            throw new InvalidDataException("hardware_configuration_scope_invalid");
        // Domain projection, not host observation or availability. Every locomotive resolver in a
        // layout therefore observes the same immutable candidate set until a new config is admitted.
        var plan = HardwareConnectionPlan.Build(configuration, layout);
        // Only the first issue is reported; any issue rejects the whole catalog.
        if (plan.Issues.Count > 0)
            throw new InvalidDataException(plan.Issues[0].Reason);
        // ToImmutableDictionary throws on a duplicate Id, so the plan must yield unique connection
        // ids.
        return new(plan.Connections.ToImmutableDictionary(row => row.Id,
            row => new LocomotiveConnection(row.Id,
                row.Configuration.CanLocoControl,
                row.Configuration.IsPrimary,
                LocomotiveDriverCapability.ForDriver(row.Endpoint.Protocol))));
    }

    internal static LocomotiveOutputSelection ResolveDefaultOutput(HardwareConfigurationSnapshot configuration,
        Guid layout)
    {
        var catalog = Build(configuration, layout);
        var eligible = catalog.connections.Values.Where(row => row.OutputEnabled
            && row.Capability.CanBeDefault).ToArray();
        // An explicit primary outranks other eligible rows: with eligible A (primary) and B, A
        // wins; with A and B and no primary, the result is ambiguous.
        var primaries = eligible.Where(row => row.Primary).ToArray();
        if (primaries.Length > 1) return new(null, "multiple_primary_loco_connections");
        var selected = primaries.Length == 1 ? primaries[0] : eligible.Length == 1 ? eligible[0] : null;
        if (selected is not null)
        {
            // An unimplemented driver still returns its id alongside the reason, so Success stays
            // false while callers can see which connection owns output.
            return new(selected.Id,
                selected.Capability.LocomotiveControlImplemented ? null : "locomotive_driver_not_implemented");
        }
        if (eligible.Length > 0) return new(null, "loco_connection_ambiguous");
        // Separates "only adapter connections are enabled" from "nothing enabled at all".
        return new(null, catalog.connections.Values.Any(row => row.OutputEnabled
            && row.Capability.Kind is LocomotiveDriverKind.Interoperability)
                ? "no_native_loco_control_connection" : "no_loco_control_connection");
    }
}

internal sealed record LocomotiveOutputSelection(Guid? ConnectionId, string? Reason)
{
    /// <summary>
    /// Both parts are required, because a selection can carry an id together with a refusal reason.
    /// </summary>
    internal bool Success => ConnectionId is not null && Reason is null;
}

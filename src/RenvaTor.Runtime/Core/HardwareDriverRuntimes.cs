/*
 * Keeps a fixed table that maps each hardware driver code to a registration: how the driver is
 * admitted, an optional factory that builds its runtime from a HardwareDriverRuntimeContext, and
 * the operation flags it declares. Every query goes through Find, so the table is the single
 * source that Declares, IsImplemented, IsHostedListener and OpensConnectionRuntime read. Callers
 * build a driver with Registration.Build, which runs the factory on the context they pass in. The
 * table is filled once during static initialization and is exposed only as a read-only dictionary.
 */
namespace RenvaTor.Runtime.Core;

internal static class HardwareDriverRuntimes
{
    /// <summary>
    /// Flag set shared by the LOCONET entry. Z21, XPRESSNET, ESU, JMRI and MAERKLIN spell out the
    /// same six flags inline, while NCE, DCC_EX and SIMULATOR leave out CabInput.
    /// </summary>
    private const HardwareDriverOperation CommandStation =
        HardwareDriverOperation.TrackPower |
        HardwareDriverOperation.Locomotives |
        HardwareDriverOperation.Turnouts |
        HardwareDriverOperation.SignalOutput |
        HardwareDriverOperation.CabInput |
        HardwareDriverOperation.StatusRequest;
    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, so "loconet" matches no entry.
    /// Each key is repeated as the DriverCode of its registration.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Registration> Table =
        new Dictionary<string, Registration>(StringComparer.Ordinal)
        {
            ["LOCONET"] = new(
                "LOCONET",
                Admission.ConnectionRuntime,
                context => LocoNet(context, LocoNetConnectionRole.CommandStation),
                CommandStation),
            ["LOCONET_BDL"] = new(
                "LOCONET_BDL",
                Admission.ConnectionRuntime,
                context => LocoNet(context, LocoNetConnectionRole.FeedbackOnly),
                HardwareDriverOperation.StatusRequest),
            ["WITHROTTLE"] = new("WITHROTTLE", Admission.HostedListener, null),
            ["HSI88"] = new(
                "HSI88",
                Admission.ConnectionRuntime,
                context => new Hsi88FeedbackRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.StatusRequest),
            ["NCE"] = new(
                "NCE",
                Admission.ConnectionRuntime,
                context => new NceDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.StatusRequest),
            ["DCC_EX"] = new(
                "DCC_EX",
                Admission.ConnectionRuntime,
                context => new DccExDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.StatusRequest),
            ["Z21"] = new(
                "Z21",
                Admission.ConnectionRuntime,
                context => new Z21DriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.CabInput |
                HardwareDriverOperation.StatusRequest),
            ["XPRESSNET"] = new(
                "XPRESSNET",
                Admission.ConnectionRuntime,
                context => new XpressNetDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.CabInput |
                HardwareDriverOperation.StatusRequest),
            ["ESU"] = new(
                "ESU",
                Admission.ConnectionRuntime,
                context => new EcosDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.CabInput |
                HardwareDriverOperation.StatusRequest),
            ["JMRI"] = new(
                "JMRI",
                Admission.ConnectionRuntime,
                context => new JmriDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.CabInput |
                HardwareDriverOperation.StatusRequest),
            ["MAERKLIN"] = new(
                "MAERKLIN",
                Admission.ConnectionRuntime,
                context => new MarklinDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.CabInput |
                HardwareDriverOperation.StatusRequest),
            ["SIMULATOR"] = new(
                "SIMULATOR",
                Admission.ConnectionRuntime,
                context => new SimulatorDriverRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Authority,
                    context.Endpoint,
                    context.Clock,
                    context.Observations,
                    false),
                HardwareDriverOperation.TrackPower |
                HardwareDriverOperation.Locomotives |
                HardwareDriverOperation.Turnouts |
                HardwareDriverOperation.SignalOutput |
                HardwareDriverOperation.StatusRequest),
            ["MQTT"] = new(
                "MQTT",
                Admission.ConnectionRuntime,
                context => new MqttFeedbackRuntime(
                    context.ConnectionId,
                    context.Transport,
                    context.Feedback,
                    context.Clock,
                    context.Observations)),
        };
    /// <summary>
    /// Returns null for an unknown code rather than throwing. The predicates below rely on that
    /// null.
    /// </summary>
    internal static Registration? Find(string driverCode) =>
        Table.GetValueOrDefault(driverCode);
    /// <summary>
    /// True only when every flag in the requested operation is declared. For example, asking NCE
    /// for TrackPower|CabInput gives (Declared &amp; operation) == TrackPower, which differs from
    /// the request, so the result is false.
    /// </summary>
    internal static bool Declares(
        string driverCode,
        HardwareDriverOperation operation)
    {
        // Without this guard, (Declared & None) == None would hold for every registered code,
        // including MQTT and WITHROTTLE, which declare nothing.
        if (operation == HardwareDriverOperation.None)
        {
            return false;
        }

        // An unknown code yields null and therefore false, never an exception from the flag test.
        Registration? registration = Find(driverCode);
        return registration is not null &&
               (registration.Declared & operation) == operation;
    }
    /// <summary>
    /// Tests only whether the code is in the table. WITHROTTLE counts as implemented even though
    /// its factory is null and Build would throw for it.
    /// </summary>
    internal static bool IsImplemented(string driverCode) =>
        Table.ContainsKey(driverCode);
    /// <summary>
    /// For an unknown code, Find gives null and null never equals an enum value, so the result is
    /// false. The same holds for OpensConnectionRuntime.
    /// </summary>
    internal static bool IsHostedListener(string driverCode) =>
        Find(driverCode)?.Admission == Admission.HostedListener;
    internal static bool OpensConnectionRuntime(string driverCode) =>
        Find(driverCode)?.Admission == Admission.ConnectionRuntime;
    /// <summary>
    /// Shared factory for LOCONET and LOCONET_BDL, which differ only in role. Unlike the other
    /// factories, it passes Endpoint.Turnouts instead of the whole Endpoint and takes the role in
    /// place of the endpoint argument.
    /// </summary>
    private static IHardwareDriverRuntime LocoNet(
        HardwareDriverRuntimeContext context,
        LocoNetConnectionRole role) =>
        new LocoNetConnectionRuntime(
            context.ConnectionId,
            context.Transport,
            context.Feedback,
            context.Authority,
            role,
            context.Clock,
            context.Observations,
            context.Endpoint.Turnouts);
    /// <summary>
    /// Says how a driver code is brought up. In the table, ConnectionRuntime entries carry a
    /// factory, and the single HostedListener entry, WITHROTTLE, has none.
    /// </summary>
    internal enum Admission
    {
        ConnectionRuntime,
        HostedListener,
    }
    /// <summary>
    /// Declared defaults to None, so an entry that omits it, such as MQTT or WITHROTTLE, makes
    /// Declares false for every operation.
    /// </summary>
    internal sealed record Registration(
        string DriverCode,
        Admission Admission,
        Func<HardwareDriverRuntimeContext, IHardwareDriverRuntime>? Create,
        HardwareDriverOperation Declared = HardwareDriverOperation.None)
    {
        /// <summary>
        /// Runs the factory on the given context. The table's factories construct a new runtime on
        /// each call. When Create is null, the null-coalescing throw raises
        /// InvalidOperationException with the code "hardware_driver_not_implemented". Admission is
        /// not checked here, so callers decide beforehand whether to build.
        /// </summary>
        internal IHardwareDriverRuntime Build(
            HardwareDriverRuntimeContext context) =>
            Create?.Invoke(context) ??
            throw new InvalidOperationException(
                "hardware_driver_not_implemented");
    }
}

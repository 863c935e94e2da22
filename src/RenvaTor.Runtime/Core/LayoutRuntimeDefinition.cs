/*
 * The record holds one parsed layout definition: graph nodes, edges, hardware bindings, micro
 * nodes, blocks, diagnostics and the raw JSON data as positional members, plus many init-only
 * catalogs that default to empty or absent instances. Its methods derive runtime structures from
 * that data. ContactAddresses and OccupancyBlocks both filter the sensor and block bindings, and
 * CreateOccupancy hands their results, switch detectors and detector timings to a new
 * BlockOccupancyEngine. Signal topology derivation passes the whole record to
 * SignalTopologyBindings.Build.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record LayoutRuntimeDefinition(Guid LayoutId, string Name, string OperationalStateStartupPolicy, string DeviceResetStartupPolicy, string DefaultSignalingSystemCode, IReadOnlyList<RuntimeGraphNode> Nodes, IReadOnlyList<RuntimeGraphEdge> Edges, IReadOnlyList<RuntimeHardwareBinding> HardwareBindings, IReadOnlyList<RuntimeMicroNode> MicroNodes, IReadOnlyList<BlockOccupancyDefinition> Blocks, IReadOnlyList<string> Diagnostics, JsonElement Data)
{
    /// <summary>
    /// The largest layout definition document read, the bound LayoutRuntimeDefinitionReader parses
    /// the graph under (16 MiB).
    /// </summary>
    internal const int MaximumBytes = RuntimeDefinitionJson.MaximumBytes;
    /// <summary>The proportional share of a saved block length that a measured length may differ by.</summary>
    internal const double LengthToleranceMillimetres = 0.01;
    /// <summary>
    /// Defaulting to Empty rather than the default ImmutableArray lets callers enumerate this
    /// without it being set, since enumerating a default ImmutableArray throws.
    /// </summary>
    internal ImmutableArray<EpisodeAuthorityContext> EpisodeContexts { get; init; } = ImmutableArray<EpisodeAuthorityContext>.Empty;
    /// <summary>
    /// Has no initializer, so it is null when the creator does not set it, even though the type is
    /// non-nullable.
    /// </summary>
    internal string PrimaryEra { get; init; }
    internal LayoutRailroadDirection RailroadDirection { get; init; } = LayoutRailroadDirection.NotSet;
    internal string OperatingStyle { get; init; } = "Operations";
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "home" does not match, and the "Operations"
    /// default gives false.
    /// </summary>
    internal bool IsHomeLayout => OperatingStyle == "Home";
    internal bool SimulationOnly { get; init; }
    internal TrainStartingPositionCatalog StartingPositions { get; init; } = TrainStartingPositionCatalog.Absent;
    internal ElementRestrictionCatalog ElementRestrictions { get; init; } = ElementRestrictionCatalog.Absent;
    internal RuntimeLayoutSounds Sounds { get; init; } = RuntimeLayoutSounds.Absent;
    internal RuntimeTurnoutSetCatalog TurnoutSets { get; init; } = RuntimeTurnoutSetCatalog.Absent;
    internal IReadOnlyList<NativeSignalHeadBinding> SignalHeadBindings { get; init; } = Array.Empty<NativeSignalHeadBinding>();
    internal IReadOnlyList<SignalMastDefinition> SignalMasts { get; init; } = Array.Empty<SignalMastDefinition>();
    internal IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>> SwitchDetectors { get; init; } = ImmutableDictionary<Guid, ImmutableArray<SensorAddress>>.Empty;
    internal IReadOnlyList<SignalInterlockingDefinition> SignalInterlockingRoutes { get; init; } = Array.Empty<SignalInterlockingDefinition>();
    internal IReadOnlyList<LayoutYardRouteDefinition> YardRoutes { get; init; } = Array.Empty<LayoutYardRouteDefinition>();
    internal RuntimePlaceCatalog Places { get; init; } = RuntimePlaceCatalog.Absent;
    internal SignalingCatalog SignalingSystems { get; init; } = SignalingCatalog.Empty;
    /// <summary>
    /// The default is built once at construction from LayoutId; a later with-expression that
    /// changes LayoutId keeps this default's original id unless PanelDocument is also set.
    /// </summary>
    internal RuntimePanelDocument PanelDocument { get; init; } = RuntimePanelDocument.Absent(LayoutId);
    internal DetectorTimingTable DetectorTimings { get; init; } = DetectorTimingTable.Defaults;
    internal TrackSpeed TrackSpeedBook { get; init; }
    internal CustomSignalRuleBundle CustomSignalRules { get; init; } = CustomSignalRuleBundle.Empty;
    internal TurnoutControlCatalog TurnoutControls { get; init; } = TurnoutControlCatalog.Absent;
    /// <summary>
    /// Like PanelDocument, this default snapshot takes the LayoutId current at construction, with
    /// no connections and false.
    /// </summary>
    internal HardwareConfigurationSnapshot HardwareConfiguration { get; init; } = HardwareConfigurationJson.Snapshot(LayoutId, Array.Empty<HardwareConnectionConfiguration>(), false);
    internal RuntimeRosterDefinition Roster { get; init; } = RuntimeRosterDefinition.Absent;
    internal RawMovableDeviceCatalog RawMovableDevices { get; init; } = RawMovableDeviceCatalog.Absent;
    /// <summary>
    /// Required members must be set in every object initializer; OccupancyBlocks reads
    /// Automation.Flagmen.
    /// </summary>
    internal required AutomationDefinitions Automation { get; init; }
    internal required AutomationSourceDocuments AutomationSource { get; init; }
    internal NativeAutomationRuleCatalog AutomationRules { get; init; } = NativeAutomationRuleCatalog.Absent;
    internal NativeAutomationTableCatalog AutomationTables { get; init; } = NativeAutomationTableCatalog.Absent;
    internal NativeAccumulatorCatalog Accumulators { get; init; } = NativeAccumulatorCatalog.Absent;
    internal AuthoredScheduleCatalog AuthoredSchedules { get; init; } = AuthoredScheduleCatalog.Absent;
    internal RuntimeStaticCalibrationCatalog StaticCalibrations { get; init; } = RuntimeStaticCalibrationCatalog.Absent;
    internal bool PhysicalRailroad { get; init; }
    internal ImmutableArray<NativeLocomotiveSpeedLibrary> NativeSpeedProfiles { get; init; } = ImmutableArray<NativeLocomotiveSpeedLibrary>.Empty;
    internal OrganizationBlockStopGeometryCatalog BlockStopGeometry { get; init; }
    internal OrganizationIndustrySpotCatalog IndustrySpots { get; init; }
    internal OrganizationHardwareStateCompatibility HardwareStateCompatibility { get; init; }
    internal OperatingTerritoryCatalog OperatingTerritories { get; init; }

    /// <summary>
    /// A null limits value and the default token are passed unchanged to Build.
    /// </summary>
    internal MountedSignalTopology DeriveSignalTopology(SignalDerivationLimits? limits = null, CancellationToken cancellationToken = default) => SignalTopologyBindings.Build(this, limits, cancellationToken);

    /// <summary>
    /// Keeps only bindings that target a sensor or a block and groups them by TargetId, removing
    /// repeated detector addresses within a target. For example, two bindings on one block that
    /// give the same address yield a one-element array. A target with no such binding has no key.
    /// </summary>
    internal ImmutableDictionary<Guid, ImmutableArray<SensorAddress>> ContactAddresses() => HardwareBindings
        .Where(binding => binding.Target is RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block)
        .GroupBy(binding => binding.TargetId)
        .ToImmutableDictionary(group => group.Key, group => group.Select(binding => binding.DetectorAddress()).Distinct().ToImmutableArray());

    /// <summary>
    /// The occupancy blocks and contact addresses are rebuilt on every call, so each engine gets
    /// fresh collections.
    /// </summary>
    internal BlockOccupancyEngine CreateOccupancy(SensorFeedbackStore feedback, DateTimeOffset createdAt, long lastCompletedTick = 0) =>
        new(LayoutId, OccupancyBlocks(), feedback, createdAt, lastCompletedTick, SwitchDetectors, DetectorTimings, ContactAddresses());

    internal IReadOnlyList<BlockOccupancyDefinition> OccupancyBlocks()
    {
        // Uses the same sensor-or-block filter as ContactAddresses; a lookup returns an empty
        // sequence for a block with no detector rather than throwing.
        var detectors = HardwareBindings.Where(binding => binding.Target is RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block)
            .ToLookup(binding => binding.TargetId);
        // When flagman rows share an Id, only the first is kept, which avoids the duplicate-key
        // exception that ToDictionary would otherwise raise.
        var flagmen = Automation.Flagmen.GroupBy(row => row.Id).ToDictionary(group => group.Key, group => group.First());
        var blocks = new List<BlockOccupancyDefinition>();
        // Blocks keep their definition order, and each gets its trigger inputs resolved against
        // the automation rules, flagmen and detectors.
        blocks.AddRange(Blocks.Select(block => block.WithTriggerInputs(AutomationRules, flagmen, detectors)));
        // The spread copies the list into a new collection, so callers never receive the working
        // list.
        return [.. blocks];
    }
}

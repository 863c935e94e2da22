/*
 * Holds the durable dispatch inputs for one layout as a record that System.Text.Json reads and
 * writes. Every type here rejects unknown JSON members, and each constructor parameter marked
 * required must be present in the JSON.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Lightweight durable dispatch inputs/overrides for one accepted active organization schedule.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record OrganizationSimulationDispatchState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] ImmutableArray<Guid> OperatorHeldSignals) {
    /// <summary>
    /// Size limits sit beside the schema version; MaximumStateBytes works out to 262,144 bytes.
    /// </summary>
    internal const int CurrentSchemaVersion = 5, MaximumNpcProtectionGroups = 128, MaximumProtectionReferences = 4096, MaximumStateBytes = 256 * 1024;
    /// <summary>
    /// The hold and takeover lists are not required, so a document that omits one keeps its Empty
    /// initializer instead of a default ImmutableArray, which would throw when enumerated.
    /// </summary>
    public ImmutableArray<NpcSignalHold> NpcSignalHolds { get; init; } = ImmutableArray<NpcSignalHold>.Empty;
    public SimulationManualSwitchState ManualSwitches { get; init; }
    public ImmutableArray<AutomationSignalHold> AutomationSignalHolds { get; init; } = ImmutableArray<AutomationSignalHold>.Empty;
    public ImmutableArray<AutomationRouteTakeover> AutomationRouteTakeovers { get; init; } = ImmutableArray<AutomationRouteTakeover>.Empty;

    /// <summary>
    /// TakenOverByHumanId is nullable but required, so the JSON must always carry the member, even
    /// as an explicit null.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record NpcSignalHold(
        [property: JsonRequired] Guid PrincipalId,
        [property: JsonRequired] Guid AssignmentId,
        [property: JsonRequired] long AssignmentGeneration,
        [property: JsonRequired] Guid TerritoryId,
        [property: JsonRequired] long DelegationGeneration,
        [property: JsonRequired] string TerritorySourceSha256,
        [property: JsonRequired] Guid? TakenOverByHumanId,
        [property: JsonRequired] ImmutableArray<Guid> SignalNodeIds);

    /// <summary>
    /// The Disallow setting is repeated on each nested record because it applies only to the type
    /// it is placed on.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record AutomationSignalHold([property: JsonRequired] string HoldKey, [property: JsonRequired] Guid SignalNodeId);
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record AutomationRouteTakeover(
        [property: JsonRequired] Guid RouteId,
        [property: JsonRequired] Guid OriginatingRuleId,
        [property: JsonRequired] string ClaimKey,
        [property: JsonRequired] Guid TakenOverByHumanId);
}

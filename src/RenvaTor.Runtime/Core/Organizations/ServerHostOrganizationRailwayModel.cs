/*
 * Immutable records carry organization planning, cloud-save and conductor freight data. The save
 * request and acknowledgement both carry an expected remote revision, and the acknowledgement adds
 * the revision actually recorded remotely.
 */
using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed record OrganizationBlockStopPlan(
        string? Reason = null,
        OrganizationBlockStopGeometryTarget? Target = null)
    {
        /// <summary>
        /// The null-forgiving default leaves this null unless an initializer sets it.
        /// </summary>
        internal OrganizationBlockMarkerStop MarkerStop { get; init; } = default!;

        /// <summary>
        /// Starts empty rather than default, so enumerating an unset plan does not throw.
        /// </summary>
        internal ImmutableArray<OrganizationBlockListedMarker> Listed { get; init; }
            = ImmutableArray<OrganizationBlockListedMarker>.Empty;
    }

    internal sealed record OrganizationCloudSaveRequest(
        Guid Id,
        string ExpectedRemoteRevision);

    internal sealed record OrganizationCloudSaveAcknowledgement(
        Guid Id,
        Guid OrganizationId,
        Guid LayoutId,
        long StateRevision,
        string ExpectedRemoteRevision,
        string RemoteRevision);

    /// <summary>
    /// JsonRequired makes deserialization fail when any of these four is absent, so ActiveLegIndex
    /// must appear even when null.
    /// </summary>
    internal sealed record OrganizationConductorFreightState(
        [property: System.Text.Json.Serialization.JsonRequired] ImmutableArray<SimulationConductorFreightProgress> Orders,
        [property: System.Text.Json.Serialization.JsonRequired] int? ActiveLegIndex,
        [property: System.Text.Json.Serialization.JsonRequired] OrganizationSimulationTrainEngine.ConductorStopAnchor Anchor,
        [property: System.Text.Json.Serialization.JsonRequired] bool Returning)
    {
        /// <summary>
        /// These stay empty, not default, when JSON omits them.
        /// </summary>
        public ImmutableArray<NativeSimulationTrackSpan> PassengerStopFootprint { get; init; } = [];

        public ImmutableArray<Guid> PassengerStopOrder { get; init; } = [];
    }
}

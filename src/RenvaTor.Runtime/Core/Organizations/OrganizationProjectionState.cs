/*
 * Declares immutable records for imported rulebook and crew provenance, per-job hostler state and
 * the result of a saved import; JsonRequired makes System.Text.Json reject input lacking any
 * marked property.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// If any of the three keys is absent, deserialization throws a JsonException instead of leaving a
/// default value.
/// </summary>
internal sealed record OrganizationImportedRulebookProvenance(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string Status,
    [property: JsonRequired] string SourceSha256);

/// <summary>
/// Nullable members still carry JsonRequired, so each key must be present in the JSON even when its
/// value is null.
/// </summary>
internal sealed record OrganizationImportedCrewProvenance(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] bool Observed,
    [property: JsonRequired] string StateSha256,
    [property: JsonRequired] Guid? SigningInstallId,
    [property: JsonRequired] bool? LocallyAnchored,
    [property: JsonRequired] string SessionRichness,
    [property: JsonRequired] Guid? CompletedSessionId,
    [property: JsonRequired] JsonElement? Claims)
{
    /// <summary>
    /// This is outside the constructor and not required, so JSON without this key still
    /// deserializes, leaving it null.
    /// </summary>
    public string? UnavailableReason { get; init; }
}

/// <summary>
/// Equipment and Events are ImmutableArray values, so a deserialized job's lists cannot be changed
/// in place.
/// </summary>
internal sealed record OrganizationHostlerJobState(
    [property: JsonRequired] Guid HostlerJobId,
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] SimulationHostlerPlan Plan,
    [property: JsonRequired] string Stage,
    [property: JsonRequired] ImmutableArray<SimulationConductorEquipment> Equipment,
    [property: JsonRequired] Guid? LastAssignedOperatorId,
    [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] ImmutableArray<SimulationHostlerEvent> Events);

// OrganizationImportedState stands in OrganizationImportedState.cs, so the other states build without the package snapshot.

internal sealed record OrganizationImportSaved(
    long CatalogRevision,
    ImmutableArray<Guid> SpeedProfilesKeptForBraking);

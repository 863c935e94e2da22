/*
 * Declares immutable records: the persisted state of a yardmaster job, which must round-trip
 * through JSON, and the answers to a package export request and a package status poll.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// With System.Text.Json, JsonRequired makes deserialization fail when any property is absent from
/// the JSON, even nullable ones like ReadyInspectionId, though an explicit null is still accepted
/// for them.
/// </summary>
internal sealed record OrganizationYardmasterJobState(
    [property: JsonRequired] Guid YardmasterJobId, [property: JsonRequired] Guid EngineerJobId, [property: JsonRequired] Guid TrainId, [property: JsonRequired] ImmutableArray<SimulationConductorEquipment> Power, [property: JsonRequired] SimulationYardmasterPlan Plan, [property: JsonRequired] string Stage, [property: JsonRequired] Guid? LastAssignedOperatorId, [property: JsonRequired] long AssignmentGeneration, [property: JsonRequired] Guid? ReadyInspectionId, [property: JsonRequired] ImmutableArray<SimulationYardmasterEvent> Events);

/// <summary>
/// Only Answered and JobId must be supplied; every other member defaults to zero, null or false.
/// </summary>
internal sealed record PackageExportAnswer(bool Answered, Guid? JobId, int RetryAfterSeconds = 0, string? ReasonCode = null, string? OperatorMessage = null, bool ProtocolUnsupported = false, bool AccessRefused = false);

/// <summary>
/// Only Answered is required; State defaults to an empty string rather than null.
/// </summary>
internal sealed record PackageStatusAnswer(
    bool Answered,
    string State = "",
    string? Sha256 = null,
    long? SizeBytes = null,
    string? Url = null,
    string? ReasonCode = null,
    string? OperatorMessage = null,
    int RetryAfterSeconds = 0,
    bool JobGone = false,
    bool AccessRefused = false,
    bool Unreadable = false);

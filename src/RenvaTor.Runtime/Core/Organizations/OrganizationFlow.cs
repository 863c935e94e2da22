using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

// OrganizationDispatcherMovementProtection stands in OrganizationDispatcherMovementProtection.cs, so the job states build without dispatcher leases.

/// <summary>
/// Every property carries JsonRequired, so reading throws JsonException when any is absent;
/// LastAssignedOperatorId must still appear, though it may be null. Record equality compares Notes
/// and Events by array instance, not by items.
/// </summary>
internal sealed record OrganizationEngineerJobState(
    [property: JsonRequired] Guid JobId,
    [property: JsonRequired] Guid ScheduleId,
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] string SourceSha256,
    [property: JsonRequired] string GeometrySha256,
    [property: JsonRequired] string Briefing,
    [property: JsonRequired] string Stage,
    [property: JsonRequired] int LegCount,
    [property: JsonRequired] NativeSimulationScheduleTraversalState Movement,
    [property: JsonRequired] Guid? LastAssignedOperatorId,
    [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] bool ArrivalAcknowledged,
    [property: JsonRequired] int RemainingDelayMs,
    [property: JsonRequired] ImmutableArray<string> Notes,
    [property: JsonRequired] ImmutableArray<SimulationEngineerJobEvent> Events,
    [property: JsonRequired] string Reason);

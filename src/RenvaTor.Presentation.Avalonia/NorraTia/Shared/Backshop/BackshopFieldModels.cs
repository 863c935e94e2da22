/*
 * Immutable positional records that carry a field "today" snapshot: one response bundles work
 * items, sessions and counters with its generation time and an optional time-zone id, and a detail
 * record pairs one work item with its history entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Shared.Backshop;

public sealed record BackshopFieldTodayResponse(
    DateTime GeneratedAtUtc,
    string? OrganizationTimeZoneId,
    IReadOnlyList<BackshopFieldWorkItem> WorkItems,
    IReadOnlyList<BackshopFieldSession> Sessions,
    IReadOnlyList<BackshopFieldCounter> Counters);

/// <summary>
/// Status and MaterialReadiness are plain strings rather than enums, so the record accepts any
/// value without checking it.
/// </summary>
public sealed record BackshopFieldWorkItem(
    Guid Id,
    string PublicId,
    string Title,
    string? Description,
    string Status,
    string? ProjectName,
    string? AssetName,
    string? LocationName,
    DateTime? DueAtUtc,
    int? EffortEstimateMinutes,
    string MaterialReadiness);

public sealed record BackshopFieldWorkItemDetail(
    BackshopFieldWorkItem WorkItem,
    IReadOnlyList<BackshopFieldHistoryEntry> History);

public sealed record BackshopFieldSession(
    Guid Id,
    string PublicId,
    string Title,
    string Kind,
    string Status,
    DateTime StartsAtUtc,
    DateTime EndsAtUtc,
    string? LocationName,
    int SignupCount);

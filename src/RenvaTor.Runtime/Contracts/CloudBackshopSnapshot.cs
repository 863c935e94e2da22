/*
 * Immutable records that carry one snapshot: a day's work items, sessions and counters, plus one
 * work item's detail with its history entries and photos; positional records compare by value.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudBackshopSnapshot(
    CloudBackshopToday Today,
    CloudBackshopWorkItemDetail WorkItem);

/// <summary>
/// Timestamps here and in the other records are strings, not parsed dates, kept alongside the
/// organization's time zone identifier.
/// </summary>
public sealed record CloudBackshopToday(
    string GeneratedAtUtc,
    string OrganizationTimeZoneId,
    ImmutableArray<CloudBackshopWorkItem> WorkItems,
    ImmutableArray<CloudBackshopSession> Sessions,
    ImmutableArray<CloudBackshopCounter> Counters);

public sealed record CloudBackshopCounter(
    Guid Id,
    string ComponentKey,
    string CounterType,
    decimal Value,
    string Source,
    string LastAccruedAtUtc);

public sealed record CloudBackshopWorkItemDetail(
    CloudBackshopWorkItem WorkItem,
    ImmutableArray<CloudBackshopHistoryEntry> History);

public sealed record CloudBackshopHistoryEntry(
    Guid Id,
    int Minutes,
    string Notes,
    string EntryKind,
    string OccurredAtUtc,
    ImmutableArray<CloudBackshopPhoto> Photos);

/// <summary>
/// IsBefore and IsAfter are independent, so a photo may be before, after, both or neither;
/// ThumbnailUrl may be null.
/// </summary>
public sealed record CloudBackshopPhoto(
    Guid Id,
    string Url,
    string? ThumbnailUrl,
    string Caption,
    bool IsBefore,
    bool IsAfter);

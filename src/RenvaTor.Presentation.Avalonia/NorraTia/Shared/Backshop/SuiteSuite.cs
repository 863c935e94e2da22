/*
 * Immutable records for backshop field data: counters, history entries with their photos, a log
 * request with minutes, notes, a caption and before/after flags, and an action response that
 * reports success.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Shared.Backshop;

public sealed record BackshopFieldCounter(Guid Id, string ComponentKey, string CounterType, decimal Value, string Source, DateTime? LastAccruedAtUtc);
/// <summary>
/// Record equality compares Photos by list reference, not by the items in the list.
/// </summary>
public sealed record BackshopFieldHistoryEntry(Guid Id, int Minutes, string Notes, string EntryKind, DateTime OccurredAtUtc, IReadOnlyList<BackshopFieldPhoto> Photos);
public sealed record BackshopFieldPhoto(Guid Id, string Url, string ThumbnailUrl, string Caption, bool IsBefore, bool IsAfter);
public sealed record BackshopFieldActionResponse(bool Success, Guid? EntityId = null, string? Error = null);
public sealed record BackshopFieldLogRequest(Guid RequestId, int Minutes, string Notes, DateTime? OccurredAtUtc, string? Caption, bool IsBefore, bool IsAfter);

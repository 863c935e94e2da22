/*
 * Declares immutable data records for cloud session authority, operating session lists, readiness
 * checklist items with their per-layout roll-up, and session summaries; they hold values only.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudSessionAuthority(
    Guid SessionId,
    Guid OpsSessionId,
    Guid LayoutId,
    bool AuthorityFencePending,
    string? Error);

public sealed record CloudOperatingSessionSnapshot(
    ImmutableArray<CloudOperatingSession> Sessions);

public sealed record CloudOpsReadinessItem(
    string Key,
    string Label,
    int Tier,
    string Consequence,
    bool IsComplete,
    string Evidence,
    string ActionLabel,
    string ActionSurface,
    string? ActionHref,
    string ActionHint);

/// <summary>
/// EssentialsMet and RoleSurfacesMet are stored beside Items, not computed from each item's
/// IsComplete.
/// </summary>
public sealed record CloudOpsReadinessSnapshot(
    Guid LayoutId,
    string LayoutName,
    int SchemaVersion,
    bool SupportsOperations,
    bool EssentialsMet,
    bool RoleSurfacesMet,
    ImmutableArray<CloudOpsReadinessItem> Items);

/// <summary>
/// Richness and CanEnd default to null, so callers may omit them; a null CanEnd differs from false.
/// </summary>
public sealed record CloudOpsSessionSummary(
    Guid Id,
    string SessionName,
    string Status,
    Guid LayoutId,
    int ParticipantCount,
    string? Richness = null,
    bool? CanEnd = null);

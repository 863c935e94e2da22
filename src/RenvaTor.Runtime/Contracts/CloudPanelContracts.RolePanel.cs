/*
 * Immutable records carrying the data a role panel displays and the result of a decision on it.
 * The snapshot groups KPIs, briefing, initiatives, calendar, decision detail and board packet
 * under one role key.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudRolePanelSnapshot(
    string RoleKey,
    CloudPanelDefinition Definition,
    CloudPanelKpis Kpis,
    ImmutableArray<CloudPanelBriefItem> Briefing,
    ImmutableArray<CloudPanelInitiative> Initiatives,
    ImmutableArray<CloudPanelCalendarEvent> Calendar,
    CloudPanelDecisionDetail Decision,
    CloudPanelBoardPacket BoardPacket);

public sealed record CloudPanelBoardPacket(
    ImmutableArray<CloudPanelBoardReferral> Referrals,
    int OpenCount,
    string PendingMechanicsNote);

/// <summary>
/// Outcome of a decision on one item. Error is optional and is null when the caller leaves it out.
/// </summary>
public sealed record CloudPanelDecisionReceipt(
    Guid ItemId,
    string Tag,
    string SubjectStatus,
    bool BoardNotificationRequired,
    string RouteTo,
    string? Error = null);

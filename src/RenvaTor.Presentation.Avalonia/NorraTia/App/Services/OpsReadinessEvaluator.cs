using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// One operating-day prerequisite. Pure data. <c>ActionHref</c> is the
/// navigation route for the action, or null when there is none.
/// </summary>
public sealed record OpsReadinessItem(
    string Key,
    string Label,
    GuidanceTier Tier,
    string Consequence,
    bool IsComplete,
    string Evidence,
    string ActionLabel,
    string ActionSurface,
    string? ActionHref,
    string ActionHint);

/// <summary>
/// The operational-readiness verdict for one layout, with the individual
/// readiness items it was derived from.
/// </summary>
public sealed record OpsReadinessReport(
    Guid LayoutId,
    string LayoutName,
    bool SupportsOperations,
    bool EssentialsMet,
    bool RoleSurfacesMet,
    IReadOnlyList<OpsReadinessItem> Items);

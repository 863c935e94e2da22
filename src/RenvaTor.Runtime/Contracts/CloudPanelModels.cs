using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One row of a cloud panel state-map entry: an identifier and its state string.
/// </summary>
public sealed record CloudOpsStateEntry(Guid Id, string Value);

/// <summary>
/// One row of a cloud panel block-map entry: an identifier and whether the block is occupied.
/// </summary>
public sealed record CloudOpsBlockEntry(Guid Id, bool IsOccupied);

/// <summary>
/// One kind of cloud panel's declarative layout JSON, keyed by role.
/// </summary>
public sealed record CloudPanelDefinition(string RoleKey, string DefinitionJson);

/// <summary>
/// One metric tile of a panel's KPI strip.
/// <paramref name="Tone"/> is carried as a raw integer value.
/// </summary>
public sealed record CloudPanelTile(
    string Label,
    string Value,
    int Tone,
    string Trend,
    bool IsApprox
);

/// <summary>One panel's KPI strip: the tiles plus the era they belong to.</summary>
public sealed record CloudPanelKpis(
    string FiscalQuarter,
    bool HasData,
    string Era,
    ImmutableArray<CloudPanelTile> Tiles
);

/// <summary>
/// One row of a panel's recent-changes brief.
/// <paramref name="Severity"/> is carried as a raw integer value.
/// </summary>
public sealed record CloudPanelBriefItem(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string TimeLabel,
    int Severity,
    bool IsApprox
);

/// <summary>
/// One row of a panel's initiatives list.
/// </summary>
public sealed record CloudPanelInitiative(
    string Name,
    string Category,
    int PercentComplete,
    string Note,
    bool IsApprox
);

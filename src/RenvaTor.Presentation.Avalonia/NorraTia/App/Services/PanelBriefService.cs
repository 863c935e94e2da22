/*
 * Immutable records shape panel data: KPIs group labelled tiles under a fiscal quarter and era,
 * alongside brief items, initiatives, calendar events and a digest, with a HasData flag on KPIs
 * and digest.
 */
using Microsoft.Extensions.Logging;

namespace NorraTia.App.Services;

public sealed record PanelTile(string Label, string Value, PanelTileTone Tone, string Trend, bool IsApprox);

public sealed record PanelKpis(
    string FiscalQuarter,
    bool HasData,
    string Era,
    IReadOnlyList<PanelTile> Tiles);

/// <summary>
/// IsApprox defaults to false here, as in the initiative and calendar records, while tiles must
/// pass it explicitly.
/// </summary>
public sealed record PanelBriefItem(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string TimeLabel,
    int Severity,
    bool IsApprox = false);

public sealed record PanelInitiative(
    string Name,
    string Category,
    int PercentComplete,
    string Note,
    bool IsApprox = false);

public sealed record PanelCalendarEvent(
    string When,
    string What,
    string Tag,
    bool IsApprox = false);

public sealed record PanelDigest(
    string AttributionLine,
    string DigestParagraph,
    bool HasData);

/*
 * Immutable records describe panel content: ranked benchmark rows under a metric label,
 * label-value facts, string-cell grids with a severity band per row, and a decision detail
 * bundling facts with labelled actions.
 */
using NorraTia.App.ViewModels;

namespace NorraTia.App.Services;

public sealed record PanelBenchmarkRow(string Label, string Value, string Rank, bool IsOurs);

public sealed record PanelBenchmark(string MetricLabel, IReadOnlyList<PanelBenchmarkRow> Rows);

public sealed record PanelFact(string Label, string Value);

public sealed record PanelGridRow(IReadOnlyList<string> Cells, string SeverityBand, bool IsApprox = false);

public sealed record PanelGrid(IReadOnlyList<string> Columns, IReadOnlyList<PanelGridRow> Rows);

public sealed record PanelDecisionAction(PanelDecisionKind Kind, string Label, bool IsPrimary);

/// <summary>
/// Record equality compares the Facts and Actions lists by reference, not by their items; the last
/// three parameters may be omitted, giving false and null.
/// </summary>
public sealed record PanelDecisionDetail(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string SeverityLabel,
    IReadOnlyList<PanelFact> Facts,
    IReadOnlyList<PanelDecisionAction> Actions,
    bool IsApprox = false,
    string? ActionsUnavailableReason = null,
    string? AuthorityNote = null);

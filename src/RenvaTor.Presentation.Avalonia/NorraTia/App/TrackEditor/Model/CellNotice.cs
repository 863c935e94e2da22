using NorraTia.Application.RenvaTor.Painting;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Per-cell notice when a placement is rejected. Carries the per-cell category and a short
/// human-readable reason — no address, no raw odometry, no coordinates.
/// </summary>
public sealed record CellNotice(PaintOutcomeKind Kind, string Text);

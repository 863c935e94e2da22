namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// What a stroke will write, block by block, on the panel it was aimed at; the coordinates turned
/// away before any write, with the reason; and, for a dark-territory brush, whether it turns dark
/// territory on or off (null for a class brush).
/// </summary>
public sealed record BlockPaintPlan(
    Guid PanelId,
    IReadOnlyList<BlockPaintWrite> Writes,
    IReadOnlyList<(int Row, int Col, string Reason)> Refusals,
    bool? DarkTerritoryTarget = null);

/*
 * Checks that diagram and occupancy snapshots belong to the session they arrive with and stay
 * within fixed size and range limits. IsValid compares identity fields with the session, then
 * walks panels and their cells. It uses sets created once for the whole document, so panel ids,
 * panel indexes and cell ids must be unique across all panels, not only within one. MatchesRead
 * applies IsValid to a read result and also requires that no formation, freight, industry or
 * inspection payload comes with the diagram. Text and Ids are the shared helpers for string and
 * id-list limits.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationDiagramValidation
{
    public static bool IsValid(
        SimulationDiagramSnapshot document,
        SimulationSessionSnapshot session)
    {
        // A digest, when present, must be exactly 64 hex characters; a source of "Absent" must
        // have no panels.
        if (document.SessionId != session.SessionId || document.OrganizationId != session.OrganizationId ||
            document.MountId != session.MountId || document.LayoutId != session.LayoutId ||
            document.DefinitionRevision != session.DefinitionRevision || document.LayoutName != session.LayoutName ||
            document.Source is not ("Absent" or "ExportSeed" or "LegacyCellOverlay" or "WorkingDocument") ||
            document.SourceSha256 is not null && (document.SourceSha256.Length != 64 ||
                !document.SourceSha256.All(Uri.IsHexDigit)) || document.Panels.IsDefault ||
            document.Panels.Length > 4096 || document.Source == "Absent" && !document.Panels.IsEmpty)
        {
            return false;
        }

        var panelIds = new HashSet<Guid>();
        var panelIndexes = new HashSet<int>();
        var cellIds = new HashSet<Guid>();
        foreach (var panel in document.Panels)
        {
            // Panel names must be non-blank and at most 200 characters; both grid sides lie in 1
            // to 10,000.
            if (panel is null || panel.PanelId == Guid.Empty || !panelIds.Add(panel.PanelId) ||
                panel.Index < 0 || !panelIndexes.Add(panel.Index) || !Text(panel.Name, 200, false) ||
                panel.GridWidth is <= 0 or > 10_000 || panel.GridHeight is <= 0 or > 10_000 ||
                panel.CellSize is <= 0 or > short.MaxValue || panel.Cells.IsDefault)
            {
                return false;
            }

            foreach (var cell in panel.Cells)
            {
                // The Count check after Add caps cells at 100,000 across all panels. Spans are
                // summed as long, so large ints cannot wrap: Col 9 with SpanWidth 2 on a width-10
                // grid gives 11 and fails. Names may be empty but not null; up to two distinct
                // turnout ids, compared ordinally, each passing ValidDispatchIdentity.
                if (cell is null || cell.CellId == Guid.Empty || !cellIds.Add(cell.CellId) ||
                    cellIds.Count > 100_000 || cell.Col < 0 || cell.Row < 0 || cell.SpanWidth <= 0 ||
                    cell.SpanHeight <= 0 || (long)cell.Col + cell.SpanWidth > panel.GridWidth ||
                    (long)cell.Row + cell.SpanHeight > panel.GridHeight || cell.Band is < 0 or > 15 ||
                    cell.Elevation is < short.MinValue or > short.MaxValue || cell.ZIndex is < short.MinValue or > short.MaxValue ||
                    cell.ElementTypeId < 0 || !Text(cell.ElementTypeCode, 100, false) ||
                    cell.Orientation is < 0 or > 7 || cell.DccAddress is < 0 or > 9_999 ||
                    cell.GraphNodeId == Guid.Empty || cell.GraphEdgeId == Guid.Empty ||
                    !Text(cell.Name, 8_388_608, true) || cell.TrackClass is not null && !Text(cell.TrackClass, 128, false) ||
                    cell.ConfigJson is null || cell.ConfigJson.Length > 8_388_608 || !Ids(cell.BlockIds, 4096) || cell.SignalNodeId == Guid.Empty ||
                    cell.TurnoutIds.IsDefault || cell.TurnoutIds.Length > 2 ||
                    cell.TurnoutIds.Distinct(StringComparer.Ordinal).Count() != cell.TurnoutIds.Length ||
                    cell.TurnoutIds.Any(id => !UserAccountHttpTransport.ValidDispatchIdentity(id, true)))
                {
                    return false;
                }

                // Blank or whitespace-only ConfigJson is accepted without parsing; anything else
                // must parse as JSON. The parsed document is disposed at once, and only
                // JsonException is turned into false.
                if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
                {
                    try
                    {
                        using var _ = JsonDocument.Parse(cell.ConfigJson);
                    }
                    catch (JsonException)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The tick must equal the session's completed tick exactly. Every listed train must be a
    /// session train, and a block or edge with trains must be marked Occupied, though Occupied with
    /// no trains passes. Sensors and block exits are left to their own validators.
    /// </summary>
    public static bool ValidOccupancy(
        SimulationOccupancySnapshot occupancy,
        SimulationSessionSnapshot session) =>
        occupancy.CompletedTick == session.CompletedTick &&
        !occupancy.Blocks.IsDefault && occupancy.Blocks.Length <= 4096 &&
        occupancy.Blocks.All(block => block is not null && block.BlockId != Guid.Empty && Ids(block.TrainIds, 4096) &&
            block.TrainIds.All(id => session.Trains.Any(train => train.TrainId == id)) &&
            (block.TrainIds.IsEmpty || block.Occupied)) &&
        occupancy.Blocks.Select(block => block.BlockId).Distinct().Count() == occupancy.Blocks.Length &&
        !occupancy.Edges.IsDefault && occupancy.Edges.Length <= 65_536 &&
        occupancy.Edges.All(edge => edge is not null && edge.EdgeId != Guid.Empty && Ids(edge.TrainIds, 4096) &&
            edge.TrainIds.All(id => session.Trains.Any(train => train.TrainId == id)) &&
            (edge.TrainIds.IsEmpty || edge.Occupied)) &&
        occupancy.Edges.Select(edge => edge.EdgeId).Distinct().Count() == occupancy.Edges.Length &&
        FeedbackSensorValidation.Valid(occupancy.Sensors) && BlockExitValidation.Valid(occupancy.BlockExits);

    /// <summary>
    /// Requires a non-empty requested session id that matches the returned session, and a diagram
    /// valid for that session.
    /// </summary>
    public static bool MatchesRead(
        SimulationSessionResult result,
        SimulationDiagramRequest request) =>
        request.SessionId != Guid.Empty && result.Session is { } session &&
        session.SessionId == request.SessionId && result.Diagram is { } diagram &&
        IsValid(diagram, session) && result.Formation is null && result.Freight is null &&
        result.Industry is null && result.Inspection is null;

    /// <summary>
    /// With empty set to true, empty or whitespace text passes; otherwise blank text fails. Null
    /// always fails.
    /// </summary>
    private static bool Text(string? value, int maximum, bool empty)
    {
        return value is not null && value.Length <= maximum && (empty || !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Fails a default array, too many ids, any empty id or any duplicate.
    /// </summary>
    private static bool Ids(System.Collections.Immutable.ImmutableArray<Guid> ids, int maximum) =>
        !ids.IsDefault && ids.Length <= maximum && ids.All(id => id != Guid.Empty) &&
        ids.Distinct().Count() == ids.Length;
}

/*
 * Decides whether an editor cell is a block object by passing its band, code and segment flag to
 * the domain's occupancy-marker check.
 */
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.TrackEditor.Model;

public static class BlockObjectRule
{
    public static bool IsBlockObject(in EditorCell cell) =>
        DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment);
}

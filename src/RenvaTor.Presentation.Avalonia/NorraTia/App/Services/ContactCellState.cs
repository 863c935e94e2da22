using System;
using System.Collections.Generic;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Reads track-occupancy-sensor state out of the relations the drawing
/// already carries.
///
/// <para>The state is asked for by the graph node a sensor's cells share, and
/// each cell paints from that one answer, so two cells of one sensor can
/// never disagree.</para>
///
/// <para>Falls back to the cell's own id for a sensor with no graph node
/// behind it.</para>
/// </summary>
public static class ContactCellState
{
    public static bool IsContact(in EditorCell cell)
    {
        // Both feedback and computed contacts count as contacts.
        var role = DetectionBandRoles.RoleOf(cell.Band, cell.Code, cell.IsBlockSegment);
        return role is DetectionCellRole.FeedbackContact or DetectionCellRole.ComputedContact;
    }

    public static Guid ElementId(in EditorCell cell)
        => cell.GraphNodeId ?? cell.CellId;

    public static BlockOccupancy? Occupancy(
        in EditorCell cell,
        IReadOnlyDictionary<Guid, bool> sensors)
    {
        // A sensor the authority has not reported shows no occupancy at all, not Clear.
        if (!sensors.TryGetValue(ElementId(cell), out var occupied))
        {
            return null;
        }

        return occupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear;
    }
}

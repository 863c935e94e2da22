namespace NorraTia.Domain.RenvaTor;

/// <summary>
/// Semantic role of one occupied cell in the detection band. Pure cell
/// mechanics: contact or marker is the CELL ROLE,
/// never an element identity.
/// </summary>
public enum DetectionCellRole
{
    /// <summary>Cell is not part of a detection structure.</summary>
    NotDetection = 0,

    /// <summary>Real contact (Sensor=True, Erstelltyp=4). Fixed occupancy fact.</summary>
    FeedbackContact = 1,

    /// <summary>Virtual/computed contact (Sensor=False, Erstelltyp=5).</summary>
    ComputedContact = 2,

    /// <summary>Invisible occupancy marker (Sensor=0, Erstelltyp=3). No status yield.</summary>
    BlockOccupancyMarker = 3
}

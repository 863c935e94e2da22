namespace NorraTia.Domain.Topology;

/// <summary>The authored operational class of a track; each has one row in <see cref="TrackClassDefaults"/>.</summary>
public enum OperationalTrackClass
{
    Main,
    Branch,
    Siding,
    Yard,
    Industry,
    Staging,
    Interchange,
    Lead,
    Runaround,
    Maintenance,
}

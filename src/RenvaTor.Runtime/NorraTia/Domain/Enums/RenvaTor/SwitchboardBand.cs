/*
 * Sixteen bands held in a byte, numbered in declaration order from TrackGeometry (0) to Panel
 * (15).
 */
namespace NorraTia.Domain.Enums.RenvaTor;

public enum SwitchboardBand : byte
{
    TrackGeometry,
    Turnout,
    Crossing,
    TrackStructure,
    Detection,
    Signal,
    Safety,
    Control,
    Display,
    Connector,
    Street,
    Building,
    Facility,
    Scenery,
    Special,
    Panel
}

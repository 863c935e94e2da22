/*
 * Names end-of-train marker types and whether a marker is attached permanently or removably.
 */
namespace NorraTia.Domain.Enums.RenvaTor;

public enum EndOfTrainMarkerType
{
    None,
    Telemetry,
    TailLamp,
    MarkerBoard,
    MannedVan,
}

public enum EndOfTrainMarkerAttachment
{
    Permanent,
    Removable,
}

/*
 * Four roles a cell can play in detection; NotDetection is the zero default.
 */
namespace NorraTia.Domain.RenvaTor;

public enum DetectionCellRole
{
    NotDetection,
    FeedbackContact,
    ComputedContact,
    BlockOccupancyMarker,
}

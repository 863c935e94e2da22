namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The tag's slot computation: unit size, optional offsets for the arrow, reverse
/// letter and marks, and the text offset and room.
/// </summary>
public readonly record struct TrainTagSlots(
    double Unit,
    double? ArrowOffset,
    double? ReverseLetterOffset,
    double? PlusMarkOffset,
    double? MinusMarkOffset,
    double TextOffset,
    double TextRoom);

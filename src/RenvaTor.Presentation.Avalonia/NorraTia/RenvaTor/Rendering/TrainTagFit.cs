namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Result of fitting one tag's text into a slot: the (possibly shortened) string
/// and the font size actually used.
/// </summary>
public readonly record struct TrainTagFit(string Text, double FontSize, bool Shortened);

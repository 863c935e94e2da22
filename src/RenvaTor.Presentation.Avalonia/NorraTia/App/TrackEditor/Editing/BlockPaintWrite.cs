using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>One block a stroke paints: where the block stands, the class spoken for the operator, and the update that writes it.</summary>
public sealed record BlockPaintWrite(int Row, int Col, string BlockLabel, UpdateCellRequest Request);

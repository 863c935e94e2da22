namespace NorraTia.App.TrackEditor.Model;

/// <summary>A cell's place on its panel, independent of its id: the stored rack band value, the row and the column.</summary>
public readonly record struct StructuralCellKey(int RackBand, int Row, int Col);

namespace NorraTia.App.TrackEditor.Model;

/// <summary>Builds the editor's model values.</summary>
public static class EditorModelFactory
{
    /// <summary>The structural key of the cell in this rack band at this row and column.</summary>
    public static StructuralCellKey Key(int rackBand, int row, int col) => new(rackBand, row, col);
}

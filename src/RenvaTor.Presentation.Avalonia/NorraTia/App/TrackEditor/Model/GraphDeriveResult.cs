namespace NorraTia.App.TrackEditor.Model;

/// <summary>The outcome of re-deriving a layout's operational graph from its cells.</summary>
public sealed record GraphDeriveResult(
    bool Success,
    int NodeCount = 0,
    int EdgeCount = 0,
    int CellsPatched = 0,
    string? Error = null);

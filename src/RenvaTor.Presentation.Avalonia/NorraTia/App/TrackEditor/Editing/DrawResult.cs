using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// What one draw stroke did to the scene: the placements it made, in order, and the cells they
/// replaced, which an undo puts back.
/// </summary>
public sealed record DrawResult(IReadOnlyList<EditorPlacement> Placements, IReadOnlyList<EditorCell> PriorCells);

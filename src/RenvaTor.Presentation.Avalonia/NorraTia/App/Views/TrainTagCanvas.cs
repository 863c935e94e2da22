using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.RenvaTor.Rendering;
using RenvaTor.Presentation.Placement;

namespace NorraTia.App.Views;

/// <summary>
/// Paints the train tags of a CTC board over its scene: one plate per placement the engine's tag
/// marks, laid along the marked cells and kept in step with the scene's zoom and pan. It takes no
/// pointer input; the layer above it hit-tests through <see cref="TagAt"/>.
/// </summary>
public sealed class TrainTagCanvas : Control
{
    private static readonly IBrush PlateFill = new SolidColorBrush(Color.FromArgb(0xE6, 0x10, 0x18, 0x28));
    private static readonly IBrush PlateText = Brushes.White;
    private static readonly IBrush DefaultBorder = new SolidColorBrush(Color.FromRgb(0xF2, 0xC1, 0x4E));

    private TrackEditorControl? scene;
    private CtcPanelViewModel? board;
    private IReadOnlyList<DrawnTrainTag> drawn = Array.Empty<DrawnTrainTag>();

    public TrainTagCanvas()
    {
        IsHitTestVisible = false;
    }

    /// <summary>The tags as last laid out, in this control's coordinates.</summary>
    public IReadOnlyList<DrawnTrainTag> Drawn => drawn;

    /// <summary>
    /// Follows one scene and one board; a second call releases the first. A null scene or board
    /// draws nothing.
    /// </summary>
    public void Attach(TrackEditorControl? target, CtcPanelViewModel? model)
    {
        if (scene is not null)
            scene.ViewportChanged -= OnSceneChanged;
        if (board is not null)
        {
            board.PropertyChanged -= OnBoardChanged;
            board.SceneRefreshRequested -= OnSceneChanged;
        }

        scene = target;
        board = model;

        if (scene is not null)
            scene.ViewportChanged += OnSceneChanged;
        if (board is not null)
        {
            board.PropertyChanged += OnBoardChanged;
            board.SceneRefreshRequested += OnSceneChanged;
        }

        Refresh();
    }

    /// <summary>The topmost tag under a point in this control's coordinates, or null.</summary>
    public DrawnTrainTag? TagAt(Point point)
    {
        for (var i = drawn.Count - 1; i >= 0; i--)
        {
            if (drawn[i].Contains(point))
                return drawn[i];
        }
        return null;
    }

    /// <summary>Lays the tags out again from the board's train tags and the scene's current viewport, and redraws.</summary>
    public void Refresh()
    {
        drawn = Layout();
        InvalidateVisual();
    }

    private void OnSceneChanged(object? sender, EventArgs e) => Refresh();

    private void OnBoardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CtcPanelViewModel.TrainTags) or nameof(CtcPanelViewModel.Scene) or null or "")
            Refresh();
    }

    private IReadOnlyList<DrawnTrainTag> Layout()
    {
        if (scene?.Scene is not { } editorScene || board is null || board.TrainTags.Count == 0)
            return Array.Empty<DrawnTrainTag>();

        var cellPixels = editorScene.CellSize * scene.Zoom;
        if (!double.IsFinite(cellPixels) || cellPixels <= 0)
            return Array.Empty<DrawnTrainTag>();

        var result = new List<DrawnTrainTag>();
        foreach (var train in board.TrainTags)
        {
            var placements = TrainTagLayout.Place(
                train.TrainId, train.Name, train.Symbol, train.Tag,
                onPanel: cellId => scene.CellScreenRect(cellId) is not null,
                blockCells: blockId => editorScene.AllCells()
                    .Where(cell => cell.GraphNodeId == blockId)
                    .Select(cell => cell.CellId)
                    .ToList());
            foreach (var placement in placements)
            {
                if (Footprint(placement.CellIds) is not { } footprint)
                    continue;
                var widthCells = Math.Max(1, (int)Math.Round(footprint.Width / cellPixels));
                var heightCells = Math.Max(1, (int)Math.Round(footprint.Height / cellPixels));
                var textAngle = TrainTagGeometry.TextAngle(
                    TrainTagGeometry.AxisAngle(widthCells, heightCells, placement.Direction));
                var thickness = TrainTagGeometry.Thickness(cellPixels);
                if (thickness <= 0)
                    continue;
                var length = Math.Max(thickness,
                    TrainTagGeometry.PlateLength(footprint.Width, footprint.Height, textAngle, thickness, thickness * 0.25));
                result.Add(new DrawnTrainTag(
                    placement,
                    footprint.Center,
                    length,
                    thickness,
                    textAngle,
                    TrainTagGeometry.DirectionAngle(placement.Direction),
                    TrainTagGeometry.PreferredFontSize(thickness))
                {
                    ArrowStyle = placement.ArrowStyle,
                });
            }
        }
        return result;
    }

    /// <summary>The union of the cells' screen rectangles, carried into this control's coordinates.</summary>
    private Rect? Footprint(IReadOnlyList<Guid> cellIds)
    {
        Rect? union = null;
        foreach (var cellId in cellIds)
        {
            if (scene!.CellScreenRect(cellId) is not { } rect)
                continue;
            union = union is { } so ? so.Union(rect) : rect;
        }
        if (union is not { } footprint)
            return null;
        var origin = scene!.TranslatePoint(footprint.TopLeft, this) ?? footprint.TopLeft;
        return new Rect(origin, footprint.Size);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        foreach (var tag in drawn)
        {
            var radians = tag.TextAngle * Math.PI / 180.0;
            // Screen Y grows downward, so the counterclockwise text angle turns the frame by its negative.
            var frame = Matrix.CreateRotation(-radians) * Matrix.CreateTranslation(tag.Center.X, tag.Center.Y);
            using (context.PushTransform(frame))
            {
                var plate = new Rect(-tag.Length / 2, -tag.Thickness / 2, tag.Length, tag.Thickness);
                var border = tag.BorderColor is { } color && Color.TryParse(color, out var parsed)
                    ? new SolidColorBrush(parsed)
                    : DefaultBorder;
                context.DrawRectangle(PlateFill, new Pen(border, 1.5), plate, tag.Thickness / 4, tag.Thickness / 4);

                var slots = tag.Slots;
                var text = new FormattedText(tag.Shown, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    Typeface.Default, Math.Max(1, tag.FontSize), PlateText)
                {
                    MaxTextWidth = Math.Max(1, slots.TextRoom > 0 ? slots.TextRoom : tag.Length),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis,
                };
                context.DrawText(text, new Point(slots.TextOffset - text.Width / 2, -text.Height / 2));

                if (tag.ArrowAngle is not null && slots.ArrowOffset is { } arrowOffset)
                {
                    // The arrow points along the tag's axis toward the end the geometry resolved.
                    var half = tag.Thickness * 0.3 * tag.ArrowEnd;
                    var arrow = new StreamGeometry();
                    using (var figure = arrow.Open())
                    {
                        figure.BeginFigure(new Point(arrowOffset + half, 0), true);
                        figure.LineTo(new Point(arrowOffset - half, -Math.Abs(half)));
                        figure.LineTo(new Point(arrowOffset - half, Math.Abs(half)));
                        figure.EndFigure(true);
                    }
                    context.DrawGeometry(border, null, arrow);
                }
            }
        }
    }
}

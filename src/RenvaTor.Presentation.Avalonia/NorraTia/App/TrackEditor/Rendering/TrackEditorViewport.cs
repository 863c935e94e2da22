/*
 * Maps between a grid of square cells, measured in layout units, and screen pixels using one
 * uniform scale (Zoom) and a translation (OffsetX, OffsetY). Pan and zoom methods change that
 * shared state, and conversions, cell rectangles, hit tests and visible-range queries all read it,
 * so each reflects the latest pan or zoom. Zoom is assigned only through SetZoom, which clamps it
 * to MinZoom..MaxZoom.
 */
using System;
using Avalonia;
namespace NorraTia.App.TrackEditor.Rendering;

public sealed class TrackEditorViewport
{
    public TrackEditorViewport(int rows, int cols, double cellSize)
    {
        if (rows < 0) throw new ArgumentOutOfRangeException(nameof(rows));
        if (cols < 0) throw new ArgumentOutOfRangeException(nameof(cols));
        if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
        Rows = rows;
        Cols = cols;
        CellSize = cellSize;
    }
    public int Rows { get; }
    public int Cols { get; }
    public double CellSize { get; }
    public double MinZoom { get; init; } = 0.05;
    public double MaxZoom { get; init; } = 16.0;
    public double Zoom { get; private set; } = 1.0;
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }
    public Size LayoutSize => new(Cols * CellSize, Rows * CellSize);
    public Matrix LayoutToScreenMatrix => new(Zoom, 0, 0, Zoom, OffsetX, OffsetY);
    public Point LayoutToScreen(Point layoutPoint) => new(layoutPoint.X * Zoom + OffsetX, layoutPoint.Y * Zoom + OffsetY);
    /// <summary>
    /// Inverse of LayoutToScreen: undoes the offset first, then the scale.
    /// </summary>
    public Point ScreenToLayout(Point screenPoint) => new((screenPoint.X - OffsetX) / Zoom, (screenPoint.Y - OffsetY) / Zoom);
    public Rect CellScreenRect(int row, int col)
    {
        var topLeft = LayoutToScreen(new Point(col * CellSize, row * CellSize));
        var size = CellSize * Zoom;
        return new Rect(topLeft.X, topLeft.Y, size, size);
    }
    public void PanBy(Vector screenDelta) { OffsetX += screenDelta.X; OffsetY += screenDelta.Y; }
    public void SetZoom(double zoom) => Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
    public void ZoomAt(double factor, Point screenAnchor)
    {
        if (factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor));
        // The anchor's layout point is captured before zooming, and the offsets are then solved so
        // it maps back to the same pixel; e.g. anchor x 100, offset 0, zoom 1 gives layout 100,
        // and factor 2 gives OffsetX = 100 - 200 = -100, so 100 * 2 - 100 = 100.
        var before = ScreenToLayout(screenAnchor);
        SetZoom(Zoom * factor);
        OffsetX = screenAnchor.X - before.X * Zoom;
        OffsetY = screenAnchor.Y - before.Y * Zoom;
    }
    public void ZoomToFit(Size screen, double padding = 24) => ZoomToFit(screen, new Rect(LayoutSize), padding, double.PositiveInfinity);
    public void ZoomToFit(Size screen, Rect content, double padding = 24, double maxZoom = double.PositiveInfinity)
    {
        // Available space is floored at 1 so padding wider than the screen still yields a positive
        // zoom.
        var availableWidth = Math.Max(1, screen.Width - 2 * padding);
        var availableHeight = Math.Max(1, screen.Height - 2 * padding);
        // Empty content leaves zoom and offsets unchanged.
        if (content.Width <= 0 || content.Height <= 0) return;
        // Takes the tighter axis; e.g. width 500 with padding 24 leaves 452, so 226-wide content
        // gets zoom 2 unless the height or maxZoom is smaller.
        SetZoom(Math.Min(maxZoom, Math.Min(availableWidth / content.Width, availableHeight / content.Height)));
        // Centres the scaled content, then shifts by its scaled origin so content.X, not layout 0,
        // lands at that spot.
        OffsetX = (screen.Width - content.Width * Zoom) / 2 - content.X * Zoom;
        OffsetY = (screen.Height - content.Height * Zoom) / 2 - content.Y * Zoom;
    }
    /// <summary>Keeps first-open diagrams readable while preserving their invariant top-left origin.</summary>
    public void KeepReadable(Size screen, Rect content, double minimumCellPixels, double padding = 24)
    {
        // Acts only when cells currently draw smaller than minimumCellPixels.
        if (content.Width <= 0 || content.Height <= 0 || CellSize * Zoom >= minimumCellPixels) return;
        SetZoom(minimumCellPixels / CellSize);
        // Pins the content's left edge at padding and centres it vertically.
        OffsetX = padding - content.X * Zoom;
        OffsetY = (screen.Height - content.Height * Zoom) / 2 - content.Y * Zoom;
    }
    public (int Row, int Col)? HitTest(Point screenPoint)
    {
        var layout = ScreenToLayout(screenPoint);
        // Points left of or above the grid are rejected before flooring.
        if (layout.X < 0 || layout.Y < 0) return null;
        var col = (int)Math.Floor(layout.X / CellSize);
        var row = (int)Math.Floor(layout.Y / CellSize);
        return row < 0 || col < 0 || row >= Rows || col >= Cols ? null : (row, col);
    }
    public CellRange VisibleCells(Rect screenBounds, int margin = 1)
    {
        if (Rows == 0 || Cols == 0) return CellRange.Empty;
        var topLeft = ScreenToLayout(screenBounds.TopLeft);
        var bottomRight = ScreenToLayout(screenBounds.BottomRight);
        // Each edge is widened by margin cells, then clamped to the grid; a view lying wholly
        // outside the grid ends up with right < left or bottom < top and returns Empty.
        var left = (int)Math.Floor(topLeft.X / CellSize) - margin;
        var top = (int)Math.Floor(topLeft.Y / CellSize) - margin;
        var right = (int)Math.Floor(bottomRight.X / CellSize) + margin;
        var bottom = (int)Math.Floor(bottomRight.Y / CellSize) + margin;
        left = Math.Max(0, left); top = Math.Max(0, top);
        right = Math.Min(Cols - 1, right); bottom = Math.Min(Rows - 1, bottom);
        return right < left || bottom < top ? CellRange.Empty : new CellRange(top, left, bottom, right);
    }
}

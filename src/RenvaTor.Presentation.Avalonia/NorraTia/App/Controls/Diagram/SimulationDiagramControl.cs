/*
 * Draws a read-only, zoomable and pannable view of a simulation scene and turns pointer and key
 * input into selection, secondary-panel and drag events. Setting Scene builds a fresh viewport
 * from the panel grid and defers fitting to the next Render. Render culls cells to the visible
 * layout rectangle and draws each one in its own translated, clipped frame. Pointer handlers
 * hit-test through the viewport's screen-to-layout mapping and share the panning flag, last
 * pointer position and pending drag candidate; a left press on a block arms a candidate that
 * OnPointerMoved turns into CellDragStarted once the pointer travels far enough.
 */
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using NorraTia.App.TrackEditor.Rendering;
using NorraTia.RenvaTor.Rendering;

using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Controls.Diagram;

/// <summary>
/// Read-only map: editor cell primitives rendered with their editor rotation;
/// base-band cells covered by a visible block footprint are left to the block.
/// </summary>
public sealed class SimulationDiagramControl : Control
{
    /// <summary>
    /// Built in the constructor from palette; the palette field initializer has already run by
    /// then.
    /// </summary>
    private readonly CellRenderer renderer;
    private readonly SchematicPalette palette = new();
    /// <summary>
    /// Null exactly when scene is null, because the Scene setter assigns both together and neither
    /// is set anywhere else.
    /// </summary>
    private TrackEditorViewport? viewport;
    private SimulationDiagramScene? scene;
    /// <summary>
    /// fitPending is raised on every scene change and cleared after the first fit; panning stays
    /// true from a middle or Alt+left press until release.
    /// </summary>
    private bool fitPending, panning;
    private Point lastPointer;
    /// <summary>
    /// Holds the pressed block, the original press arguments and the press point in screen
    /// coordinates; any new press, a release or a move without the left button clears it.
    /// </summary>
    private (SimulationDiagramCell Cell, PointerPressedEventArgs Args, Point Origin)? dragCandidate;

    public SimulationDiagramControl()
    {
        renderer = new CellRenderer(palette);
        // Clipping keeps panned or zoomed content inside the control, and focus is what lets the
        // key handlers receive input.
        ClipToBounds = true;
        Focusable = true;
    }

    public SimulationDiagramScene? Scene
    {
        get => scene;
        set
        {
            // Assigning the same scene again keeps the current zoom and pan; a different scene
            // resets them through a new viewport.
            if (ReferenceEquals(scene, value))
                return;
            scene = value;
            viewport = value is null
                ? null
                : new TrackEditorViewport(
                    value.Panel.GridHeight,
                    value.Panel.GridWidth,
                    value.Panel.CellSize);
            // Fitting waits for Render, which only fits once Bounds has a positive width and
            // height.
            fitPending = true;
            InvalidateVisual();
        }
    }

    public event EventHandler<SimulationDiagramCell>? CellSelected;

    /// <summary>Right-click or keyboard request for the secondary panel,
    /// anchored at SecondaryAnchor.</summary>
    public event EventHandler<SimulationDiagramCell>? CellSecondaryRequested;

    /// <summary>Planning drag request: defined blocks are draggable artifacts.</summary>
    public event EventHandler<(SimulationDiagramCell Cell, PointerPressedEventArgs Args)>? CellDragStarted;

    /// <summary>
    /// Set just before CellSecondaryRequested is raised: a 1x1 rectangle at the pointer for a
    /// right-click, or the cell's screen bounds for a keyboard request.
    /// </summary>
    public Rect SecondaryAnchor { get; private set; }

    public SimulationDiagramCell? CellAt(Point position)
    {
        if (scene is null || viewport is null)
            return null;
        return scene.Hit(viewport.ScreenToLayout(position));
    }

    public double Zoom => viewport?.Zoom ?? 1.0;

    public void Refresh() => InvalidateVisual();

    /// <summary>Zoom so the content is fully visible.</summary>
    public void ZoomToFit()
    {
        // Clearing the flag stops a later Render from fitting again over this result.
        this.Fit(Bounds.Size);
        this.fitPending = false;
        InvalidateVisual();
    }

    private void Fit(Size size)
    {
        if (scene is null || viewport is null)
            return;
        // Unions the bounds of every cell, so cells at (0,0,20,20) and (40,0,20,20) give
        // (0,0,60,20); an empty scene falls back to the overload without content bounds.
        Rect? content = null;
        foreach (var cell in scene.OrderedCells)
        {
            var bounds = scene.Bounds(cell);
            content = content?.Union(bounds) ?? bounds;
        }
        if (content is { } visible)
            viewport.ZoomToFit(size, visible, 24d, 4d);
        else
            viewport.ZoomToFit(size, 24d);
    }

    public void ZoomIn()
    {
        // Zooms about the control centre; 1.25 and 0.8 are reciprocals, so one ZoomIn followed by
        // one ZoomOut returns to the same zoom.
        viewport?.ZoomAt(1.25, new Point(Bounds.Width / 2, Bounds.Height / 2));
        InvalidateVisual();
    }

    public void ZoomOut()
    {
        viewport?.ZoomAt(0.8, new Point(Bounds.Width / 2, Bounds.Height / 2));
        InvalidateVisual();
    }

    /// <summary>Diagram freestanding placement preview: the cell axis-centre in
    /// host coordinates.</summary>
    public Point CellCenter(Guid cellId)
    {
        // Returns default, the point (0,0), when there is no scene or no cell with that id.
        var cell = this.scene?.OrderedCells.FirstOrDefault(
            candidate => candidate.CellId == cellId);
        if (cell is null || this.viewport is null)
            return default;
        return this.viewport.LayoutToScreen(
            this.scene!.Bounds(cell).Center);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // The background is painted before the early return, so a control with no scene still
        // shows it.
        context.FillRectangle(palette.Brush("#0b0e14"), bounds);
        if (scene is null || viewport is null
            || bounds.Width <= 0 || bounds.Height <= 0)
            return;
        if (fitPending)
        {
            Fit(Bounds.Size);
            fitPending = false;
        }

        // Maps the two screen corners back into layout space; only cells whose bounds intersect
        // this rectangle are drawn.
        var visible = new Rect(
            viewport.ScreenToLayout(bounds.TopLeft),
            viewport.ScreenToLayout(bounds.BottomRight));
        var visibleCells = scene.OrderedCells
            .Where(cell => scene.Bounds(cell).Intersects(visible))
            .ToArray();
        var footprintBlocks = visibleCells
            .Where(cell => SimulationDiagramScene.IsBlock(scene.Cell(cell.CellId)))
            .ToArray();
        // Combines zoom with monitor scaling, e.g. zoom 2 on a 1.5 scaling display gives 3.
        renderer.DeviceScale = viewport.Zoom
            * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0);
        // Everything inside this block is in layout units, which is why pen widths below are
        // divided by Zoom.
        using (context.PushTransform(viewport.LayoutToScreenMatrix))
        {
            foreach (var sourceCell in visibleCells)
            {
                var cell = scene.Cell(sourceCell.CellId);
                var localBounds = scene.Bounds(sourceCell);
                // Skips a band-0 cell whose top-left corner falls inside a visible block's bounds;
                // the test is half-open, so with a block spanning X 40 to 80, a cell starting at X
                // 80 is still drawn.
                if (sourceCell.Band == 0
                    && footprintBlocks.Any(block =>
                    {
                        var blockBounds = scene.Bounds(block);
                        return localBounds.X >= blockBounds.X
                            && localBounds.X < blockBounds.Right
                            && localBounds.Y >= blockBounds.Y
                            && localBounds.Y < blockBounds.Bottom;
                    }))
                {
                    continue;
                }
                if (scene.IsHiddenVirtualSignal(sourceCell))
                    continue;
                var context2 = scene.Context(sourceCell);
                var size = scene.Panel.CellSize;
                // Translating to the cell origin and clipping to its size lets everything below
                // draw in cell-local coordinates from 0 to the cell size.
                using (context.PushTransform(
                           Matrix.CreateTranslation(
                               localBounds.X, localBounds.Y)))
                using (context.PushClip(new Rect(localBounds.Size)))
                {
                    // Cell rotation about this footprint's centre; blocks draw unrotated.
                    if (sourceCell.Orientation == SimulationOrientation.Fixed
                        || SimulationDiagramScene.IsBlock(cell))
                    {
                        renderer.DrawCell(
                            context,
                            cell,
                            context2);
                    }
                    else
                    {
                        // Rotates about (half, half) of CellSize: with CellSize 20 and 90 degrees,
                        // the local corner (0,0) moves to (20,0).
                        const double turn = Math.PI / 180.0;
                        var rad = cell.RotationDegrees * turn;
                        var half = size / 2.0;
                        var about = Matrix.CreateTranslation(-half, -half)
                                    * Matrix.CreateRotation(rad)
                                    * Matrix.CreateTranslation(half, half);
                        using (context.PushTransform(about))
                            renderer.DrawCell(
                                context,
                                cell,
                                context2);
                    }

                    // Literal ImportedSignalLamp glyph overlay for
                    // Signal white — rotates with the host.
                    if (scene.LiteralSignalColour(sourceCell) == "White"
                        && ImportedSignalLamp.Lens(
                            cell,
                            context2) is { } lens)
                    {
                        // Here the rotation depends only on Orientation, so any non-Fixed cell
                        // gets the rotated overlay.
                        const double turn = Math.PI / 180.0;
                        var rad = cell.RotationDegrees * turn;
                        var half = size / 2.0;
                        var about = sourceCell.Orientation == SimulationOrientation.Fixed
                            ? Matrix.Identity
                            : Matrix.CreateTranslation(-half, -half)
                              * Matrix.CreateRotation(rad)
                              * Matrix.CreateTranslation(half, half);
                        // Item2 is used for both radii, so the lens is always a circle centred on
                        // Item1.
                        using (context.PushTransform(about))
                            context.DrawEllipse(
                                palette.Brush("#f8fafc"),
                                null,
                                lens.Item1,
                                lens.Item2,
                                lens.Item2);
                    }

                    // Dividing the pen width by Zoom keeps the outline about 2 device-independent
                    // pixels wide at any zoom.
                    if (sourceCell.CellId == scene.SelectedCellId)
                    {
                        // A virtual signal with a hit box gets a square of side Item3; other cells
                        // get their bounds inset by 1 unit on each side, never narrower than 1.
                        var selection = context2.IsVirtualSignal
                            && CellGeometryProducer.VirtualSignalHitBox(
                                context2) is { } hitBox
                            ? new Rect(hitBox.Item1, hitBox.Item2, hitBox.Item3, hitBox.Item3)
                            : new Rect(
                                1,
                                1,
                                Math.Max(1, localBounds.Width - 2),
                                Math.Max(1, localBounds.Height - 2));
                        context.DrawRectangle(
                            null,
                            palette.Pen("#f5ce75", 2 / viewport.Zoom),
                            selection);
                    }

                    // Draws a diagonal strike when no live data is available, or on a band-1 cell
                    // without a turnout state; virtual signals never get it.
                    if (!context2.IsVirtualSignal
                        && (!this.scene.LiveAvailable
                            || (sourceCell.Band == 1
                                && !context2.TurnoutState.HasValue)))
                    {
                        context.DrawLine(
                            palette.Pen(
                                "#aab4c2",
                                1.0 / viewport.Zoom),
                            new Point(2, 2),
                            new Point(size - 2, size - 2));
                    }
                }
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (viewport is null || scene is null)
            return;
        // Focus is taken so the keyboard handlers work after a click.
        Focus();
        var position = e.GetPosition(this);
        var point = e.GetCurrentPoint(this).Properties;
        lastPointer = position;
        dragCandidate = null;
        // Capturing the pointer keeps move events arriving even when the pointer leaves the
        // control mid-pan.
        if (point.IsMiddleButtonPressed
            || (point.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            panning = true;
            e.Pointer.Capture(this);
            e.Handled = true;
        }
        else if (point.IsRightButtonPressed
                 && scene.Hit(viewport.ScreenToLayout(lastPointer)) is { } secondaryHit)
        {
            SecondaryAnchor = new Rect(lastPointer, new Size(1, 1));
            CellSecondaryRequested?.Invoke(this, secondaryHit);
            e.Handled = true;
        }
        else if (point.IsLeftButtonPressed)
        {
            var hit = scene.Hit(viewport.ScreenToLayout(lastPointer));
            if (hit is not null)
            {
                scene.SelectedCellId = hit.CellId;
                CellSelected?.Invoke(this, hit);
                InvalidateVisual();
                e.Handled = true;
                // The block is selected on press; the drag only starts later if the pointer moves
                // far enough.
                if (SimulationDiagramScene.IsBlock(scene.Cell(hit.CellId)))
                    dragCandidate = (hit, e, lastPointer);
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        if (dragCandidate is { } candidate)
        {
            // The threshold is Manhattan distance, so moving 4 right and 2 down (sum 6) starts the
            // drag; the return skips panning and tooltip work for that move.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                dragCandidate = null;
            else if (Math.Abs(position.X - candidate.Origin.X)
                     + Math.Abs(position.Y - candidate.Origin.Y) >= 6)
            {
                dragCandidate = null;
                CellDragStarted?.Invoke(this, (candidate.Cell, candidate.Args));
                return;
            }
        }

        if (panning)
        {
            // Pans by the screen delta since the previous move, then updates the reference point.
            viewport?.PanBy(position - lastPointer);
            lastPointer = position;
            InvalidateVisual();
        }
        else if (scene is not null && viewport is not null)
        {
            // Hover tooltip for the cell under the pointer.
            var hit = scene.Hit(viewport.ScreenToLayout(position));
            // Clears the tooltip whenever the pointer is over empty space.
            ToolTip.SetTip(
                this,
                hit is null
                    ? null
                    : scene.HoverText(hit));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Releasing before the threshold is reached leaves a plain click with no drag.
        dragCandidate = null;
        if (panning)
        {
            panning = false;
            e.Pointer.Capture(null);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel step scales zoom by 1.15 up or 1/1.15 (about 0.87) down, anchored at the
        // pointer.
        viewport?.ZoomAt(Math.Pow(1.15, e.Delta.Y), e.GetPosition(this));
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // The Apps key opens the panel on release; OnKeyDown only marks it handled and repaints.
        if (e.Key == Key.Apps && RequestSecondaryForSelection())
            e.Handled = true;
    }

    /// <summary>
    /// Returns false when nothing is selected, so the caller leaves the key unhandled.
    /// </summary>
    private bool RequestSecondaryForSelection()
    {
        var cell = scene?.OrderedCells.FirstOrDefault(
            c => c.CellId == scene.SelectedCellId);
        if (cell is null || viewport is null)
            return false;
        SecondaryAnchor = new Rect(
            viewport.LayoutToScreen(scene!.Bounds(cell).TopLeft),
            viewport.LayoutToScreen(scene.Bounds(cell).BottomRight));
        CellSecondaryRequested?.Invoke(this, cell);
        return true;
    }

    // +/-/F/arrow keyboard zoom and pan.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Arrow keys pan 24 pixels, moving the content opposite to the key so the view moves in
        // the key's direction; unlisted keys return without marking the event handled or
        // repainting.
        switch (e.Key)
        {
            case Key.F:
                ZoomToFit();
                break;
            case Key.Add or Key.OemPlus:
                ZoomIn();
                break;
            case Key.Subtract or Key.OemMinus:
                ZoomOut();
                break;
            case Key.Left:
                this.viewport?.PanBy(new Vector(24, 0));
                break;
            case Key.Right:
                this.viewport?.PanBy(new Vector(-24, 0));
                break;
            case Key.Up:
                this.viewport?.PanBy(new Vector(0, 24));
                break;
            case Key.Down:
                this.viewport?.PanBy(new Vector(0, -24));
                break;
            case Key.F10 when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                // Shift+F10 with no selection returns before marking the event handled.
                if (!RequestSecondaryForSelection())
                    return;
                break;
            case Key.Apps:
                break;
            default:
                return;
        }

        e.Handled = true;
        InvalidateVisual();
    }
}

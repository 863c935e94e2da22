using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// Owns the train-tag sprites and their editing. The sprites and the
/// symbol editor share one grid, so the editor is placed in the same
/// coordinates the tags are drawn in.
/// </summary>
public partial class TrainTagLayer : UserControl
{
    TrackEditorControl? scene;
    CtcPanelViewModel? board;
    string? shownTip;

    public TrainTagLayer()
    {
        InitializeComponent();
        // Escape / Enter live on the editor itself: BeginSymbolEdit focuses
        // its field, so the keys are caught here before they reach the field.
        SymbolEditor.AddHandler(KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The painted sprites.</summary>
    public TrainTagCanvas Canvas => Tags;

    public Border Editor => SymbolEditor;

    public TextBox Field => SymbolField;

    /// <summary>
    /// One scene, one panel: a second Attach releases the first. Leaving
    /// the handlers registered would keep the old scene and panel driving
    /// this layer.
    /// </summary>
    public void Attach(TrackEditorControl target, CtcPanelViewModel? model)
    {
        if (scene is not null)
        {
            scene.RemoveHandler(PointerPressedEvent, OnScenePressed);
            scene.RemoveHandler(PointerMovedEvent, OnSceneMoved);
            scene.RemoveHandler(PointerExitedEvent, OnSceneExited);
            // Clear the tip before scene is reassigned below, since ClearTip acts on whatever
            // scene holds at that moment.
            ClearTip();
        }
        if (board is not null)
            board.SymbolEditorOpened -= OnEditorOpened;

        scene = target;
        board = model;

        if (scene is not null)
        {
            // handledEventsToo lets the layer still see presses and moves that the scene or its
            // children have already marked handled.
            scene.AddHandler(PointerPressedEvent, OnScenePressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            scene.AddHandler(PointerMovedEvent, OnSceneMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            scene.AddHandler(PointerExitedEvent, OnSceneExited, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        if (board is not null)
            board.SymbolEditorOpened += OnEditorOpened;

        Tags.Attach(target, model);
    }

    /// <summary>
    /// Open the sprite's editor if the point is on one — the double-click
    /// path, exposed so it is testable without driving a pointer.
    /// Only a hit on a tag counts; a double-click anywhere else is left
    /// to the scene.
    /// </summary>
    public bool OpenAt(Point point)
    {
        if (board is null) return false;
        var tag = Tags.TagAt(point);
        if (tag is null) return false;

        // A tag whose train is missing from TrainTags still opens, with a null name.
        var train = board.TrainTags.FirstOrDefault(row => row.TrainId == tag.Placement.TrainId);
        return board.BeginSymbolEdit(tag.Placement.TrainId, train?.Name);
    }

    /// <summary>
    /// What the pointer is over, for the tooltip: the same hit test the
    /// double-click uses, so the two agree on what counts as the sprite.
    /// </summary>
    public string? TooltipAt(Point point) => Tags.TagAt(point)?.Tooltip;

    /// <summary>
    /// The tooltip the scene is currently showing, if any.
    /// </summary>
    public string? ShownTip => shownTip;

    void OnSceneMoved(object? sender, PointerEventArgs e)
    {
        if (scene is null) return;

        // Only the train sprites carry a tooltip, so the screen says
        // nothing over the rest of the scene.
        var tip = TooltipAt(e.GetPosition(this));
        // Moves within the same tag, or across empty scene, change nothing, so the tooltip is not
        // reset on every pointer move.
        if (tip == shownTip) return;

        shownTip = tip;
        ToolTip.SetTip(scene, tip);
        ToolTip.SetIsOpen(scene, tip is not null);
    }

    void OnSceneExited(object? sender, PointerEventArgs e) => ClearTip();

    /// <summary>
    /// ToolTip.SetIsOpen forces the state over whatever the hover logic
    /// decided; handing it back is what keeps the next pointer that
    /// crosses the scene from finding a stale card still standing.
    /// </summary>
    void ClearTip()
    {
        if (scene is null || shownTip is null) return;

        shownTip = null;
        ToolTip.SetIsOpen(scene, false);
        ToolTip.SetTip(scene, (string?)null);
    }

    void OnScenePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button double-click opens the editor.
        if (e.ClickCount != 2 || scene is null
            || !e.GetCurrentPoint(scene).Properties.IsLeftButtonPressed) return;
        // A miss leaves Handled untouched, so the scene's own double-click still applies.
        if (OpenAt(e.GetPosition(this))) e.Handled = true;
    }

    /// <summary>
    /// Park the editor under the sprite it renames, or above it when there
    /// is no room below; centred on the layer when the train has no drawn
    /// sprite. Either way it is kept inside the layer.
    /// </summary>
    void OnEditorOpened(object? sender, Guid trainId)
    {
        // Refresh before reading Drawn so the placement uses current tag bounds.
        Tags.Refresh();

        // The head tag when the train has several.
        var drawn = Tags.Drawn
            .Where(tag => tag.Placement.TrainId == trainId)
            .OrderByDescending(tag => tag.Placement.IsHead)
            .FirstOrDefault();

        var width = SymbolEditor.Width;
        // Before the editor has been measured its desired height is 0, so 150 stands in.
        var height = SymbolEditor.DesiredSize.Height > 0 ? SymbolEditor.DesiredSize.Height : 150;

        // The tags and the editor share this layer's coordinates.
        var area = Bounds.Size;
        double left, top;
        if (drawn is not null)
        {
            left = drawn.Bounds.Left;
            top = drawn.Bounds.Bottom + 6;
            // Flip above with the same 6 gap. With an area height of 400, an editor height of 150
            // and a tag bottom of 300, top would be 306 and 306 + 150 = 456 > 400, so the editor
            // goes 156 above the tag top.
            if (top + height > area.Height) top = drawn.Bounds.Top - height - 6;
        }
        else
        {
            left = (area.Width - width) / 2;
            top = (area.Height - height) / 2;
        }

        // Math.Clamp throws when max < min, so the bound floors at 0 when the layer is narrower or
        // shorter than the editor.
        Avalonia.Controls.Canvas.SetLeft(SymbolEditor, Math.Clamp(left, 0, Math.Max(0, area.Width - width)));
        Avalonia.Controls.Canvas.SetTop(SymbolEditor, Math.Clamp(top, 0, Math.Max(0, area.Height - height)));

        // Focus is posted so it runs after this handler returns.
        Dispatcher.UIThread.Post(() =>
        {
            SymbolField.Focus();
            SymbolField.SelectAll();
        });
    }

    void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (board is null || !board.IsEditingSymbol) return;

        if (e.Key == Key.Enter)
        {
            if (board.SaveSymbolCommand.CanExecute(null))
                board.SaveSymbolCommand.Execute(null);
            // Enter is consumed even when saving is not allowed, so it never reaches the field.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            board.CancelSymbolEditCommand.Execute(null);
            e.Handled = true;
        }
    }
}

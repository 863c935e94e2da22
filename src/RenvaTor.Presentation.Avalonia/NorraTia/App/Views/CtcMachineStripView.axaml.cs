/*
 * Builds one card per machine column of the strip view model each time the data context changes,
 * with each card's name, message, staged and busy text bound to its own column. Place sets each
 * card's left edge on the host canvas: side by side at a fixed step, or, after Follow attaches a
 * scene, at the screen x the scene reports for that card's panel column, recomputed on every
 * viewport change.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// The CTC machine strip: a card per machine column, placed under the panel column it belongs to
/// while it follows a scene, else side by side.
/// </summary>
public partial class CtcMachineStripView : UserControl
{
    private const double ColumnWidth = 112;
    /// <summary>
    /// Pairs each column with its card so Place can ask the scene for that column's position; Build
    /// clears it together with the host's children so the two stay in step.
    /// </summary>
    private readonly List<(CtcMachineColumnViewModel Column, Control Card)> cards = new();
    private TrackEditorControl? scene;

    public CtcMachineStripView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Build();
    }

    /// <summary>Keeps the cards under their panel columns as the scene zooms and pans; null lets them sit side by side.</summary>
    public void Follow(TrackEditorControl? target)
    {
        // Detaching first stops an earlier scene's viewport changes from still moving the cards.
        if (scene is not null)
            scene.ViewportChanged -= OnViewportChanged;
        scene = target;
        if (scene is not null)
            scene.ViewportChanged += OnViewportChanged;
        Place();
    }

    private void OnViewportChanged(object? sender, EventArgs e) => Place();

    private void Build()
    {
        ColumnHost.Children.Clear();
        cards.Clear();
        // Any other data context leaves the strip empty.
        if (DataContext is not CtcMachineStripViewModel strip)
            return;
        foreach (var column in strip.Columns)
        {
            var name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(CtcMachineColumnViewModel.Name)));
            var message = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            message.Classes.Add("hint");
            message.Bind(TextBlock.TextProperty, new Binding(nameof(CtcMachineColumnViewModel.Message)));
            var staged = new TextBlock { Text = "staged", FontSize = 10 };
            staged.Bind(IsVisibleProperty, new Binding(nameof(CtcMachineColumnViewModel.IsStaged)));
            var busy = new TextBlock { Text = "coding…", FontSize = 10 };
            busy.Bind(IsVisibleProperty, new Binding(nameof(CtcMachineColumnViewModel.IsBusy)));
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(name);
            panel.Children.Add(staged);
            panel.Children.Add(busy);
            panel.Children.Add(message);
            // The column as DataContext makes the child bindings resolve against that column
            // rather than the strip.
            var card = new Border { Width = ColumnWidth, Padding = new Thickness(6), Child = panel, DataContext = column };
            card.Classes.Add("card");
            ColumnHost.Children.Add(card);
            cards.Add((column, card));
        }
        Place();
    }

    private void Place()
    {
        for (var i = 0; i < cards.Count; i++)
        {
            var (column, card) = cards[i];
            // Side-by-side fallback, for example the third card (i = 2) sits at 2 × (112 + 4) =
            // 232.
            double left = i * (ColumnWidth + 4);
            // A null x keeps the fallback; a failed translation into the host's coordinates uses
            // the scene x unchanged.
            if (scene?.ColumnScreenX(column.Column.Col) is { } x)
                left = (scene.TranslatePoint(new Point(x, 0), ColumnHost) ?? new Point(x, 0)).X;
            Canvas.SetLeft(card, left);
            Canvas.SetTop(card, 0);
        }
    }
}

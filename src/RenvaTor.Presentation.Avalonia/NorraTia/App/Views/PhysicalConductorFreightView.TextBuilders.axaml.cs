/*
 * Builds small read-only text controls in code, each a TextBlock whose Text is bound through
 * CreateBinding to a path on the inherited DataContext. Hint and detail texts get style classes so
 * styles can target them, and the range lays out two bound values around a fixed label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorraTia.App.Views;

public partial class PhysicalConductorFreightView : UserControl
{
    internal static Control CreateHintRow(string? path = null)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, CreateBinding(path));
        text.Classes.Add("hint");

        // The hint is wrapped in a Border with an 8-unit bottom margin, so callers get the Border,
        // not the TextBlock.
        var row = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Child = text
        };
        row.Classes.Add("row");
        return row;
    }

    internal static Control CreateWrappedText(string? path = null)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, CreateBinding(path));
        return text;
    }

    internal static Control CreateDetailText(string? path = null)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, CreateBinding(path));
        text.Classes.Add("detail");
        return text;
    }

    internal static Control CreateRange(string? fromPath, string? toPath)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var from = new TextBlock();
        from.Bind(TextBlock.TextProperty, CreateBinding(fromPath));
        panel.Children.Add(from);

        // The separator is plain text, not bound, so it stays the same whatever the DataContext
        // holds.
        panel.Children.Add(new TextBlock { Text = "to" });

        var to = new TextBlock();
        to.Bind(TextBlock.TextProperty, CreateBinding(toPath));
        panel.Children.Add(to);

        return panel;
    }

    private static Binding CreateBinding(string? path)
    {
        // A path-less Binding targets the DataContext itself, so a null or empty path shows the
        // whole bound object instead of one of its properties.
        return string.IsNullOrEmpty(path) ? new Binding() : new Binding(path);
    }
}

/*
 * Builds, in code, the visuals for two kinds of list item in the CTC panel: an action row and a
 * console line. Each builder returns new controls whose properties are bound to the item set as
 * their DataContext. The action row's button takes its command from the DataContext of the control
 * named Root and passes its own item as the parameter. Colours come from resource observables, so
 * they follow changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// CTC Panel view.
/// </summary>
public partial class CtcPanelView : UserControl
{
    /// <summary>
    /// Row for a list item: title and detail on the left, a status chip and an action button on the right.
    /// </summary>
    private Control BuildActionRow()
    {
        var title = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("body");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The tooltip repeats the title so that text cut off by the ellipsis can still be read.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));

        var detail = new TextBlock();
        detail.Classes.Add("detail");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var info = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        info.Children.Add(title);
        info.Children.Add(detail);

        var chipText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        chipText.Bind(TextBlock.TextProperty, new Binding("Status"));
        // The foreground follows the RspCream resource and updates if that resource changes.
        chipText.Bind(TextBlock.ForegroundProperty, chipText.GetResourceObservable("RspCream"));

        var chip = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = chipText,
        };
        chip.Classes.Add("chip");
        Grid.SetColumn(chip, 1);

        var action = new Button
        {
            FontSize = 11,
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        action.Classes.Add("ghost");
        Grid.SetColumn(action, 2);
        action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        // The row's DataContext is the list item, so the command is resolved on Root's DataContext
        // instead; Root is looked up once, when the row is built.
        action.Bind(Button.CommandProperty, new Binding("DataContext.InvokeActionCommand")
        {
            Source = this.FindControl<Control>("Root"),
        });
        // An empty binding passes the row's own item as the command parameter.
        action.Bind(Button.CommandParameterProperty, new Binding());

        // The star column gives the text block the leftover width, so a long title is trimmed
        // rather than pushing the chip and button aside.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        grid.Children.Add(info);
        grid.Children.Add(chip);
        grid.Children.Add(action);

        var row = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid,
        };
        row.Classes.Add("row");
        return row;
    }

    /// <summary>
    /// Single wrapped line of console text.
    /// </summary>
    private static Control BuildEventLine()
    {
        var line = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
        // An empty binding shows the bound item itself as the line's text.
        line.Bind(TextBlock.TextProperty, new Binding());
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("RspCreamDim"));
        return line;
    }
}

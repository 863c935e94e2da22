/*
 * Builds row controls for the settings view's table-style lists, each row a five-column grid of
 * text cells. Each cell's text is bound by path to the row's data context, and its color comes
 * from a named resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shows a setting's name, value, unit, default and description; the first cell uses a
    /// different color resource than the other four.
    /// </summary>
    private static Control BuildSettingsRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,2*,*,*,2*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        grid.Children.Add(CreateCell(0, "Name", "RspCream"));
        grid.Children.Add(CreateCell(1, "Value", "RspCreamDim"));
        grid.Children.Add(CreateCell(2, "Unit", "RspCreamDim"));
        grid.Children.Add(CreateCell(3, "DefaultValue", "RspCreamDim"));
        grid.Children.Add(CreateCell(4, "Description", "RspCreamDim"));

        return grid;
    }

    /// <summary>
    /// One milestone row of the first-run list, in the same five columns as a settings row: the
    /// milestone, when it was reached, the time and clicks since sign-in, and whether it was sent.
    /// </summary>
    private static Control BuildFirstRunLine()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,2*,*,*,2*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        grid.Children.Add(CreateCell(0, "Title", "RspCream"));
        grid.Children.Add(CreateCell(1, "When", "RspCreamDim"));
        grid.Children.Add(CreateCell(2, "Elapsed", "RspCreamDim"));
        grid.Children.Add(CreateCell(3, "Clicks", "RspCreamDim"));
        grid.Children.Add(CreateCell(4, "Sent", "RspCreamDim"));

        return grid;
    }

    private static TextBlock CreateCell(int column, string path, string foregroundKey)
    {
        var textBlock = new TextBlock { FontSize = 12 };
        Grid.SetColumn(textBlock, column);
        // A binding with only a path resolves against the DataContext the cell inherits, so the
        // row must sit where its DataContext is the item being shown.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        // The resource is looked up from this control's place in the tree, and the color updates
        // when that resource changes.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(foregroundKey));
        return textBlock;
    }
}

/*
 * Builds the list item templates for the speed-profile view in code, as static IDataTemplate
 * fields whose lambdas create new controls for each realized item. Text templates bind one
 * property of the item and take their foreground from a shared brush resource. The hint template
 * shows the item itself inside a styled row. The measurement template lays out three two-way text
 * inputs whose enabled state follows the containing ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class LocomotiveSpeedProfilesView : UserControl
{
    /// <summary>
    /// The brush is resolved through the text block's own resource lookup, so it becomes available
    /// once the control is in the tree and follows later resource changes.
    /// </summary>
    private const string CreamBrushKey = "RspCream";

    /// <summary>
    /// The factory ignores both arguments; binding paths resolve against whatever item the host
    /// sets as DataContext.
    /// </summary>
    private static readonly IDataTemplate NameTemplate =
        new FuncDataTemplate<object>((_, _) => CreateCreamText("Name"));

    private static readonly IDataTemplate DisplayNameTemplate =
        new FuncDataTemplate<object>((_, _) => CreateCreamText("DisplayName"));

    private static readonly IDataTemplate SelectedDisplayNameTemplate =
        new FuncDataTemplate<object>((_, _) => CreateCreamText("DisplayName"));

    private static readonly IDataTemplate LabelTemplate =
        new FuncDataTemplate<object>((_, _) => CreateCreamText("Label"));

    private static readonly IDataTemplate HintRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateHintRow());

    private static readonly IDataTemplate TitleTemplate =
        new FuncDataTemplate<object>((_, _) => CreateCreamText("Title"));

    private static readonly IDataTemplate MeasurementRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateMeasurementRow());

    private static TextBlock CreateCreamText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(CreamBrushKey));
        return text;
    }

    private static Control CreateHintRow()
    {
        var hint = new TextBlock();
        // A Binding with no path targets the whole DataContext, so the item itself becomes the
        // displayed text.
        hint.Bind(TextBlock.TextProperty, new Binding());
        hint.Classes.Add("hint");

        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Child = hint
        };
        border.Classes.Add("row");
        return border;
    }

    private static Control CreateMeasurementRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        grid.Children.Add(CreateInput(0, "Step", "Step", "Command step"));
        grid.Children.Add(CreateInput(1, "DistanceMm", "mm", "Measured distance in millimetres"));
        grid.Children.Add(CreateInput(2, "ElapsedSeconds", "seconds", "Elapsed time in seconds"));
        return grid;
    }

    private static TextBox CreateInput(int column, string path, string placeholder, string automationName)
    {
        var input = new TextBox();
        input.Classes.Add("input");
        // Column 0 is the Grid default, so only later columns need setting.
        if (column > 0)
        {
            Grid.SetColumn(input, column);
        }

        input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        input.PlaceholderText = placeholder;
        AutomationProperties.SetName(input, automationName);
        // This binds to the ancestor ItemsControl's DataContext rather than the row item, so one
        // IsEditable value on the list's view model enables or disables every input in every row.
        input.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        return input;
    }
}

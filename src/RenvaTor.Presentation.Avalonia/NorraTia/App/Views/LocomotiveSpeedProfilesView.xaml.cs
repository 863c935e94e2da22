/*
 * Creates measurement rows in code: a three-column grid of text boxes that two-way bind to Step,
 * DistanceMm and ElapsedSeconds on the row's data context. Each box's enabled state binds to
 * CanEdit on the nearest enclosing ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;

namespace NorraTia.App.Views;

public partial class LocomotiveSpeedProfilesView : UserControl
{
    /// <summary>
    /// Builds one measurement row: command step, measured distance (mm) and elapsed time (s).
    /// </summary>
    internal static Grid BuildMeasurementRow()
    {
        // The step column is fixed at 80 pixels, distance and time share the rest equally, and the
        // bottom margin spaces stacked rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // Each column index must fall within the three column definitions.
        grid.Children.Add(CreateMeasurementInput(0, "Step", "Step", "Command step"));
        grid.Children.Add(CreateMeasurementInput(1, "DistanceMm", "mm", "Measured distance in millimetres"));
        grid.Children.Add(CreateMeasurementInput(2, "ElapsedSeconds", "seconds", "Elapsed time in seconds"));

        return grid;
    }

    private static TextBox CreateMeasurementInput(int column, string valuePath, string placeholder, string automationName)
    {
        var input = new TextBox();
        input.Classes.Add("input");
        Grid.SetColumn(input, column);
        // The path resolves against the data context the text box inherits from the row.
        input.Bind(TextBox.TextProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });
        input.PlaceholderText = placeholder;
        // Gives assistive technologies a fuller name than the short placeholder text.
        AutomationProperties.SetName(input, automationName);

        // Editing is allowed only when the account view model of the surrounding list permits it.
        input.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.CanEdit")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });

        return input;
    }
}

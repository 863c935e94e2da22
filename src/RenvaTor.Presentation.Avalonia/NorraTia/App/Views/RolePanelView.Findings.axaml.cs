/*
 * Builds the role panel's visuals in code: column header text, one findings row, the text inside
 * each row cell, and a detail card for the selected finding. The row and card bind to view-model
 * paths such as Severity, IsApproximate, Cells and SelectedFinding. Header and cell text bind to
 * the item itself. All brushes come from resource keys through one shared helper. Headers and
 * cells share a 140-unit width, so headings line up with row cells.
 */
namespace NorraTia.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;

/// <summary>
/// One configured role's inspection panel: column headers, the findings feed
/// and the selected finding's detail card. The row models' <c>Severity</c>
/// color-codes the feed through <see cref="SeverityBandBrushConverter"/>.
/// </summary>
public partial class RolePanelView : UserControl
{
    internal static Control BuildColumnHeaderText()
    {
        var text = new TextBlock();
        // An empty binding path shows the data context itself, so each header item is rendered as
        // its own text.
        text.Bind(TextBlock.TextProperty, new Binding());
        // Matches the 140-unit width in BuildCellText so each heading sits over its column.
        text.Width = 140d;
        text.FontSize = 11d;
        text.FontWeight = FontWeight.SemiBold;
        BindResource(text, TextBlock.ForegroundProperty, "Rsp.TextLo");
        return text;
    }

    internal static Control BuildFindingRow()
    {
        var row = new DockPanel { Margin = new Thickness(0d, 2d, 0d, 2d) };

        // The band and badge are added before the cells because a DockPanel by default lets its
        // last child fill the remaining width.
        var band = new Border();
        row.Children.Add(band);
        DockPanel.SetDock(band, Dock.Left);
        band.Width = 4d;
        band.Margin = new Thickness(0d, 0d, 6d, 0d);
        band.CornerRadius = new CornerRadius(2d);
        band.Bind(Border.BackgroundProperty, new Binding("Severity") { Converter = SeverityBandBrushConverter.Instance });

        var approx = new Border();
        row.Children.Add(approx);
        DockPanel.SetDock(approx, Dock.Right);
        approx.Classes.Add("approx");
        // Shown only when the row's IsApproximate is true; the "approx" class lets styles target
        // it.
        approx.Bind(Visual.IsVisibleProperty, new Binding("IsApproximate"));
        approx.Child = new TextBlock { Text = "≈ est." };

        var cells = new ItemsControl();
        row.Children.Add(cells);
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        cells.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
        // Each string in Cells becomes one fixed-width text block, laid out left to right.
        cells.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildCellText());

        return row;
    }

    internal static Control BuildCellText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding());
        text.Width = 140d;
        text.FontSize = 12d;
        // No wrapping keeps each value on one line inside its fixed width instead of making the
        // row taller.
        text.TextWrapping = TextWrapping.NoWrap;
        BindResource(text, TextBlock.ForegroundProperty, "Rsp.TextHi");
        return text;
    }

    internal static Control BuildFindingDetailCard()
    {
        var card = new Border();
        BindResource(card, Border.BackgroundProperty, "Rsp.Surface");
        card.CornerRadius = new CornerRadius(6d);
        card.Margin = new Thickness(4d);
        card.Padding = new Thickness(10d);
        // IsNotNull hides the whole card while no finding is selected.
        card.Bind(Visual.IsVisibleProperty, new Binding("SelectedFinding") { Converter = ObjectConverters.IsNotNull });

        var stack = new StackPanel();
        card.Child = stack;

        var title = new TextBlock();
        stack.Children.Add(title);
        title.Classes.Add("sectionTitle");
        // Title binds on the panel's own data context, while the message and hint read through
        // SelectedFinding.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var message = new TextBlock();
        stack.Children.Add(message);
        message.Bind(TextBlock.TextProperty, new Binding("SelectedFinding.Message"));
        message.TextWrapping = TextWrapping.Wrap;
        message.FontSize = 12d;
        BindResource(message, TextBlock.ForegroundProperty, "Rsp.TextHi");

        var hint = new TextBlock();
        stack.Children.Add(hint);
        hint.Bind(TextBlock.TextProperty, new Binding("SelectedFinding.Hint"));
        hint.FontSize = 11d;
        hint.FontStyle = FontStyle.Italic;
        BindResource(hint, TextBlock.ForegroundProperty, "Rsp.TextLo");

        return card;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}

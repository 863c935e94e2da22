using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// Role Panel: a read-only checklist with one card per service role. Each card shows a title,
/// a row of missing-status chips and its grid rows. Status lines can carry an "≈ est." badge,
/// and decision buttons are tinted with the panel's accent colour.
/// </summary>
public partial class RolePanelView : UserControl
{
    /// <summary>
    /// One labelled status line: caption on the left, estimate badge on the right, value in the rest.
    /// </summary>
    private static Control BuildStatusLine()
    {
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

        // The fixed 90-pixel width keeps the values of stacked status lines aligned in one column.
        var caption = new TextBlock { FontSize = 11, Width = 90 };
        DockPanel.SetDock(caption, Dock.Left);
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        // DynamicResource re-reads the brush whenever the resource changes, so a theme swap
        // recolours the line without rebuilding it.
        caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Rsp.TextLo"));
        line.Children.Add(caption);

        var approxBadge = new Border();
        DockPanel.SetDock(approxBadge, Dock.Right);
        approxBadge.Classes.Add("approx");
        // The badge stays docked right even when hidden. Because it is added before the value, the
        // value fills whatever width is left.
        approxBadge.Bind(Visual.IsVisibleProperty, new Binding("IsApproximate"));
        approxBadge.Child = new TextBlock { Text = "≈ est." };
        line.Children.Add(approxBadge);

        var value = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Rsp.TextHi"));
        line.Children.Add(value);

        return line;
    }

    private static Panel BuildWrapItemsPanel() => new WrapPanel();

    /// <summary>
    /// A decision button; the primary one is also the default (Enter) button.
    /// </summary>
    private static Control BuildDecisionButton()
    {
        var button = new Button();
        button.Classes.Add("decision");
        button.BindClass("primary", new Binding("IsPrimary"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        // IsPrimary drives both the "primary" style class and IsDefault, so the tinted primary
        // button is also the one Enter activates.
        button.Bind(Button.IsDefaultProperty, new Binding("IsPrimary"));
        button.Bind(Button.IsCancelProperty, new Binding("IsCancel"));
        // Looks up the nearest ItemsControl ancestor, which is the one listing the buttons, and
        // reads its DataContext's Accent, since the button's own DataContext is the decision item.
        // The converter turns that value into a brush.
        button.Bind(TemplatedControl.BackgroundProperty, new Binding("DataContext.Accent")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            Converter = AccentBrushConverter.Instance,
        });
        return button;
    }

    /// <summary>
    /// A role card: title, missing-status chips and the role's grid rows.
    /// </summary>
    private static Control BuildSectionCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(4),
            Padding = new Thickness(10),
        };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Rsp.Surface"));

        var content = new StackPanel();
        card.Child = content;

        var title = new TextBlock();
        title.Classes.Add("sectionTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var missingChips = new ItemsControl
        {
            Margin = new Thickness(10, 0, 0, 4),
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipItemsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildMissingChip()),
        };
        // Missing and Rows are read through the Section property of the card's item, not from the
        // item itself.
        missingChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Section.Missing"));
        content.Children.Add(missingChips);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PanelGridRow>((_, _) => BuildGridRow()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Section.Rows"));
        content.Children.Add(rows);

        return card;
    }

    /// <summary>
    /// A horizontal StackPanel never wraps, so a long chip list runs past the card's width instead
    /// of flowing to a new line.
    /// </summary>
    private static Panel BuildChipItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>One missing-status chip; the item is the status text itself.</summary>
    private static Control BuildMissingChip()
    {
        var chip = new Border { Classes = { "approx" } };
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding());
        chip.Child = text;
        return chip;
    }

    /// <summary>One grid row: its cells in fixed-width columns, then the estimate badge.</summary>
    private static Control BuildGridRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var approxBadge = new Border();
        DockPanel.SetDock(approxBadge, Dock.Right);
        approxBadge.Classes.Add("approx");
        approxBadge.Bind(Visual.IsVisibleProperty, new Binding("IsApprox"));
        approxBadge.Child = new TextBlock { Text = "≈ est." };
        row.Children.Add(approxBadge);
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipItemsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildCellText()),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        row.Children.Add(cells);
        return row;
    }
}

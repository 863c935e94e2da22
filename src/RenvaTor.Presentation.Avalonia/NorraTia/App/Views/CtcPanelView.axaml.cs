/*
 * Builds in code the controls for the panel's item templates: a name with a review badge, a
 * horizontal items panel, a padded name label and an action card with a Set button. Each method
 * returns a new control tree whose bindings resolve against the DataContext of the item it is
 * built for. Colours follow named resources, so one builder serves every item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorraTia.App.Views;

public partial class CtcPanelView : UserControl
{
    private static Control BuildReviewItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var label = new TextBlock();
        panel.Children.Add(label);
        // The path resolves against the item's DataContext, so each row shows its own DisplayName.
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var badge = new TextBlock();
        panel.Children.Add(badge);
        badge.Text = "needs review";
        badge.FontSize = 10;
        badge.VerticalAlignment = VerticalAlignment.Center;
        // The resource observable looks up RspFix from the badge's place in the tree and pushes
        // new values if that resource changes.
        badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable("RspFix"));
        // Every item gets the badge; only its visibility follows NeedsReview.
        badge.Bind(Visual.IsVisibleProperty, new Binding("NeedsReview"));

        return panel;
    }

    private static Panel BuildItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
    }

    private static Control BuildLabelItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        text.Padding = new Thickness(12, 6, 12, 6);
        text.FontSize = 13;
        return text;
    }

    private static Control BuildActionCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = new ImmutableSolidColorBrush(0x0DFFF8EBu),
            BorderThickness = new Thickness(1)
        };
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("RspGlassBorder"));

        var dock = new DockPanel();
        card.Child = dock;

        var setButton = new Button();
        dock.Children.Add(setButton);
        // The button is added and docked right before the details panel because a DockPanel's last
        // child fills the space left over. Reversing the order would let the text take the whole
        // card.
        DockPanel.SetDock(setButton, Dock.Right);
        setButton.Classes.Add("ghost");
        setButton.Content = "Set";
        setButton.VerticalAlignment = VerticalAlignment.Center;
        setButton.Bind(Button.CommandProperty, new Binding("SetCommand"));

        // The right margin keeps wrapped text 8 units clear of the button.
        var details = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 8, 0)
        };
        dock.Children.Add(details);

        var title = new TextBlock();
        details.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 13;
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));

        var detail = new TextBlock();
        details.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.FontSize = 11;
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("RspCreamDim"));

        return card;
    }
}

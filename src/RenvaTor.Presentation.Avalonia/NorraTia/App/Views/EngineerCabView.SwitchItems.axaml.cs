/*
 * Builds, entirely in code, the visual for one switch item. A header shows the item's Name beside
 * its Id and Position. Below it, Normal and Reverse buttons call commands on the enclosing view's
 * data context and pass the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// Each call returns a fresh control tree with no DataContext of its own, so its bindings
    /// resolve against the switch item it inherits from its host.
    /// </summary>
    private static Control BuildSwitchItem()
    {
        var title = new TextBlock();
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontSize = 12;
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        // A resource observable keeps the brush in step when the resource changes, unlike a
        // one-time lookup.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Rsp.TextHi"));

        var detail = new TextBlock();
        Grid.SetColumn(detail, 1);
        detail.FontSize = 11;
        detail.Margin = new Thickness(8, 0, 0, 0);
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Rsp.TextLo"));

        var idRun = new Run();
        idRun.Bind(Run.TextProperty, new Binding("Id"));
        detail.Inlines!.Add(idRun);
        // With Id "S12" and Position "Normal", these pieces render "S12  ·  Normal".
        detail.Inlines.Add(" ");
        detail.Inlines.Add(new Run { Text = " · " });
        detail.Inlines.Add(" ");
        var positionRun = new Run();
        positionRun.Bind(Run.TextProperty, new Binding("Position"));
        detail.Inlines.Add(positionRun);

        // The title takes the leftover width and wraps, while the detail stays at its natural
        // width on the right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        header.Children.Add(title);
        header.Children.Add(detail);

        var normalButton = new Button();
        Grid.SetColumn(normalButton, 0);
        normalButton.Content = "Normal";
        normalButton.Bind(Button.CommandProperty, CabCommandBinding("SetSwitchNormalCommand"));
        // An empty binding yields the item's own DataContext, so the command receives the switch
        // item.
        normalButton.Bind(Button.CommandParameterProperty, new Binding());

        var reverseButton = new Button();
        Grid.SetColumn(reverseButton, 1);
        reverseButton.Content = "Reverse";
        reverseButton.Bind(Button.CommandProperty, CabCommandBinding("SetSwitchReverseCommand"));
        reverseButton.Bind(Button.CommandParameterProperty, new Binding());

        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
        };
        buttons.Children.Add(normalButton);
        buttons.Children.Add(reverseButton);

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(header);
        stack.Children.Add(buttons);

        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Child = stack,
        };
        border.Classes.Add("surface");
        return border;
    }

    /// <summary>
    /// The nearest UserControl ancestor is the first one found walking up the tree, so the path
    /// reads the command from that control's DataContext rather than the item's.
    /// </summary>
    private static Binding CabCommandBinding(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };
    }
}

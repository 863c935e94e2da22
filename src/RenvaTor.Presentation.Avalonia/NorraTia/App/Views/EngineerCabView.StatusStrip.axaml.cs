/*
 * Builds the engineer cab's status strip in code rather than markup, as a data template that pairs
 * a title and mode on the left with speed, speed limit and forward distance on the right. Text
 * values come from bindings on the strip's data context, and every color comes from a themed
 * resource. Two templates that share one builder supply horizontal wrapping panels for item lists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so each use builds a fresh strip and the bindings
    /// resolve against whatever data context it is given.
    /// </summary>
    internal static readonly FuncDataTemplate<object> StatusStripTemplate = new((_, _) => BuildStatusStrip());

    /// <summary>
    /// This and the secondary panel template share one builder, but each call returns a new
    /// WrapPanel, so no panel instance is shared.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(BuildHorizontalWrapPanel);

    internal static readonly FuncTemplate<Panel?> SecondaryHorizontalItemsPanel = new(BuildHorizontalWrapPanel);

    private static Control BuildStatusStrip()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "Rsp.TextHi");

        var mode = new TextBlock { FontSize = 12 };
        BindResource(mode, TextBlock.ForegroundProperty, "Rsp.TextLo");
        mode.Inlines!.Add(new Run { Text = "mode " });
        mode.Inlines.Add(" ");
        var modeValue = new Run();
        modeValue.Bind(Run.TextProperty, new Binding("Mode"));
        // The label stays in the dimmer color while the bound value overrides it with the brighter
        // one.
        BindResource(modeValue, TextElement.ForegroundProperty, "Rsp.TextHi");
        mode.Inlines.Add(modeValue);

        var left = new StackPanel { Spacing = 2 };
        Grid.SetColumn(left, 0);
        left.Children.Add(title);
        left.Children.Add(mode);

        var speed = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontSize = 18 };
        BindResource(speed, TextBlock.ForegroundProperty, "Rsp.TextHi");
        var speedValue = new Run();
        speedValue.Bind(Run.TextProperty, new Binding("Speed"));
        // The speed reads as "Speed / SpeedLimit", so values 80 and 120 show "80 / 120" with only
        // the slash dimmed.
        speed.Inlines!.Add(speedValue);
        speed.Inlines.Add(" ");
        var separator = new Run { Text = "/" };
        BindResource(separator, TextElement.ForegroundProperty, "Rsp.TextLo");
        speed.Inlines.Add(separator);
        speed.Inlines.Add(" ");
        var limitValue = new Run();
        limitValue.Bind(Run.TextProperty, new Binding("SpeedLimit"));
        // The limit has no color of its own, so it takes the brighter color set on its parent
        // block.
        speed.Inlines.Add(limitValue);

        var forward = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontSize = 11 };
        BindResource(forward, TextBlock.ForegroundProperty, "Rsp.TextLo");
        forward.Inlines!.Add(new Run { Text = "fwd" });
        forward.Inlines.Add(" ");
        var forwardValue = new Run();
        forwardValue.Bind(Run.TextProperty, new Binding("ForwardDistance"));
        BindResource(forwardValue, TextElement.ForegroundProperty, "Rsp.TextHi");
        forward.Inlines.Add(forwardValue);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        Grid.SetColumn(right, 1);
        right.Children.Add(speed);
        right.Children.Add(forward);

        // The star column takes the leftover width and the auto column fits the right-hand stack.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(left);
        grid.Children.Add(right);

        var border = new Border { Margin = new Thickness(0, 0, 0, 8), Child = grid };
        // The class lets styles target the strip; the margin spaces it from content below.
        border.Classes.Add("surface");
        return border;
    }

    private static Panel? BuildHorizontalWrapPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}

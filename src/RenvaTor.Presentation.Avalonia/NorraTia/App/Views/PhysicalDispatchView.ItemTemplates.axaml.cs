/*
 * Builds item templates and an items panel in code for the partial view, each creating new
 * controls bound by property name to the item's data context. The template fields are static and
 * shared, but every build call makes fresh controls. All templates go through a few private
 * factories: plain bound text, body-styled text, a horizontal label/value pair, a bordered body
 * row and a checkbox that writes its selection back to the item.
 */
namespace NorraTia.App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

public partial class PhysicalDispatchView
{
    /// <summary>
    /// Binds the whole item rather than one of its properties, so it suits items that are
    /// themselves text.
    /// </summary>
    internal static readonly FuncDataTemplate<object> BodyTextTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBodyText());

    internal static readonly FuncDataTemplate<object> TitleTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Title"));

    internal static readonly FuncDataTemplate<object> SubtitleTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Subtitle"));

    internal static readonly FuncDataTemplate<object> StatusTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Status"));

    internal static readonly FuncDataTemplate<object> LabelValueTemplate =
        new FuncDataTemplate<object>((_, _) => CreateLabelValue());

    internal static readonly FuncDataTemplate<object> BodyRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBodyRow());

    internal static readonly FuncDataTemplate<object> SecondStatusTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Status"));

    internal static readonly FuncDataTemplate<object> SummaryTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Summary"));

    internal static readonly FuncDataTemplate<object> DetailTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Detail"));

    /// <summary>
    /// A new WrapPanel per call, so each items control gets its own panel and items wrap onto new
    /// lines.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> WrapItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    internal static readonly FuncDataTemplate<object> SelectableOptionTemplate =
        new FuncDataTemplate<object>((_, _) => CreateSelectableOption());

    private static TextBlock CreateBodyText()
    {
        var text = new TextBlock();
        // A binding with no path targets the data context itself.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.Classes.Add("body");
        return text;
    }

    private static TextBlock CreateBoundText(string path)
    {
        var text = new TextBlock();
        // The path names a property read from each item's data context.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static StackPanel CreateLabelValue()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };
        // Label is added first, so it sits left of the value with 8 px between them.
        panel.Children.Add(CreateBoundText("Label"));
        panel.Children.Add(CreateBoundText("Value"));
        return panel;
    }

    private static Border CreateBodyRow()
    {
        var border = new Border
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };
        border.Classes.Add("row");
        border.Child = CreateBodyText();
        return border;
    }

    private static CheckBox CreateSelectableOption()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // Two-way mode writes ticks back to the item's IsSelected property.
        checkBox.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        // 16 px on the right and 4 px below space neighbouring options apart.
        checkBox.Margin = new Thickness(0.0, 0.0, 16.0, 4.0);
        return checkBox;
    }
}

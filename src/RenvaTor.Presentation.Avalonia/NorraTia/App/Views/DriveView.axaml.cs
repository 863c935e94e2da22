/*
 * Code-behind for the drive panel: it lets Escape cancel destination picking and builds the
 * controls for several item templates in code. The chip, summary, label and message templates
 * resolve their binding paths against whatever item they are handed, so each item must expose the
 * named properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class DriveView : UserControl
{
    /// <summary>
    /// Layout and bindings live in the XAML; the drive view model comes from DataContext.
    /// </summary>
    public DriveView()
    {
        InitializeComponent();
    }

    /// <summary>Escape clears the prompt that asks where the engine should run to.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Any other key, or any other DataContext state, returns after the base handler and leaves
        // the event unhandled, so it keeps routing.
        if (e.Key != Key.Escape || DataContext is not DriveViewModel { IsPickingDestination: true } drive) return;
        drive.CancelRunToCommand.Execute(null);
        // Marking it handled stops the Escape press from reaching ancestor handlers once the
        // cancel has run.
        e.Handled = true;
    }

    /// <summary>
    /// FuncDataTemplate&lt;object&gt; accepts any item; the shown TextBlock reads the item's Label
    /// property.
    /// </summary>
    private static readonly IDataTemplate LabelTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    });

    /// <summary>
    /// A WrapPanel lets chips flow onto new rows instead of overflowing horizontally.
    /// </summary>
    private static readonly ITemplate<Panel?> PrimaryChipsPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// The primary and secondary chip templates produce identical buttons through CreateChip.
    /// </summary>
    private static readonly IDataTemplate PrimaryChipTemplate = new FuncDataTemplate<object>((_, _) => CreateChip());

    private static readonly ITemplate<Panel?> SecondaryChipsPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate SecondaryChipTemplate = new FuncDataTemplate<object>((_, _) => CreateChip());

    private static readonly IDataTemplate SummaryTemplate = new FuncDataTemplate<object>((_, _) => CreateSummary());

    private static readonly ITemplate<Panel?> HorizontalPanelTemplate = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2
    });

    private static readonly IDataTemplate MessageTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 13
        };
        text.Bind(TextBlock.TextProperty, new Binding("Message"));
        return text;
    });

    /// <summary>
    /// Each chip binds to the item's Label, IsSelected and SelectCommand, so clicking invokes the
    /// item's own command.
    /// </summary>
    private static Control CreateChip()
    {
        var button = new Button();
        button.Classes.Add("ghost");
        // The "selected" class is added or removed as IsSelected changes, alongside the fixed
        // "ghost" class.
        button.BindClass("selected", new Binding("IsSelected"), null!);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Padding = new Thickness(8, 4, 8, 4);
        // Right and bottom margins of 4 space chips apart both within a row and between wrapped
        // rows.
        button.Margin = new Thickness(0, 0, 4, 4);
        button.MinWidth = 42;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        return button;
    }

    private static Control CreateSummary()
    {
        var panel = new StackPanel { Spacing = 2 };

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 14;
        title.FontWeight = FontWeight.SemiBold;
        // Binding to the resource observable keeps the foreground tracking the RspCream resource
        // as it resolves or changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        panel.Children.Add(title);

        var detail = new TextBlock();
        detail.Classes.Add("detail");
        var firstRun = new Run();
        firstRun.Bind(Run.TextProperty, new Binding("Detail"));
        detail.Inlines!.Add(firstRun);
        // The space, two-space run and space put four spaces between Detail and Meta.
        detail.Inlines.Add(" ");
        detail.Inlines.Add(new Run { Text = "  " });
        detail.Inlines.Add(" ");
        var secondRun = new Run();
        secondRun.Bind(Run.TextProperty, new Binding("Meta"));
        detail.Inlines.Add(secondRun);
        panel.Children.Add(detail);

        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Classes.Add("detail");
        note.FontWeight = FontWeight.SemiBold;
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("RspAccent"));
        // The note is shown only while HasNote is true.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        panel.Children.Add(note);

        return panel;
    }
}

/*
 * Builds a bordered card for a recovered run in code, with every text and button bound by property
 * name to the card's inherited data context. BuildRecoveredRunCard stacks wrapped text blocks made
 * by CreateWrappedText, then adds resume and cancel buttons whose commands and visibility come
 * from that context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    private static Control BuildRecoveredRunCard()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Padding = new Thickness(12, 12, 12, 12),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The brush follows the "RspCream" resource through an observable, so it updates whenever
        // that resource resolves or changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("RspCream"));

        var panel = new StackPanel { Spacing = 8 };
        border.Child = panel;

        var title = CreateWrappedText("Title");
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(title);

        var status = CreateWrappedText("StatusText");
        status.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(status);

        panel.Children.Add(CreateWrappedText("Summary"));

        var warning = CreateWrappedText("WarningText");
        // The warning line hides when HasWarning is false.
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        panel.Children.Add(warning);

        panel.Children.Add(CreateWrappedText("DetailText"));

        var actions = new WrapPanel();
        panel.Children.Add(actions);

        // The right margin of 8 keeps a gap before the cancel button when both share a row.
        var resumeButton = new Button
        {
            Content = "Resume recovered run",
            Margin = new Thickness(0, 0, 8, 0),
        };
        resumeButton.Bind(Button.CommandProperty, new Binding("ResumeCommand"));
        resumeButton.Bind(Visual.IsVisibleProperty, new Binding("CanResume"));
        actions.Children.Add(resumeButton);

        var cancelButton = new Button
        {
            Content = "Cancel run",
        };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("CanCancel"));
        actions.Children.Add(cancelButton);

        return border;
    }

    private static TextBlock CreateWrappedText(string path)
    {
        var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The binding names no source, so it resolves against whatever DataContext the card
        // inherits.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }
}

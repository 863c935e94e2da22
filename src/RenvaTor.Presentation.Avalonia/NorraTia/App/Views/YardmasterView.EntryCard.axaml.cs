/*
 * Builds in code a bordered card whose text is bound by path to the inherited data context. The
 * card shows a semibold title, a muted detail line that joins two bound values with a middle dot,
 * and a muted trailing value in a right-hand column. The border and text colours come from theme
 * resources looked up through resource observables.
 */
using NorraTia.App.Workflow;
using NorraTia.App.Workflow.Direction;
using NorraTia.App.Workflow.Train;
using NorraTia.Domain.RenvaTor;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.App.Workflow.Track;
using NorraTia.App.Workflow.Block;
using NorraTia.App.Workflow.Validation;
using NorraTia.App.Workflow.Hardware;
using NorraTia.App.Workflow.Broadcast;
using NorraTia.Domain.Contracts.RenvaTor;
using NorraTia.Domain.Models;
using RenvaTor.Runtime.Contracts;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using NorraTia.App.TrackEditor;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.ViewModels;
using NorraTia.Desktop.Theme;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace NorraTia.App.Views;

public partial class YardmasterView : UserControl
{
    /// <summary>A compact card: a title line, a muted detail line of two values and a
    /// muted trailing value in its own column.</summary>
    private static Border BuildEntryCard(string titlePath, string detailPath, string subDetailPath, string trailingPath)
    {
        // The background is a fixed colour value, unlike the border and text, which come from
        // theme resources.
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x0DFFF8EB)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 0, 5)
        };
        // The resource observable resolves the brush from the card's place in the control tree. It
        // updates once the card is attached or when the resources change.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("RspGlassBorder"));

        var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        // Each path binding resolves against whatever data context the card inherits where it is
        // placed.
        title.Bind(TextBlock.TextProperty, new Binding(titlePath));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));

        var detail = new TextBlock { FontSize = 10 };
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("RspCreamMuted"));
        // Two runs let both values share one TextBlock. The dot between them is literal text and
        // is not bound.
        var detailRun = new Run();
        detailRun.Bind(Run.TextProperty, new Binding(detailPath));
        var subDetailRun = new Run();
        subDetailRun.Bind(Run.TextProperty, new Binding(subDetailPath));
        detail.Inlines!.Add(detailRun);
        detail.Inlines.Add(new Run { Text = " · " });
        detail.Inlines.Add(subDetailRun);

        var text = new StackPanel();
        Grid.SetColumn(text, 0);
        text.Children.Add(title);
        text.Children.Add(detail);

        // Centred vertically so the single trailing value lines up with the middle of the two-line
        // text beside it.
        var trailing = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(trailing, 1);
        trailing.Bind(TextBlock.TextProperty, new Binding(trailingPath));
        trailing.Bind(TextBlock.ForegroundProperty, trailing.GetResourceObservable("RspCreamMuted"));

        // The text column takes the remaining width, and the trailing column is only as wide as
        // its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(text);
        grid.Children.Add(trailing);
        card.Child = grid;
        return card;
    }
}

/*
 * Builds in code the card that shows one throw order, for use as a data template. Each card is a
 * surface-styled border holding a title, an expired badge, a details line and an attest button.
 * Bindings resolve against the card's DataContext, so the item must expose Title, IsExpired,
 * Target, IssuedBy and IssuedAt. Colours come from resource observables, so they follow resource
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// The factory ignores its item and parameter arguments and builds new controls on every call,
    /// so no card shares controls with another.
    /// </summary>
    private static readonly FuncDataTemplate<object> ThrowOrderTemplate = new((_, _) => BuildThrowOrderCard());

    private static Control BuildThrowOrderCard()
    {
        var card = new Border { Margin = new Thickness(0, 0, 0, 6) };
        card.Classes.Add("surface");

        var body = new StackPanel { Spacing = 4 };
        card.Child = body;

        var header = new DockPanel();
        body.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Rsp.TextHi"));
        header.Children.Add(title);

        // The colour's alpha byte is zero, so the fill is transparent and only the accent border
        // and text show.
        var expiredBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(1)
        };
        DockPanel.SetDock(expiredBadge, Dock.Right);
        expiredBadge.Bind(Border.BorderBrushProperty, expiredBadge.GetResourceObservable("Rsp.Accent"));
        // The badge is shown only while IsExpired is true.
        expiredBadge.Bind(Visual.IsVisibleProperty, new Binding("IsExpired"));
        header.Children.Add(expiredBadge);

        var expiredText = new TextBlock
        {
            Text = "EXPIRED",
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        expiredText.Bind(TextBlock.ForegroundProperty, expiredText.GetResourceObservable("Rsp.Accent"));
        expiredBadge.Child = expiredText;

        var details = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("Rsp.TextLo"));
        var inlines = details.Inlines!;
        inlines.Add(new Run("→ "));
        var target = new Run();
        target.Bind(Run.TextProperty, new Binding("Target"));
        inlines.Add(target);
        inlines.Add(" ");
        inlines.Add(new Run("   ·   by "));
        var issuedBy = new Run();
        issuedBy.Bind(Run.TextProperty, new Binding("IssuedBy"));
        inlines.Add(issuedBy);
        inlines.Add(" ");
        inlines.Add(new Run("   ·   "));
        var issuedAt = new Run();
        issuedAt.Bind(Run.TextProperty, new Binding("IssuedAt"));
        inlines.Add(issuedAt);
        body.Children.Add(details);

        var attest = new Button
        {
            Content = "Attest thrown",
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 11
        };
        // The card's DataContext is the order, not the view model, so the command is looked up on
        // the nearest UserControl ancestor's DataContext.
        attest.Bind(Button.CommandProperty, new Binding("DataContext.AttestThrownCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less binding passes the card's own DataContext, the order itself, as the command
        // parameter.
        attest.Bind(Button.CommandParameterProperty, new Binding());
        body.Children.Add(attest);

        return card;
    }
}

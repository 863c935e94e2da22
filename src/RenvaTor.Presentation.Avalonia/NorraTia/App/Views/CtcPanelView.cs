/*
 * Builds a card view in code: a bordered panel with a Release button docked right and two stacked
 * text lines filling the rest. The texts and the button's command bind by name to the inherited
 * data context's CtcState, CtcDetail and ReleaseCommand. Brushes for the border and text come from
 * resources looked up by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorraTia.App.Views
{
    public partial class CtcPanelView : UserControl
    {
        private partial class XamlClosure_8
        {
            /// <summary>
            /// Each call builds and returns a new, separate tree rooted at the Border.
            /// </summary>
            public static object Build_5(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = new ImmutableSolidColorBrush(0x0DFFF8EB),
                    BorderThickness = new Thickness(1)
                };
                // Binding to the resource observable, rather than reading it once, lets the brush
                // update when the resource changes or resolves only after the card joins the
                // visual tree.
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("RspGlassBorder"));

                var dock = new DockPanel();
                card.Child = dock;

                var releaseButton = new Button
                {
                    Content = "Release",
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(releaseButton, Dock.Right);
                releaseButton.Classes.Add("ghost");
                releaseButton.Bind(Button.CommandProperty, new Binding("ReleaseCommand"));
                // The button is added before the text stack so it takes the right edge first; the
                // stack, added last, fills the remaining width because DockPanel fills with its
                // last child by default.
                dock.Children.Add(releaseButton);

                var textStack = new StackPanel
                {
                    Spacing = 2d,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                dock.Children.Add(textStack);

                var stateText = new TextBlock
                {
                    FontSize = 13d,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                // The path resolves against the DataContext inherited from the hosting control.
                stateText.Bind(TextBlock.TextProperty, new Binding("CtcState"));
                stateText.Bind(TextBlock.ForegroundProperty, stateText.GetResourceObservable("RspCream"));
                textStack.Children.Add(stateText);

                var detailText = new TextBlock
                {
                    FontSize = 11d
                };
                detailText.Bind(TextBlock.TextProperty, new Binding("CtcDetail"));
                detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("RspCreamDim"));
                textStack.Children.Add(detailText);

                return card;
            }
        }
    }
}

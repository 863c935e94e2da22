/*
 * Builds the small text controls that the session view places for each item: each static factory
 * makes a new TextBlock, sets wrapping or a bottom margin, and binds its Text to a named property
 * of the inherited DataContext or to the DataContext itself. The factories share no state, so each
 * call returns an independent control and they can run in any order. The last factory wraps its
 * text in a rounded Border whose outline colour comes from a resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    private partial class XamlClosure_58
    {
        /// <summary>
        /// Title text wraps at the available width instead of running past it. The returned control
        /// has no source of its own and reads Title from whatever DataContext it inherits once
        /// placed.
        /// </summary>
        public static object Build_34(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // If the DataContext has no Title property, the binding does not resolve and Text
            // keeps its default.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
            return textBlock;
        }

        public static object Build_35(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
            return textBlock;
        }

        public static object Build_36(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // A Binding with no path targets the DataContext object itself, so a string item shows
            // as is and other objects are converted to text. Thickness(0, 0, 0, 4) adds a 4-unit
            // gap below the text only.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_37(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding("DetailsText"));
            return textBlock;
        }

        public static object Build_38(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_39(IServiceProvider serviceProvider)
        {
            // This is the same path-less binding as Build_36, but with no margin, so consecutive
            // items sit flush.
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_40(IServiceProvider serviceProvider)
        {
            // TextWrapping is left at its default, so long text stays on one line rather than
            // wrapping.
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DetailsText"));
            return textBlock;
        }

        public static object Build_41(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // This is the same single-line pattern as Build_40, bound to VerificationText.
            textBlock.Bind(TextBlock.TextProperty, new Binding("VerificationText"));
            return textBlock;
        }

        public static object Build_42(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("ExecutionText"));
            return textBlock;
        }

        public static object Build_43(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("EvidenceText"));
            return textBlock;
        }

        public static object Build_44(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("ExecutionText"));
            // This repeats the Build_42 binding, giving a second, separate control for
            // ExecutionText.
            return textBlock;
        }

        public static object Build_45(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_46(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_47(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // This is the path-less binding again, here with a 5-unit bottom gap.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_48(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding("DetailsText"));
            return textBlock;
        }

        public static object Build_49(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // OobeResultText is shown on one line without wrapping.
            textBlock.Bind(TextBlock.TextProperty, new Binding("OobeResultText"));
            return textBlock;
        }

        public static object Build_50(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Bind(TextBlock.TextProperty, new Binding());

            // The Border is 1 unit thick on every side, has all corners rounded by 8, keeps the
            // text 10 units from its edges, and leaves 6 units below it so stacked cards do not
            // touch.
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 6),
                Child = textBlock
            };
            // The brush follows the RspCream resource through an observable, so it updates if the
            // resource changes. Until that key resolves, the brush is unset and no outline is
            // drawn.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("RspCream"));
            return border;
        }
    }
}

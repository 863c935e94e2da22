/*
 * Builds the Avalonia control trees used as templates by the physical operations view. Each
 * factory returns a new control whose text is bound to properties of the data context it is given,
 * not set directly. The row factories share one helper that wraps bound text in a border, and
 * classes on that border carry the styling. The service provider argument is never read.
 */
#nullable enable

using System;

namespace NorraTia.App.Views
{
    public partial class PhysicalOperationsView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_41
        {
            /// <summary>
            /// The binding is resolved against the block's own data context, so nothing shows until
            /// the host template supplies that context.
            /// </summary>
            private static global::Avalonia.Controls.TextBlock BuildBoundText(global::Avalonia.Data.Binding binding)
            {
                var textBlock = new global::Avalonia.Controls.TextBlock();
                textBlock.Bind(global::Avalonia.Controls.TextBlock.TextProperty, binding);
                return textBlock;
            }

            /// <summary>
            /// "title" and "body" rows differ only in the text class passed here. Each call builds
            /// new controls, because a control can have only one parent.
            /// </summary>
            private static global::Avalonia.Controls.Border BuildRow(global::Avalonia.Data.Binding binding, string textClass)
            {
                var border = new global::Avalonia.Controls.Border();
                border.Classes.Add("row");
                // A bottom-only margin of 8 spaces stacked rows apart without adding space above
                // the first row.
                border.Margin = new global::Avalonia.Thickness(0d, 0d, 0d, 8d);
                var textBlock = BuildBoundText(binding);
                textBlock.Classes.Add(textClass);
                border.Child = textBlock;
                return border;
            }

            public static object Build_10(global::System.IServiceProvider serviceProvider)
            {
                var panel = new global::Avalonia.Controls.StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6d
                };
                // Lays out one line "A to B" from two separately bound values, 6 units apart. The
                // middle word is fixed and does not follow the data.
                panel.Children.Add(BuildBoundText(new global::Avalonia.Data.Binding("LastStartTotalChangedAtText")));
                panel.Children.Add(new global::Avalonia.Controls.TextBlock { Text = "to" });
                panel.Children.Add(BuildBoundText(new global::Avalonia.Data.Binding("LastCompleteTotalChangedAtText")));
                return panel;
            }

            public static object Build_11(global::System.IServiceProvider serviceProvider)
            {
                return BuildBoundText(new global::Avalonia.Data.Binding("Title"));
            }

            public static object Build_12(global::System.IServiceProvider serviceProvider)
            {
                // A binding with no path targets the data context itself, so for a string item the
                // row shows that string.
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }

            public static object Build_13(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }

            public static object Build_14(global::System.IServiceProvider serviceProvider)
            {
                return BuildBoundText(new global::Avalonia.Data.Binding("CleanupReviewText"));
            }

            public static object Build_15(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }

            public static object Build_16(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding("Title"), "title");
            }

            public static object Build_17(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding("Title"), "title");
            }

            public static object Build_18(global::System.IServiceProvider serviceProvider)
            {
                // This row has the same shape as the title rows, but its text comes from the
                // item's Status property.
                return BuildRow(new global::Avalonia.Data.Binding("Status"), "title");
            }

            public static object Build_19(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }

            public static object Build_20(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }

            public static object Build_21(global::System.IServiceProvider serviceProvider)
            {
                return BuildRow(new global::Avalonia.Data.Binding(), "body");
            }
        }
    }
}

/*
 * Builds, in code, two item layouts for the role panel. Build_6 shows a caption, an optional
 * estimate badge, a right-hand label, a value and a detail line. Build_7 shows a title, a
 * percentage with an optional estimate badge and a thin progress bar. Each text or visibility
 * value comes from a one-property compiled binding on the item's DataContext, made by
 * CreateBinding. Each foreground comes from a theme resource through BindResource. The one
 * exception is the progress bar colour, which is read from the enclosing panel's view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class RolePanelView : UserControl
{
    private partial class XamlClosure_50
    {
        /// <summary>
        /// Lays out a header row above the value and detail lines and returns the root StackPanel.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Margin = new Thickness(0d, 4d, 0d, 4d) };

            var header = new DockPanel();
            root.Children.Add(header);

            var rightLabel = new TextBlock();
            header.Children.Add(rightLabel);
            // DockPanel places children in collection order, so this right-docked label claims the
            // right edge first. The caption row, added last, then fills the remaining width.
            DockPanel.SetDock(rightLabel, Dock.Right);
            rightLabel.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.aiqz()));
            rightLabel.FontSize = 10d;
            BindResource(rightLabel, TextBlock.ForegroundProperty, "Rsp.TextLo");

            var captionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };
            header.Children.Add(captionRow);

            var caption = new TextBlock();
            captionRow.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.airc()));
            caption.FontSize = 10d;
            caption.VerticalAlignment = VerticalAlignment.Center;
            BindResource(caption, TextBlock.ForegroundProperty, "Rsp.TextLo");

            var approxBadge = new Border();
            captionRow.Children.Add(approxBadge);
            approxBadge.Classes.Add("approx");
            // The badge is visible only while the bound property is true.
            approxBadge.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.airf()));
            approxBadge.Child = new TextBlock { Text = "≈ est." };

            var value = new TextBlock();
            root.Children.Add(value);
            value.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.airi()));
            value.FontWeight = FontWeight.SemiBold;
            BindResource(value, TextBlock.ForegroundProperty, "Rsp.TextHi");
            value.TextWrapping = TextWrapping.Wrap;

            var detail = new TextBlock();
            root.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.airl()));
            detail.FontSize = 12d;
            BindResource(detail, TextBlock.ForegroundProperty, "Rsp.TextLo");
            detail.TextWrapping = TextWrapping.Wrap;

            return root;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Margin = new Thickness(0d, 4d, 0d, 4d) };

            var header = new DockPanel();
            root.Children.Add(header);

            var percent = new TextBlock();
            header.Children.Add(percent);
            DockPanel.SetDock(percent, Dock.Right);
            var percentBinding = CreateBinding(XamlIlHelpers.airt());
            // The bound number is formatted into the text; for example, 42 shows as "42%".
            percentBinding.StringFormat = "{0}%";
            percent.Bind(TextBlock.TextProperty, percentBinding);
            BindResource(percent, TextBlock.ForegroundProperty, "Rsp.TextHi");

            var approxBadge = new Border();
            header.Children.Add(approxBadge);
            // Both right-docked children follow collection order: the percent text sits at the far
            // right and the badge just left of it. The title, added last, takes the leftover
            // width.
            DockPanel.SetDock(approxBadge, Dock.Right);
            approxBadge.Classes.Add("approx");
            approxBadge.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.airw()));
            approxBadge.Child = new TextBlock { Text = "≈ est." };

            var title = new TextBlock();
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.airz()));
            title.FontWeight = FontWeight.SemiBold;
            BindResource(title, TextBlock.ForegroundProperty, "Rsp.TextHi");
            title.TextWrapping = TextWrapping.Wrap;

            var progress = new ProgressBar();
            root.Children.Add(progress);
            // Uses the same property as the percent label, so the bar and the text show the same
            // number. With Maximum set to 100, a value of 42 fills 42% of the bar.
            progress.Bind(RangeBase.ValueProperty, CreateBinding(XamlIlHelpers.airt()));
            progress.Maximum = 100d;
            progress.Height = 4d;
            // The item's own DataContext is the row item, so this path climbs to the nearest
            // UserControl ancestor (level 0). It then casts that control's DataContext to
            // RolePanelViewModel to read a panel-wide value.
            var accentBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<RolePanelViewModel>()
                .Property(XamlIlHelpers.aipi(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The converter turns that view-model value into the brush the Foreground property
            // needs.
            accentBinding.Converter = AccentBrushConverter.Instance;
            progress.Bind(TemplatedControl.ForegroundProperty, accentBinding);

            return root;
        }

        /// <summary>
        /// The path holds a single property read from the current DataContext, and the INPC
        /// accessor updates the target whenever that object raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension CreateBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Binding to the resource observable, instead of a single lookup, lets the brush update
        /// when the resource behind the key changes, such as on a theme switch.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}

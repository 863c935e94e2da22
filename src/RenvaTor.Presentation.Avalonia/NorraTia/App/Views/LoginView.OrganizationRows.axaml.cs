/*
 * Builds the controls for one organization row in the login view, as a horizontal StackPanel
 * holding a selection indicator and a column of text. Build_2 creates the full row, while Build_1
 * and Build_3 each return only an empty StackPanel. The row's text and visibility come from
 * view-model properties through BindViewModel, and its colors come from theme keys through
 * BindResource. The two named text blocks are registered in a NameScope that is attached to the
 * row root and completed just before the row is returned.
 */
namespace NorraTia.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Runtime.CompilerServices;

public partial class LoginView : UserControl
{
    static partial class XamlClosure_24
    {
        public static object Build_1(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Controls.StackPanel();
        }

        /// <summary>
        /// Each call builds a new, independent row, with its own NameScope and its own controls.
        /// </summary>
        public static object Build_2(global::System.IServiceProvider serviceProvider)
        {
            var nameScope = new NameScope();
            var root = new global::Avalonia.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };
            // Attaching a fresh scope to this root gives every row its own names, so
            // "OrganizationDetail" and "OrganizationPlan" can appear again in other rows.
            NameScope.SetNameScope(root, nameScope);

            // The grid has no rows or columns, so the ring and the dot share one cell and the
            // 7-unit dot sits inside the 14-unit ring within a 16-unit box.
            var indicator = new Grid
            {
                Width = 16.0,
                Height = 16.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Children.Add(indicator);

            var ring = new Ellipse
            {
                Width = 14.0,
                Height = 14.0,
                StrokeThickness = 1.5
            };
            indicator.Children.Add(ring);
            BindResource(ring, Shape.StrokeProperty, "RspCreamDim", serviceProvider);

            var dot = new Ellipse
            {
                Width = 7.0,
                Height = 7.0
            };
            indicator.Children.Add(dot);
            BindResource(dot, Shape.FillProperty, "RspGreenBright", serviceProvider);
            // The dot shows only while the nearest ListBoxItem ancestor is selected, because level
            // 0 picks the first match going up the tree. This path reads an Avalonia property on
            // that item, not a view-model property.
            dot.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .VisualAncestor(typeof(ListBoxItem), 0)
                .Property(ListBoxItem.IsSelectedProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build()).ProvideValue(serviceProvider));

            var details = new global::Avalonia.Controls.StackPanel
            {
                Spacing = 2.0
            };
            root.Children.Add(details);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            details.Children.Add(title);
            title.Bind(TextBlock.TextProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqk(), serviceProvider));
            BindResource(title, TextBlock.ForegroundProperty, "RspCream", serviceProvider);

            var organizationDetail = new TextBlock
            {
                Name = "OrganizationDetail",
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            details.Children.Add(organizationDetail);
            // Registration has to happen before Complete is called at the end, so both
            // registrations come first.
            nameScope.Register("OrganizationDetail", organizationDetail);
            organizationDetail.Bind(TextBlock.TextProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqm(), serviceProvider));
            organizationDetail.Bind(Visual.IsVisibleProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqo(), serviceProvider));
            BindResource(organizationDetail, TextBlock.ForegroundProperty, "RspCreamMuted", serviceProvider);

            var organizationPlan = new TextBlock
            {
                Name = "OrganizationPlan",
                FontSize = 11.0
            };
            details.Children.Add(organizationPlan);
            nameScope.Register("OrganizationPlan", organizationPlan);
            organizationPlan.Bind(TextBlock.TextProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqq(), serviceProvider));
            organizationPlan.Bind(Visual.IsVisibleProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqs(), serviceProvider));
            BindResource(organizationPlan, TextBlock.ForegroundProperty, "RspCreamDim", serviceProvider);

            // The label text is fixed, and only its visibility follows the view model.
            var homeMarker = new TextBlock
            {
                Text = "Home organization",
                FontSize = 11.0
            };
            details.Children.Add(homeMarker);
            homeMarker.Bind(Visual.IsVisibleProperty, BindViewModel(global::CompiledAvaloniaXaml.XamlIlHelpers.adqv(), serviceProvider));
            BindResource(homeMarker, TextBlock.ForegroundProperty, "RspCreamDim", serviceProvider);

            // Completing the scope ends registration, so it must come after both Register calls.
            nameScope.Complete();
            return root;
        }

        /// <summary>
        /// Returns an empty panel, like Build_1.
        /// </summary>
        public static object Build_3(global::System.IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Controls.StackPanel();
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key, global::System.IServiceProvider serviceProvider)
        {
            // A dynamic resource looks up the key from the target's position in the tree and
            // updates the property whenever that resource changes.
            target.Bind(property, new DynamicResourceExtension(key).ProvideValue(serviceProvider));
        }

        private static CompiledBinding BindViewModel(IPropertyInfo property, global::System.IServiceProvider serviceProvider)
        {
            // The path has no explicit source, so it resolves against the control's DataContext.
            // Its INPC accessor refreshes the target only when the view model raises
            // PropertyChanged.
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()).ProvideValue(serviceProvider);
        }
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorraTia.App.Views;

public partial class OpsOperateConsoleView : UserControl
{
    private partial class XamlClosure_28
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            // MaxWidth caps each cell so a long reason wraps below the switch rather than widening
            // the row.
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 4, 4),
                MaxWidth = 260
            };

            var toggle = new ToggleButton();
            panel.Children.Add(toggle);
            toggle.Classes.Add("fn");
            toggle.Bind(ContentControl.ContentProperty, new Binding("Label"));
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive"));
            // The "!" prefix negates the bound value, so the switch is disabled exactly while
            // IsUnavailable is true.
            toggle.Bind(InputElement.IsEnabledProperty, new Binding("!IsUnavailable"));
            toggle.Bind(ToolTip.TipProperty, new Binding("UnavailableReason"));
            // The command lives on the view's DataContext, not the item, so the binding climbs to
            // the nearest UserControl ancestor to reach it.
            toggle.Bind(Button.CommandProperty, new Binding("DataContext.ToggleFunctionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // Passes the item itself, letting the one shared command know which switch was
            // pressed.
            toggle.Bind(Button.CommandParameterProperty, new Binding("."));

            var reason = new TextBlock();
            panel.Children.Add(reason);
            reason.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
            reason.Bind(Visual.IsVisibleProperty, new Binding("HasUnavailableReason"));
            // Tracks the resource, so the colour follows theme changes instead of being read once.
            reason.Bind(TextBlock.ForegroundProperty, reason.GetResourceObservable("RspOffline"));
            reason.FontSize = 10;
            reason.FontWeight = FontWeight.Bold;
            reason.TextWrapping = TextWrapping.Wrap;

            return panel;
        }
    }
}

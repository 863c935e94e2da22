/*
 * Builds three parts of the login view in code: an install status card, a stack of setup sections
 * and the run-train panel. Each builder is static and returns a new control that holds no view
 * model, so the card's bindings resolve against whatever data context it inherits once it is
 * placed in the tree. Colours come from named resources, not fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace NorraTia.App.Views
{
    public partial class LoginView : UserControl
    {
        private static Control BuildInstallStatusCard()
        {
            Border card = new Border
            {
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            card.Classes.Add("layoutCard");
            // GetResourceObservable resolves the key from the card's position in the tree and
            // pushes a new brush whenever that resource changes, so the background follows the
            // surrounding theme.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("RspCardInner"));

            StackPanel stack = new StackPanel
            {
                Spacing = 2
            };
            card.Child = stack;

            TextBlock title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
            stack.Children.Add(title);

            TextBlock notInstalled = new TextBlock
            {
                Text = "Not on this computer yet",
                FontSize = 11
            };
            // The "!" negates the bound value, so this label and the next, bound to IsInstalled,
            // show opposite install states.
            notInstalled.Bind(Visual.IsVisibleProperty, new Binding("!IsInstalled"));
            notInstalled.Bind(TextBlock.ForegroundProperty, notInstalled.GetResourceObservable("RspCreamDim"));
            stack.Children.Add(notInstalled);

            TextBlock installed = new TextBlock
            {
                Text = "On this computer",
                FontSize = 11
            };
            installed.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
            installed.Bind(TextBlock.ForegroundProperty, installed.GetResourceObservable("RspCreamDim"));
            stack.Children.Add(installed);

            return card;
        }

        private static Control BuildSetupSections()
        {
            StackPanel stack = new StackPanel
            {
                Spacing = 12
            };
            // Sections appear top to bottom in this order, 12 apart. Each call creates new
            // instances, so every call yields independent views.
            stack.Children.Add(new LocomotiveSpeedProfilesView());
            stack.Children.Add(new TrackMeasurementsView());
            stack.Children.Add(new BlockStopGeometryView());
            stack.Children.Add(new IndustrySpotsView());
            stack.Children.Add(new HardwareConnectionsView());
            stack.Children.Add(new DiscoveredHardwareView());
            return stack;
        }

        private static Control BuildRunTrainPanel()
        {
            return new RunTrainView();
        }
    }
}

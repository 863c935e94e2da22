/*
 * Builds small Avalonia control trees in code: TextBlocks, alone or inside a Border or StackPanel,
 * whose text is bound to a property of the inherited DataContext. The builders share no state and
 * can be called in any order, and each call returns a new control. Binding paths come from nameof
 * on PhysicalOperationsViewModel members, so renaming one of those properties stops the build
 * instead of leaving an empty binding. The bindings only produce text when the DataContext has
 * those members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalOperationsView : UserControl
{
    private static partial class OperationsTemplates
    {
        public static Control BuildOperatorActionHistory()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.OperatorActionHistoryList)));
            // Wrap lets long history text break across lines within the available width rather
            // than run past it.
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        public static Control BuildRailOperatorStatus()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.RailOperatorStatus)));
            return textBlock;
        }

        public static Control BuildFuelGaugeStatusPrimary()
        {
            var textBlock = new TextBlock();
            // This binds the same FuelGaugeStatus property as BuildFuelGaugeStatusSecondary, so
            // both controls show identical text.
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.FuelGaugeStatus)));
            return textBlock;
        }

        public static Control BuildFuelGaugeStatusSecondary()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.FuelGaugeStatus)));
            return textBlock;
        }

        public static Control BuildLocationSemanticsStatus()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.LocationSemanticsStatus)));
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        public static Control BuildBodyRow()
        {
            var border = new Border();
            border.Classes.Add("row");
            // Only the bottom edge gets a margin, so consecutive rows sit 8 units apart with no
            // side or top offset.
            border.Margin = new Thickness(0, 0, 0, 8);

            var body = new TextBlock();
            border.Child = body;
            // A Binding with no path binds to the DataContext object itself, so the row shows that
            // object's text form rather than one named property.
            body.Bind(TextBlock.TextProperty, new Binding());
            body.Classes.Add("body");
            return border;
        }

        public static Control BuildRoutePanelPrimary()
        {
            // Spacing of 6 separates destination, the literal "to" and next node. For example,
            // destination 12 and next node 7 display as 12 to 7.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var destination = new TextBlock();
            panel.Children.Add(destination);
            destination.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionSignedDestinationId)));

            panel.Children.Add(new TextBlock { Text = "to" });

            var nextNode = new TextBlock();
            panel.Children.Add(nextNode);
            nextNode.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionNextNodeId)));
            return panel;
        }

        public static Control BuildRouteTitleRow()
        {
            var border = new Border();
            border.Classes.Add("row");
            border.Margin = new Thickness(0, 0, 0, 8);

            var title = new TextBlock();
            border.Child = title;
            title.Classes.Add("title");
            // The Runs share one text line and get no spacing, so the literal " to " carries its
            // own spaces. With destination 12 and next node 7 the title reads "12 to 7".
            InlineCollection inlines = title.Inlines!;

            var destinationRun = new Run();
            destinationRun.Bind(Run.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionSignedDestinationId)));
            inlines.Add(destinationRun);

            inlines.Add(new Run { Text = " to " });

            var nextNodeRun = new Run();
            nextNodeRun.Bind(Run.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionNextNodeId)));
            inlines.Add(nextNodeRun);
            return border;
        }

        public static Control BuildRoutePanelSecondary()
        {
            // This builds the same horizontal destination, "to", next-node layout as
            // BuildRoutePanelPrimary.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var destination = new TextBlock();
            panel.Children.Add(destination);
            destination.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionSignedDestinationId)));

            panel.Children.Add(new TextBlock { Text = "to" });

            var nextNode = new TextBlock();
            panel.Children.Add(nextNode);
            nextNode.Bind(TextBlock.TextProperty, new Binding(nameof(PhysicalOperationsViewModel.WheelNetDetectionNextNodeId)));
            return panel;
        }
    }
}

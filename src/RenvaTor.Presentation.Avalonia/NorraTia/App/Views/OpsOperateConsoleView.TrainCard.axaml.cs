/*
 * Builds in code the visual tree of one train's control card. Plain bindings resolve against the
 * train item set as the card's DataContext, while command bindings climb to the enclosing
 * ItemsControl to reach console-level commands. BuildTrainCard stacks a header, a status line, the
 * speed and direction inputs, two action buttons and an expander holding the function buttons.
 * ConsoleCommandBinding supplies the command bindings and BindDynamicResource supplies the theme
 * brushes. Both buttons pass the train item itself as the command parameter, so a shared console
 * command can tell which train was pressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class OpsOperateConsoleView : UserControl
{
    private partial class TrainCardTemplates
    {
        /// <summary>
        /// Builds the per-train control card: name and address header,
        /// status line, speed step slider, direction picker, the
        /// control / emergency stop buttons and the function deck.
        /// </summary>
        public static Control BuildTrainCard()
        {
            // The background is a fixed color, unlike the border and text brushes, which follow
            // theme resources.
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x0DFFF8EB)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
            };
            BindDynamicResource(card, Border.BorderBrushProperty, "RspGlassBorder");

            var content = new StackPanel { Spacing = 6 };
            card.Child = content;

            // The star column gives the title all the spare width and pushes the address label to
            // the right edge at its natural size.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(header);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            BindDynamicResource(title, TextBlock.ForegroundProperty, "RspCream");
            header.Children.Add(title);

            var address = new TextBlock { FontSize = 12 };
            Grid.SetColumn(address, 1);
            address.Bind(TextBlock.TextProperty, new Binding("AddressLabel"));
            BindDynamicResource(address, TextBlock.ForegroundProperty, "RspCreamDim");
            header.Children.Add(address);

            var status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            // Hiding the status line when HasStatusMessage is false keeps an empty row from taking
            // up the panel's spacing.
            status.Bind(Visual.IsVisibleProperty, new Binding("HasStatusMessage"));
            BindDynamicResource(status, TextBlock.ForegroundProperty, "RspCreamDim");
            content.Children.Add(status);

            var speedCaption = new TextBlock { Text = "Requested speed step", FontSize = 10 };
            BindDynamicResource(speedCaption, TextBlock.ForegroundProperty, "RspCreamDim");
            content.Children.Add(speedCaption);

            // The range is 0 to 128. Avalonia binds Value two-way by default, so moving the slider
            // writes back to RequestedSpeedStep.
            var speed = new Slider { Minimum = 0, Maximum = 128 };
            speed.Bind(RangeBase.ValueProperty, new Binding("RequestedSpeedStep"));
            speed.Bind(InputElement.IsEnabledProperty, new Binding("CanOperate"));
            content.Children.Add(speed);

            // This shows the view model's own text for the step rather than the raw slider value.
            var speedLabel = new TextBlock { FontSize = 10 };
            speedLabel.Bind(TextBlock.TextProperty, new Binding("SpeedStepLabel"));
            BindDynamicResource(speedLabel, TextBlock.ForegroundProperty, "RspCreamDim");
            content.Children.Add(speedLabel);

            var directionCaption = new TextBlock { Text = "Requested direction", FontSize = 10 };
            BindDynamicResource(directionCaption, TextBlock.ForegroundProperty, "RspCreamDim");
            content.Children.Add(directionCaption);

            var direction = new ComboBox();
            // SelectedItem also binds two-way by default, so picking an entry updates
            // RequestedDirection.
            direction.Bind(ItemsControl.ItemsSourceProperty, new Binding("Directions"));
            direction.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("RequestedDirection"));
            direction.Bind(InputElement.IsEnabledProperty, new Binding("CanOperate"));
            content.Children.Add(direction);

            // The control button sits left-aligned in the stretching column, and the stop button
            // keeps its natural width at the right.
            var actions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
            };
            content.Children.Add(actions);

            var controlButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetColumn(controlButton, 0);
            controlButton.Classes.Add("ghost");
            controlButton.Bind(ContentControl.ContentProperty, new Binding("ControlButtonLabel"));
            controlButton.Bind(InputElement.IsEnabledProperty, new Binding("CanOperate"));
            // The command lives on the console's data context, not on the train item, so a plain
            // Binding would not find it.
            controlButton.Bind(Button.CommandProperty, ConsoleCommandBinding("ToggleTrainControlCommand"));
            // An empty Binding passes the card's own DataContext, which is the train item, as the
            // parameter.
            controlButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(controlButton);

            var stopButton = new Button { Content = "Emergency stop train" };
            Grid.SetColumn(stopButton, 1);
            stopButton.Classes.Add("ghost");
            // This button is gated by CanEmergencyStop rather than CanOperate, so it can stay
            // usable while the other inputs are disabled.
            stopButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEmergencyStop"));
            stopButton.Bind(Button.CommandProperty, ConsoleCommandBinding("EmergencyStopTrainCommand"));
            stopButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(stopButton);

            var functionsExpander = new Expander
            {
                Header = "Functions",
                FontSize = 11,
                Padding = new Thickness(0),
            };
            BindDynamicResource(functionsExpander, TemplatedControl.ForegroundProperty, "RspCreamDim");
            // Disabling the expander also disables every function button inside it, because
            // Avalonia children are not effectively enabled when an ancestor is disabled.
            functionsExpander.Bind(InputElement.IsEnabledProperty, new Binding("CanUseFunctions"));
            content.Children.Add(functionsExpander);

            var functions = new ItemsControl { Margin = new Thickness(0, 6, 0, 0) };
            functions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Functions"));
            functions.ItemsPanel = new FuncTemplate<Panel?>(BuildFunctionItemsPanel);
            // Both template arguments are ignored. Each generated button takes its
            // OpsFunctionButton item as DataContext, and its bindings resolve against that item.
            functions.ItemTemplate = new FuncDataTemplate<OpsFunctionButton>((_, _) => BuildFunctionButton());
            functionsExpander.Content = functions;

            return card;
        }

        /// <summary>
        /// This binds to "DataContext.&lt;name&gt;" on the nearest ItemsControl ancestor, which for
        /// these buttons is the list hosting the cards. Inside the function list it would find that
        /// inner ItemsControl instead.
        /// </summary>
        private static Binding ConsoleCommandBinding(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            };
        }

        private static void BindDynamicResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // The resource observable looks the key up through the element's resource scopes and
            // pushes new values when resources change, so the brushes follow theme switches.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}

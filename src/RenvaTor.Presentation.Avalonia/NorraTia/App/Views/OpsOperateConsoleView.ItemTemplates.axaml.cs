/*
 * Builds in code the item templates for the operations console view: menu entries, train cards
 * with function keys, turnout and turntable rows, activity lines, and a function toggle with a
 * note on why it is unavailable. Each Build_ method returns a new control tree whose plain
 * bindings resolve against the item it is shown for. Buttons reach the console's commands by
 * walking up to the nearest UserControl and binding to its DataContext, and they pass the item
 * itself as the command parameter. Build_4 uses Build_5 as the items panel and FunctionKey as the
 * item template for each train's function list.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorraTia.App.Views;

public partial class OpsOperateConsoleView : UserControl
{
    /// <summary>The console's tree is built in code (PopulateLayout); no XAML stands for it.</summary>
    private void InitializeComponent() => PopulateLayout(null!, this);

    /// <summary>
    /// Resolved by name through the view's name scope on every access rather than cached.
    /// </summary>
    private TrackEditorControl OperateScene => this.FindControl<TrackEditorControl>("OperateScene")!;

    private partial class XamlClosure_28
    {
        /// <summary>A panel picker entry: the panel's name.</summary>
        public static object Build_1(IServiceProvider serviceProvider) => MenuText();

        /// <summary>
        /// A horizontal StackPanel with 4-unit gaps; nothing is added to it here, so whatever uses
        /// it supplies the children.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider) =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        /// <summary>A menu strip entry; text is a TextBlock so the strip's selection styles apply.</summary>
        public static object Build_3(IServiceProvider serviceProvider) => MenuText();

        /// <summary>
        /// Build_1 and Build_3 share this, and each call returns a new TextBlock because a control
        /// can have only one parent.
        /// </summary>
        private static TextBlock MenuText()
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        /// <summary>A train row: name, live speed and direction, per-train stop, function keys.</summary>
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // The bottom margin of 10 keeps consecutive train cards apart.
            var card = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };
            var header = new DockPanel();
            card.Children.Add(header);
            // The Stop button is docked right and added before the name, because DockPanel by
            // default lets its last child fill the space left over, so the name takes the rest of
            // the header.
            var stop = new Button { Content = "Stop", FontSize = 11 };
            stop.Classes.Add("ghost");
            DockPanel.SetDock(stop, Dock.Right);
            stop.Bind(InputElement.IsEnabledProperty, new Binding("CanEmergencyStop"));
            stop.Bind(Button.CommandProperty, ConsoleCommand("EmergencyStopTrainCommand"));
            // "." passes the train item itself, so the one console command can tell which train to
            // stop.
            stop.Bind(Button.CommandParameterProperty, new Binding("."));
            header.Children.Add(stop);
            var name = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The resource observable follows the RspCream lookup, so the colour updates when the
            // resource changes, and it resolves once the control is in a tree.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("RspCream"));
            header.Children.Add(name);
            var state = new TextBlock { FontSize = 11 };
            // For example, Speed 42 and Direction Forward give "speed 42 · Forward", if Direction
            // prints as its name.
            state.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "speed {0} · {1}",
                Bindings = { new Binding("Speed"), new Binding("Direction") }
            });
            state.Bind(TextBlock.ForegroundProperty, state.GetResourceObservable("RspCreamDim"));
            card.Children.Add(state);
            // Each train's list gets its own WrapPanel from Build_5, so function keys move onto a
            // new line when the card runs out of width; the template ignores its arguments because
            // the bindings do all the work.
            var functions = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_5(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<OpsFunctionButton>((_, _) => FunctionKey()),
            };
            functions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Functions"));
            card.Children.Add(functions);
            return card;
        }

        private static Control FunctionKey()
        {
            var key = new ToggleButton();
            key.Classes.Add("fn");
            key.Bind(ContentControl.ContentProperty, new Binding("DisplayLabel"));
            // IsChecked follows IsOn, and a click also runs ToggleFunctionCommand with the
            // function item as its parameter.
            key.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));
            key.Bind(Button.CommandProperty, ConsoleCommand("ToggleFunctionCommand"));
            key.Bind(Button.CommandParameterProperty, new Binding("."));
            return key;
        }

        /// <summary>A turnout row: label, position and the two throw buttons.</summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var row = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            var title = new TextBlock { FontSize = 12 };
            // For example, Label "T3" and Position "Normal" give "T3 · Normal".
            title.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} · {1}",
                Bindings = { new Binding("Label"), new Binding("Position") }
            });
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
            row.Children.Add(title);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Enabling is bound on the shared panel, so when IsCommandable is false both throw
            // buttons are disabled together.
            buttons.Bind(InputElement.IsEnabledProperty, new Binding("IsCommandable"));
            buttons.Children.Add(RowButton("Normal", "SetFallbackTurnoutNormalCommand"));
            buttons.Children.Add(RowButton("Reverse", "SetFallbackTurnoutReverseCommand"));
            row.Children.Add(buttons);
            return row;
        }

        /// <summary>A turntable row: name, the position to align to and the align button.</summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var row = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            var title = new TextBlock { FontSize = 12 };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
            row.Children.Add(title);
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // SelectedItem is bound to the item's SelectedPosition; the Align command receives the
            // turntable item, not the chosen position.
            var positions = new ComboBox { MinWidth = 120 };
            positions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Positions"));
            positions.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPosition"));
            controls.Children.Add(positions);
            var align = RowButton("Align", "AlignMovableDeviceCommand");
            // IsEnabled is bound after RowButton has built the button, so only Align depends on
            // CanAlign.
            align.Bind(InputElement.IsEnabledProperty, new Binding("CanAlign"));
            controls.Children.Add(align);
            row.Children.Add(controls);
            return row;
        }

        /// <summary>One activity line: time and message.</summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var line = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            // "HH:mm:ss" is 24-hour time and only formats the value; it does not convert the time
            // zone. For example, 14:05:09 with "Power on" gives "14:05:09  Power on", with two
            // spaces as the separator.
            line.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0:HH:mm:ss}  {1}",
                Bindings = { new Binding("TimestampUtc"), new Binding("Message") }
            });
            line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("RspCreamDim"));
            return line;
        }

        /// <summary>
        /// This is the shared ghost-styled button for the turnout and turntable rows: the named
        /// console command is bound through ConsoleCommand, and the row's item is the parameter.
        /// </summary>
        private static Button RowButton(string content, string command)
        {
            var button = new Button { Content = content, FontSize = 11 };
            button.Classes.Add("ghost");
            button.Bind(Button.CommandProperty, ConsoleCommand(command));
            button.Bind(Button.CommandParameterProperty, new Binding("."));
            return button;
        }

        /// <summary>Item templates reach the console's commands through the view's DataContext.</summary>
        private static Binding ConsoleCommand(string command) => new("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        public static object Build_5(IServiceProvider serviceProvider)
        {
            // A horizontal WrapPanel fills a row and then starts the next one, so a long list of
            // functions never forces horizontal scrolling.
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            // MaxWidth 260 limits how wide the reason text can grow before it wraps beneath the
            // toggle.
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
            // The leading "!" negates the bound boolean, so the toggle is enabled only while
            // IsUnavailable is false.
            toggle.Bind(InputElement.IsEnabledProperty, new Binding("!IsUnavailable"));
            toggle.Bind(ToolTip.TipProperty, new Binding("UnavailableReason"));
            // This builds inline the same ancestor binding that ConsoleCommand creates.
            toggle.Bind(Button.CommandProperty, new Binding("DataContext.ToggleFunctionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            toggle.Bind(Button.CommandParameterProperty, new Binding("."));

            var reason = new TextBlock();
            panel.Children.Add(reason);
            reason.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
            // Visibility follows HasUnavailableReason, not whether the text is empty, so the
            // item's own flag decides when the reason shows.
            reason.Bind(Visual.IsVisibleProperty, new Binding("HasUnavailableReason"));
            reason.Bind(TextBlock.ForegroundProperty, reason.GetResourceObservable("RspOffline"));
            reason.FontSize = 10;
            reason.FontWeight = FontWeight.Bold;
            reason.TextWrapping = TextWrapping.Wrap;

            return panel;
        }
    }
}

/*
 * Builds, in code, the card shown for each connection in the Hardware tab's list.
 * BuildConnectionRow stacks a title and status header, one hint line per StationLines entry,
 * endpoint and driver lines, a session block and a status block with power buttons. Most text and
 * visibility are bound by path against the row's own data context. Commands and operator text are
 * instead bound through ListViewModelBinding to the DataContext of the nearest ItemsControl
 * ancestor. Named controls are registered in the passed name scope so they can be found by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorraTia.App.Views;

/// <summary>
/// Command-station connection controls for the Hardware tab.
/// </summary>
public sealed partial class HardwareConnectionsView : UserControl
{
    /// <summary>
    /// Each tuple gives a control name, a text binding path and a visibility binding path.
    /// BuildConnectionRow adds the lines in array order, so this order is the on-screen order of
    /// the station hints.
    /// </summary>
    private static readonly (string Name, string TextPath, string VisibilityPath)[] StationLines =
    {
        ("HardwareSignalsNotAtStopLine", "SignalsNotAtStopText", "ShowSignalsNotAtStop"),
        ("HardwareSimulatedLayoutLine", "SimulatedLayoutText", "ShowSimulatedLayout"),
        ("HardwareNceStationLine", "NceStationText", "ShowNceStation"),
        ("HardwareNceRefusalLine", "NceRefusalText", "ShowNceRefusal"),
        ("HardwareDccExStationLine", "DccExStationText", "ShowDccExStation"),
        ("HardwareDccExRefusalLine", "DccExRefusalText", "ShowDccExRefusal"),
        ("HardwareZ21StationLine", "Z21StationText", "ShowZ21Station"),
        ("HardwareZ21EmergencyStopLine", "Z21EmergencyStopText", "ShowZ21EmergencyStop"),
        ("HardwareZ21ShortCircuitLine", "Z21ShortCircuitText", "ShowZ21ShortCircuit"),
        ("HardwareZ21RefusalLine", "Z21RefusalText", "ShowZ21Refusal"),
        ("HardwareXpressNetStationLine", "XpressNetStationText", "ShowXpressNetStation"),
        ("HardwareXpressNetInterfaceLine", "XpressNetInterfaceText", "ShowXpressNetInterface"),
        ("HardwareXpressNetTakeoverLine", "XpressNetTakeoverText", "ShowXpressNetTakeover"),
        ("HardwareXpressNetEmergencyStopLine", "XpressNetEmergencyStopText", "ShowXpressNetEmergencyStop"),
        ("HardwareXpressNetHeldLine", "XpressNetHeldText", "ShowXpressNetHeld"),
        ("HardwareXpressNetRefusalLine", "XpressNetRefusalText", "ShowXpressNetRefusal"),
        ("HardwareEcosStationLine", "EcosStationText", "ShowEcosStation"),
        ("HardwareEcosControlLine", "EcosControlText", "ShowEcosControl"),
        ("HardwareEcosContentionLine", "EcosContentionText", "ShowEcosContention"),
        ("HardwareEcosHeldLine", "EcosHeldText", "ShowEcosHeld"),
        ("HardwareEcosRefusalLine", "EcosRefusalText", "ShowEcosRefusal"),
        ("HardwareJmriBridgeLine", "JmriBridgeText", "ShowJmriBridge"),
        ("HardwareJmriForeignLine", "JmriForeignText", "ShowJmriForeign"),
        ("HardwareJmriThrottleLine", "JmriThrottleText", "ShowJmriThrottle"),
        ("HardwareJmriHeldLine", "JmriHeldText", "ShowJmriHeld"),
        ("HardwareJmriRefusalLine", "JmriRefusalText", "ShowJmriRefusal"),
        ("HardwareHsi88Line", "Hsi88Text", "ShowHsi88"),
        ("HardwareMarklinStationLine", "MarklinStationText", "ShowMarklinStation"),
        ("HardwareMarklinHaltedLine", "MarklinHaltedText", "ShowMarklinHalted"),
        ("HardwareMarklinOverloadLine", "MarklinOverloadText", "ShowMarklinOverload"),
        ("HardwareMarklinCollisionLine", "MarklinCollisionText", "ShowMarklinCollision"),
        ("HardwareMarklinRefusalLine", "MarklinRefusalText", "ShowMarklinRefusal"),
    };

    /// <summary>Builds one connection card of the hardware list.</summary>
    private static Control BuildConnectionRow(object? item, INameScope scope)
    {
        // The bottom margin of 8 separates consecutive cards, and the "row" class lets styles
        // target the card.
        var border = new Border { Margin = new Thickness(0, 0, 0, 8) };
        border.Classes.Add("row");

        var rows = new StackPanel { Spacing = 3 };
        border.Child = rows;

        // The star column gives the title all remaining width, while Auto keeps the status label
        // at its natural width on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        rows.Children.Add(header);

        var title = new TextBlock();
        header.Children.Add(title);
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.Classes.Add("title");

        var state = new TextBlock();
        header.Children.Add(state);
        Grid.SetColumn(state, 1);
        state.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        state.FontSize = 12;
        state.FontWeight = FontWeight.SemiBold;
        // Binding to the resource observable, rather than setting a brush once, lets the colour
        // follow later changes to the "RspAccent" resource.
        state.Bind(TextBlock.ForegroundProperty, state.GetResourceObservable("RspAccent"));
        state.VerticalAlignment = VerticalAlignment.Center;

        // Every station line wraps and is shown only while its matching Show property is true.
        foreach (var (name, textPath, visibilityPath) in StationLines)
        {
            AddHint(rows, scope, name, new Binding(textPath), new Binding(visibilityPath), wrap: true);
        }

        // These two lines have no name and no visibility binding, so they always take part in
        // layout.
        AddHint(rows, scope, null, new Binding("EndpointText"), null, wrap: false);
        AddHint(rows, scope, null, new Binding("DriverText"), null, wrap: false);

        // This panel hides the whole session group, all three lines, whenever HasSession is false.
        var session = new StackPanel { Spacing = 3 };
        rows.Children.Add(session);
        session.Bind(Visual.IsVisibleProperty, new Binding("HasSession"));
        AddHint(session, scope, null, new Binding("SessionText"), null, wrap: true);
        AddHint(session, scope, null, new Binding("SessionDetailText"), null, wrap: true);
        // The operator text and its visibility are read from the list's view model, not from the
        // row item.
        AddHint(session, scope, null, ListViewModelBinding("OperatorText"), ListViewModelBinding("ShowOperatorText"), wrap: true);

        // The status group appears only for connected items, and the top margin of 4 sets it apart
        // from the lines above.
        var status = new StackPanel { Spacing = 6 };
        rows.Children.Add(status);
        status.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
        status.Margin = new Thickness(0, 4, 0, 0);

        AddHint(status, scope, "HardwareStatusRequestLine", new Binding("StatusRequestText"), null, wrap: true);
        AddHint(status, scope, "HardwareDetectorSettlingLine", new Binding("DetectorSettlingText"), null, wrap: true);

        // The columns hold, in order, the request button, the power state text filling the middle,
        // and the on and off buttons.
        var power = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        status.Children.Add(power);

        // A null visibility path keeps this button shown whenever the status group itself is
        // visible.
        AddCommandButton(power, scope, 0, "HardwareRequestStatus", "Request status", "RequestStatusCommand", null);

        var powerState = new TextBlock();
        power.Children.Add(powerState);
        Grid.SetColumn(powerState, 1);
        // The control is both named and registered, so it can be looked up through the scope.
        powerState.Name = "HardwareTrackPowerState";
        scope.Register("HardwareTrackPowerState", powerState);
        powerState.Bind(TextBlock.TextProperty, new Binding("TrackPowerStateText"));
        powerState.Bind(Visual.IsVisibleProperty, new Binding("SupportsTrackPower"));
        powerState.Classes.Add("hint");
        powerState.VerticalAlignment = VerticalAlignment.Center;

        AddCommandButton(power, scope, 2, "HardwareTrackPowerOn", "Track power on", "TrackPowerOnCommand", "SupportsTrackPower");
        AddCommandButton(power, scope, 3, "HardwareTrackPowerOff", "Track power off", "TrackPowerOffCommand", "SupportsTrackPower");

        AddHint(status, scope, "HardwareNceUsbPowerNotice", new Binding("NceUsbPowerNoticeText"), new Binding("ShowNceUsbPowerNotice"), wrap: true);
        AddHint(status, scope, "HardwareNcePowerRefusal", new Binding("NcePowerRefusalText"), new Binding("ShowNcePowerRefusal"), wrap: true);

        return border;
    }

    /// <summary>
    /// Appends a hint TextBlock to the panel. A null name leaves the line unnamed and unregistered,
    /// and a null visibility leaves it always shown. When wrap is false, wrapping is left at its
    /// default.
    /// </summary>
    private static void AddHint(Panel panel, INameScope scope, string? name, Binding text, Binding? visibility, bool wrap)
    {
        var line = new TextBlock();
        panel.Children.Add(line);
        if (name is not null)
        {
            line.Name = name;
            scope.Register(name, line);
        }

        line.Bind(TextBlock.TextProperty, text);
        if (visibility is not null)
        {
            line.Bind(Visual.IsVisibleProperty, visibility);
        }

        line.Classes.Add("hint");
        if (wrap)
        {
            line.TextWrapping = TextWrapping.Wrap;
        }
    }

    /// <summary>
    /// Places a named, registered "ghost" button in the given grid column. Its visibility is bound
    /// only when a path is supplied.
    /// </summary>
    private static void AddCommandButton(Grid grid, INameScope scope, int column, string name, string content, string commandPath, string? visibilityPath)
    {
        var button = new Button();
        grid.Children.Add(button);
        Grid.SetColumn(button, column);
        button.Name = name;
        scope.Register(name, button);
        button.Classes.Add("ghost");
        button.Content = content;
        if (visibilityPath is not null)
        {
            button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }

        // The command lives on the list's view model, so one command instance serves every card.
        button.Bind(Button.CommandProperty, ListViewModelBinding(commandPath));
        // An empty Binding passes the row item itself as the parameter, which tells the shared
        // command which connection was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

    /// <summary>
    /// For example, "RequestStatusCommand" becomes "DataContext.RequestStatusCommand", resolved on
    /// the closest ItemsControl ancestor of the bound control.
    /// </summary>
    private static Binding ListViewModelBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };
}

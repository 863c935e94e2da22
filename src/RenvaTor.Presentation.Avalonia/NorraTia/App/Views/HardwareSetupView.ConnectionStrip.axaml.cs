using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using NorraTia.App.Diagnostics;
using NorraTia.App.Models.Runtime;
using NorraTia.App.ViewModels;
using NorraTia.Presentation.Core;

namespace NorraTia.App.Views;

/// <summary>
/// Hardware Setup workspace. A Connection-board list strip (one row per
/// configured unit: state chip, name, device id, connect / disconnect /
/// edit / delete) above the device wizard and Signal Pair controls.
/// Boards stack vertically — a vertical scan head reads as one continuous
/// strip — so the sidebar rows play that order: the lead unit is number 1.
/// </summary>
public partial class HardwareSetupView : UserControl
{
    /// <summary>
    /// This field holds the scene-change subscription between attach and detach.
    /// </summary>
    private Action<object?, string> sceneHandler;

    /// <summary>The toast target. The workspace fills it; everything else
    /// only notifies.</summary>
    public InAppNotificationHost NotificationHost => NotificationHostControl;

    /// <summary>One Connection-board row: the unit's name with its
    /// PRIMARY badge, the state chip beside the device id line, the state
    /// sentence, then Connect / Disconnect, Edit and Delete.</summary>
    internal static readonly FuncDataTemplate<object> ConnectionRowTemplate =
        new((_, scope) => BuildConnectionRow(scope));

    /// <summary>Resting strip height, halved per open Sensor drawer
    /// (the sensors must not overwhelm the screen), floored so no chip cut
    /// off. Clamped to at least 1 because notification sizes arrive as
    /// floats — a tiny bounds could otherwise land the height on exact
    /// zero, which the layout reads as "not yet known": the strip would
    /// collapse to its floor, un-clamp, and re-measure at rest height.</summary>
    private static double RestingHeight(double boundsHeight) => Math.Max(1, boundsHeight / 3);

    public HardwareSetupView()
    {
        InitializeComponent();
        // Resizes of the flow host re-derive its cap through the dead-zone path, not through
        // Layout.
        FlowHost.ComponentResized += OnFlowHostResized;
        // Height caps fit the visible pane: computed after layout,
        // when the viewport is known. Also the scene-adapt refit trigger.
        AttachedToVisualTree += (_, _) =>
        {
            // This runs on attach because only then is the viewport known. Layout returns early
            // while there is no visual root.
            Layout();
            // The delegate is kept in a field so the detach handler removes the same instance it
            // added.
            sceneHandler = (_, _) => Layout();
            RuntimeEvents.SceneChanged += sceneHandler;
        };
        // Unsubscribing on detach stops the static scene event from keeping a detached view alive
        // and laying it out.
        DetachedFromVisualTree += (_, _) =>
            RuntimeEvents.SceneChanged -= sceneHandler;
    }

    /// <summary>
    /// Recomputes everything the viewport decides: the handle-chart
    /// pane cap and the connection strip cap (a
    /// 50-unit list must not consume the workspace). The wrapped
    /// strip's height is declared knowledge (manual layout needs it), so
    /// a window resize that wraps it differently is re-measured here.
    /// </summary>
    private void Layout()
    {
        // Outside a visual tree the bounds carry no viewport size, so nothing is recomputed.
        if (VisualRoot is null)
            return;
        // Bounds of 1 or less mean the scroller has not been measured yet, and the current cap is
        // left in place.
        if (StatusPaneScroller.Bounds.Height > 1
            && HardwareSetupWorkspace.ComputeStatusPaneCap(
                StatusPaneScroller.Bounds.Height) is { } cap)
            StatusPaneScroller.MaxHeight = cap;
        // Floor: the flow host's declared height is measured with
        // ten columns. A narrower viewport wraps more columns tall,
        // so the strip's rest height must grow to match or it clips
        // its own content ("more print falls under", 2026-05-21) —
        // the same declared-height class as the Refresh-All wrap.
        double columns = Math.Max(1,
            Math.Min(FlowHost.NotificationsPerRow, Math.Max(1d, Bounds.Width)));
        // A count of zero gives zero rows, and the Max(0, rows - 1) below then leaves the floor at
        // MinimumHeight. For example, 23 notifications at 10 columns give 3 rows, adding two
        // vertical spacings to the floor.
        double rows = Math.Ceiling(FlowHost.NotificationSizes.Count / columns);
        double wrapFloor = FlowHost.MinimumHeight
            + Math.Max(0, rows - 1) * FlowHost.VerticalSpacing;
        // Rest height is a third of the bounds, halved per open Sensor
        // drawer — the sensors must not overwhelm the screen.
        double resting = Math.Max(RestingHeight(FlowHost.Bounds.Height), wrapFloor);
        // The cap is the resting height divided by two for each open Sensor drawer, but never
        // below the wrap floor. For example, resting 300 with two open drawers gives 300 / 4 = 75;
        // with a floor of 120 the cap becomes 120.
        FlowHost.MaximumHeight = Math.Max(
            resting / (1 << HardwareSetupWorkspace.OpenSensorDrawerCount(
                FlowHost.NotificationSizes)),
            wrapFloor);
    }

    /// <summary>
    /// This path runs for every size change of the flow host. It is filtered below so that small
    /// re-measure swings leave the cap alone.
    /// </summary>
    private void OnFlowHostResized(object? sender, SizeChangedEventArgs args)
    {
        // Rows at the new wrap width; floor = the wrapped host's
        // declared height, so the strip is never shorter than its own
        // rows. Open drawers hold the floor too — a collapse
        // while any is open would cut its controls off.
        double columns = Math.Max(1,
            Math.Min(FlowHost.NotificationsPerRow, Math.Max(1d, Bounds.Width)));
        // This is the same row and floor arithmetic as Layout, so both paths agree on the floor.
        double rows = Math.Ceiling(FlowHost.NotificationSizes.Count / columns);
        double wrapFloor = FlowHost.MinimumHeight
            + Math.Max(0, rows - 1) * FlowHost.VerticalSpacing;
        // Collapse only once the bounds tell their buffer-fill apart
        // from a real measurement (on top of the upward
        // ratchet): a glitch pass with height 0 — bounds the
        // MinimumHeight up-clamp can hide — would otherwise land the
        // height on exact zero and collapse the strip, then thrash
        // between the floor and the cap forever.
        // The resting height never drops below the floor
        // (a 10-column strip under a narrow pane must keep its own
        // rows). The 7% dead zone separates real window-edge changes
        // from fill/re-measure fringe flicker: those
        // never swing the bounds 7%, real drags always do.
        double resting = Math.Max(RestingHeight(args.NewSize.Height), wrapFloor);
        // A new cap is applied only when the bounds are positive and the resting height moved by
        // at least 7% of the larger of the new and the previous resting height. For example,
        // previous bounds 600 give a rest of 200 and new bounds 630 give 210; the change of 10 is
        // below 210 × 0.07 = 14.7, so the cap stays.
        if (args.NewSize.Height > 0
            && Math.Abs(resting - RestingHeight(args.PreviousSize.Height))
                >= Math.Max(resting, RestingHeight(args.PreviousSize.Height)) * 0.07)
            FlowHost.MaximumHeight = Math.Max(
                resting / (1 << HardwareSetupWorkspace.OpenSensorDrawerCount(
                    FlowHost.NotificationSizes)),
                wrapFloor);
        else if (FlowHost.MaximumHeight <= wrapFloor)
            FlowHost.MaximumHeight = Math.Max(
                FlowHost.MaximumHeight, wrapFloor);
    }

    /// <summary>Ready chip: green-bordered outline pill; the primary
    /// Connect button is the strong visual ("Unconnected does not look
    /// ready to connect", 2026-05-21). Connecting: indigo-tinted
    /// outline pill, panel hollow and sweeping. Opening / Failed: the
    /// panel fills in — a hollow panel reading "ready" while a real USB
    /// open is still in flight is a dishonest display.</summary>
    private static void SetState(Border border, string state)
    {
        // "operational" is the service's success string — Boards drawer
        // SS boards show 'operational'. Not ready, so it renders hollow.
        border.Classes.Set("live", state is "connected"
            or "operational"
            or "opened" or "inspecting" or "offline_paper"
            or "closing" or "going_faulted" or "faulted"
            or "refreshing");
        // Each class is set or cleared on every call, so a chip moving out of a state drops that
        // state's class.
        border.Classes.Set("opening", state == "opening");
        border.Classes.Set("failed", state == "failed");
    }

    /// <summary>
    /// Workspace mode is set from the viewport width now and on every later width change.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The conflict warning survived as a grey secondary line:
        // it is reference state, not an alarm — the red alert
        // banner belongs to faults, and the warning's own stated contract
        // is that setup proceeds (2026-05-21).
        // Once only, like the banner's resize hook: DataContext changes
        // routinely and a per-change subscription would leak a closure.
        if (ViewportWidthProperty is { } widthSink && widthSink.Subscribe(
                (double width) => WorkspaceModeProvider.Set(
                    Resources,
                    NorraTia.App.Controls.HardwareSetupWorkspace.SelectMode(width))))
            WorkspaceModeProvider.Set(
                Resources,
                NorraTia.App.Controls.HardwareSetupWorkspace.SelectMode(
                    ViewportWidthProperty.Value));

        // The handler removes itself, so its body runs on the first DataContext change only.
        DataContextChanged -= OnDataContextChanged;
    }

    /// <summary>
    /// A fresh control tree is built per row. Names are registered in the supplied scope so that
    /// they stay unique per row.
    /// </summary>
    private static Control BuildConnectionRow(INameScope scope)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Brushes are bound by resource key so that a theme or resource change repaints existing
        // rows.
        BindResource(card, Border.BackgroundProperty, "RspGlass");
        BindResource(card, Border.BorderBrushProperty, "RspGlassBorder");

        // The star column takes the remaining width for the info stack. The three Auto columns
        // size to the buttons.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        card.Child = grid;

        // Left column: title line, state line, state sentence.
        var info = new StackPanel { Spacing = 3 };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        info.Children.Add(titleLine);

        var name = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Device.Name"));
        BindResource(name, TextBlock.ForegroundProperty, "RspCream");
        titleLine.Children.Add(name);

        var primaryBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Background = new ImmutableSolidColorBrush(0x1FE8B04Bu),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The badge is collapsed for every unit whose Device.IsPrimary is false.
        primaryBadge.Bind(Visual.IsVisibleProperty, new Binding("Device.IsPrimary"));
        var primaryText = new TextBlock { Text = "PRIMARY", FontSize = 10, FontWeight = FontWeight.SemiBold };
        BindResource(primaryText, TextBlock.ForegroundProperty, "RspAccent");
        primaryBadge.Child = primaryText;
        titleLine.Children.Add(primaryBadge);

        var stateLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        info.Children.Add(stateLine);

        // The chip's name is both set on the control and registered, so it can be found by name
        // within the row.
        var stateChip = new Border { Name = "ConnectionStateChip", VerticalAlignment = VerticalAlignment.Center };
        // Registering in the template's name scope lets each row's parts be found by name within
        // that row.
        scope.Register("ConnectionStateChip", stateChip);
        stateChip.Classes.Add("state");
        // The chip's state classes come from the row model's flags, and styles keyed on "live",
        // "opening" and "failed" pick them up.
        stateChip.BindClass("live", new Binding("IsLive"), null);
        stateChip.BindClass("opening", new Binding("IsOpening"), null);
        stateChip.BindClass("failed", new Binding("IsFailed"), null);
        var stateText = new TextBlock { Name = "ConnectionStateText", FontSize = 11, FontWeight = FontWeight.SemiBold };
        scope.Register("ConnectionStateText", stateText);
        stateText.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
        stateChip.Child = stateText;
        stateLine.Children.Add(stateChip);

        var deviceId = new Run();
        deviceId.Bind(Run.TextProperty, new Binding("Device.DeviceId"));
        var port = new Run();
        port.Bind(Run.TextProperty, new Binding("Device.Port"));
        var idLine = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Inlines = new InlineCollection { deviceId, " ", new Run(" · "), " ", port },
        };
        BindResource(idLine, TextBlock.ForegroundProperty, "RspCreamDim");
        stateLine.Children.Add(idLine);

        // Wrapping lets long state sentences grow the row downward instead of pushing the buttons
        // out of view.
        var sentence = new TextBlock
        {
            Name = "ConnectionStateSentence",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 12, 0),
        };
        scope.Register("ConnectionStateSentence", sentence);
        sentence.Bind(TextBlock.TextProperty, new Binding("StateSentence"));
        // The sentence line takes no space when the row has no state sentence.
        sentence.Bind(Visual.IsVisibleProperty, new Binding("HasStateSentence"));
        BindResource(sentence, TextBlock.ForegroundProperty, "RspCreamDim");
        info.Children.Add(sentence);

        // Connect and Disconnect share column 1; only one shows at a time.
        var connect = new Button
        {
            Name = "ConnectionConnect",
            Content = "Connect",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        scope.Register("ConnectionConnect", connect);
        // Connect and Disconnect occupy the same cell. Their CanConnect and CanDisconnect bindings
        // decide which one shows.
        Grid.SetColumn(connect, 1);
        connect.Classes.Add("primary");
        connect.Bind(Visual.IsVisibleProperty, new Binding("CanConnect"));
        // The command lives on the workspace view model, not on the row item, so it is reached
        // through the hosting list.
        connect.Bind(Button.CommandProperty, FromWorkspace("ConnectCommand"));
        // An empty binding passes the row item itself, whereas Edit and Delete pass only its
        // Device.
        connect.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(connect);

        var disconnect = new Button
        {
            Name = "ConnectionDisconnect",
            Content = "Disconnect",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        scope.Register("ConnectionDisconnect", disconnect);
        Grid.SetColumn(disconnect, 1);
        disconnect.Classes.Add("ghost");
        disconnect.Bind(Visual.IsVisibleProperty, new Binding("CanDisconnect"));
        disconnect.Bind(Button.CommandProperty, FromWorkspace("DisconnectCommand"));
        disconnect.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(disconnect);

        var edit = new Button
        {
            Content = "Edit",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(edit, 2);
        edit.Classes.Add("ghost");
        // Edit and Delete enable together from the workspace's CanEditDevices, independently of
        // the row's connection state.
        edit.Bind(InputElement.IsEnabledProperty, FromWorkspace("CanEditDevices"));
        edit.Bind(Button.CommandProperty, FromWorkspace("EditDeviceCommand"));
        // The Device, not the row wrapper, is what the edit and delete commands receive.
        edit.Bind(Button.CommandParameterProperty, new Binding("Device"));
        grid.Children.Add(edit);

        var delete = new Button
        {
            Content = "Delete",
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(delete, 3);
        delete.Classes.Add("ghost");
        delete.Bind(InputElement.IsEnabledProperty, FromWorkspace("CanEditDevices"));
        delete.Bind(Button.CommandProperty, FromWorkspace("DeleteDeviceCommand"));
        delete.Bind(Button.CommandParameterProperty, new Binding("Device"));
        grid.Children.Add(delete);

        return card;
    }

    /// <summary>A path on the workspace view model, reached through the
    /// hosting list's DataContext.</summary>
    private static Binding FromWorkspace(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
        },
    };

    /// <summary>
    /// GetResourceObservable pushes the current value and every later change of the key, so the
    /// binding follows resource updates.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}

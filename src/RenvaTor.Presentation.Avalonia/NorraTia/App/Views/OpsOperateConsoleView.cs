/*
 * Builds the operations console's whole visual tree in code instead of markup: four button styles,
 * a DockPanel of header, notice bars, a panel menu strip, an emergency-stop footer, a collapsible
 * side panel and the track diagram. Every changing value reaches a control through one of two
 * helpers. BindResource follows a theme resource key, and BindView binds a path on the inherited
 * DataContext, which this method never sets. Named controls are registered in a private NameScope,
 * and the zoom bar's element binding is resolved through that same scope. The scope is attached to
 * the view only after EndInit and then completed, so every registration must come before the final
 * three calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using global::NorraTia.App.ViewModels;
using global::NorraTia.App.Services;
using global::NorraTia.App.TrackEditor;

namespace NorraTia.App.Views;

public partial class OpsOperateConsoleView : UserControl
{
    /// <summary>
    /// Runs once per view with the service provider that each item and panel template receives when
    /// it builds its content. The order of root.Children.Add calls is the layout: a DockPanel
    /// stacks same-side children inward in the order they are added, and the last child fills what
    /// is left.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, OpsOperateConsoleView view)
    {
        // The scope collects every named control while the tree is built. It is attached to the
        // view only at the end, so names cannot be found through the view until then.
        var nameScope = new NameScope();
        // Paired with EndInit at the bottom, so the view is treated as initializing while its
        // styles and children are added.
        view.BeginInit();

        // Setter values given as DynamicResourceExtension follow the theme resource, so a theme
        // change recolours these buttons without rebuilding the view. Only buttons with the
        // "estop" class match, which here means the emergency stop button alone.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("estop"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RspStop")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("RspNavy")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 9)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });

        // The "ghost" buttons are Leave and the two error-notice disclosure buttons. The
        // background brush has an alpha byte of zero in the ARGB value, so only the border and
        // text show.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("RspCreamDim")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });

        // No control built in this method adds the "fn" class. The style reaches any ToggleButton
        // in this view's tree that carries it, including ones created by the item templates.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("RspCreamDim")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                new Setter(Layoutable.MinWidthProperty, 44.0d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 4)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.FontSizeProperty, 11.0d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });

        // The selector passes through Template() to reach the ContentPresenter inside a checked
        // "fn" toggle. The accent background and navy text are set on the presenter that draws the
        // face, not on the ToggleButton itself.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fn").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RspAccent")),
                new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension("RspNavy"))
            }
        });

        // Children are added in this order: header, module notice, menu strip, leave-error notice
        // and hardware notice at the top, footer at the bottom, rail and side panel on the right,
        // and the diagram host last so it takes the remaining centre.
        var root = new DockPanel();
        view.Content = root;
        BindResource(root, Panel.BackgroundProperty, "RspNavy");

        // Header bar
        var header = new Border
        {
            Padding = new Thickness(16, 10),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BackgroundProperty, "RspPanel");
        BindResource(header, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(header);

        // Only column 0 is star-sized, so the title takes the slack and shrinks first. The picker,
        // scope badge, state badge and Leave button in columns 1 to 4 keep their natural widths.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto") };
        header.Child = headerGrid;

        var moduleName = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(moduleName, 0);
        // Title, ScopeLabel, ActiveState and the other path strings are resolved against the
        // DataContext only when bindings evaluate. A misspelled path fails silently at run time
        // rather than at compile time.
        BindView(moduleName, TextBlock.TextProperty, "Title");
        BindResource(moduleName, TextBlock.ForegroundProperty, "RspCream");
        headerGrid.Children.Add(moduleName);

        // Each item is drawn by the control that Build_1 returns for the given service provider.
        // The data item itself is not passed to Build_1.
        var panelPicker = new ComboBox
        {
            Name = "PanelPicker",
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_28.Build_1(serviceProvider))
        };
        Grid.SetColumn(panelPicker, 1);
        nameScope.Register("PanelPicker", panelPicker);
        BindView(panelPicker, ItemsControl.ItemsSourceProperty, "AvailablePanels");
        // SelectedItem binds two-way by default, and the menu list binds the same two paths. The
        // picker and the strip are two views of one selection, so a choice in either moves the
        // other.
        BindView(panelPicker, SelectingItemsControl.SelectedItemProperty, "SelectedPanel");
        headerGrid.Children.Add(panelPicker);

        // The badge background is a fixed brush, not a theme resource, so it does not change with
        // the theme.
        var scopeBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3),
            Background = new ImmutableSolidColorBrush(0x1F4BA3E8u),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(scopeBadge, 2);
        headerGrid.Children.Add(scopeBadge);

        var scopeLabel = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        BindView(scopeLabel, TextBlock.TextProperty, "ScopeLabel");
        BindResource(scopeLabel, TextBlock.ForegroundProperty, "RspCream");
        scopeBadge.Child = scopeLabel;

        var stateBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3),
            Background = new ImmutableSolidColorBrush(0x1FE8B04Bu),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stateBadge, 3);
        headerGrid.Children.Add(stateBadge);

        var stateLabel = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        BindView(stateLabel, TextBlock.TextProperty, "ActiveState");
        BindResource(stateLabel, TextBlock.ForegroundProperty, "RspAccent");
        stateBadge.Child = stateLabel;

        var leaveButton = new Button { Content = "Leave" };
        Grid.SetColumn(leaveButton, 4);
        leaveButton.Classes.Add("ghost");
        // Leave only issues the view-model command. A refused leave appears through HasLeaveError
        // and LeaveError in the red notice further down.
        BindView(leaveButton, Button.CommandProperty, "LeaveCommand");
        headerGrid.Children.Add(leaveButton);

        // Module not available notice
        var moduleNotice = new Border
        {
            Padding = new Thickness(12, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(moduleNotice, Dock.Top);
        // The notice follows the IsStateOfOperationSelected flag. The "NOT OPERABLE" line inside
        // it has its own flag, so the reason text can show without that line.
        BindView(moduleNotice, Visual.IsVisibleProperty, "IsStateOfOperationSelected");
        BindResource(moduleNotice, Border.BackgroundProperty, "RspPanel");
        BindResource(moduleNotice, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(moduleNotice);

        var moduleNoticeStack = new StackPanel { Spacing = 2 };
        moduleNotice.Child = moduleNoticeStack;

        var moduleHeading = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        BindView(moduleHeading, TextBlock.TextProperty, "UnavailableReason");
        BindResource(moduleHeading, TextBlock.ForegroundProperty, "RspFix");
        moduleNoticeStack.Children.Add(moduleHeading);

        var notOperable = new TextBlock
        {
            Text = "NOT OPERABLE",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        BindView(notOperable, Visual.IsVisibleProperty, "ShowNotOperableNotice");
        BindResource(notOperable, TextBlock.ForegroundProperty, "RspFix");
        moduleNoticeStack.Children.Add(notOperable);

        // Panel menu strip
        var menuStrip = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 0)
        };
        DockPanel.SetDock(menuStrip, Dock.Top);
        BindResource(menuStrip, Border.BackgroundProperty, "RspPanel");
        BindResource(menuStrip, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(menuStrip);

        // Vertical scrolling is disabled, so the strip takes the height of its items and only
        // scrolls sideways when the panels overflow the width.
        var menuScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        menuStrip.Child = menuScroller;

        var menuList = new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        menuScroller.Content = menuList;
        BindView(menuList, ItemsControl.ItemsSourceProperty, "AvailablePanels");
        BindView(menuList, SelectingItemsControl.SelectedItemProperty, "SelectedPanel");
        // These three styles are added to the ListBox, so they affect only its items. For a
        // selected item both text styles match, and the later one supplies the brighter
        // foreground.
        menuList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCreamMuted")) }
        });
        menuList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCream")) }
        });
        menuList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Rsp.AccentSoft")) }
        });
        // The items panel and item template are built by Build_2 and Build_3 from the same service
        // provider. Each call creates a new control instance.
        menuList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_28.Build_2(serviceProvider));
        menuList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_28.Build_3(serviceProvider));

        // Leave refused notice
        var leaveErrorNotice = new Border
        {
            Name = "LeaveErrorNotice",
            Padding = new Thickness(16, 10)
        };
        // Registered by name along with its inner parts so they can be found through the view's
        // name scope once it is attached.
        nameScope.Register("LeaveErrorNotice", leaveErrorNotice);
        DockPanel.SetDock(leaveErrorNotice, Dock.Top);
        BindView(leaveErrorNotice, Visual.IsVisibleProperty, "HasLeaveError");
        BindResource(leaveErrorNotice, Border.BackgroundProperty, "RspError");
        root.Children.Add(leaveErrorNotice);

        // The expanded details grid and the one-line strip are both children of this plain Panel,
        // so they overlap in one cell. Each has its own visibility binding.
        var leaveErrorPanel = new Panel();
        leaveErrorNotice.Child = leaveErrorPanel;

        var leaveErrorDetails = new Grid
        {
            Name = "LeaveErrorDetails",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        nameScope.Register("LeaveErrorDetails", leaveErrorDetails);
        // A dotted path reaches into the LeaveErrorDisclosure object on the DataContext. When that
        // object or its IsExpanded value changes, the grid's visibility follows.
        BindView(leaveErrorDetails, Visual.IsVisibleProperty, "LeaveErrorDisclosure.IsExpanded");
        leaveErrorPanel.Children.Add(leaveErrorDetails);

        var leaveErrorStack = new StackPanel();
        leaveErrorDetails.Children.Add(leaveErrorStack);

        var stillInSession = new TextBlock
        {
            Text = "⚠ STILL IN THIS SESSION",
            FontSize = 13,
            FontWeight = FontWeight.Bold
        };
        BindResource(stillInSession, TextBlock.ForegroundProperty, "RspCream");
        leaveErrorStack.Children.Add(stillInSession);

        var leaveErrorText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        BindView(leaveErrorText, TextBlock.TextProperty, "LeaveError");
        BindResource(leaveErrorText, TextBlock.ForegroundProperty, "RspCream");
        leaveErrorStack.Children.Add(leaveErrorText);

        var leaveErrorHint = new TextBlock
        {
            Text = "The engine has not released this operating session, so the railroad still answers to this console. Try Leave again.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindResource(leaveErrorHint, TextBlock.ForegroundProperty, "RspCream");
        leaveErrorStack.Children.Add(leaveErrorHint);

        var leaveErrorHide = new Button
        {
            Name = "LeaveErrorHide",
            Content = "Hide details",
            VerticalAlignment = VerticalAlignment.Top
        };
        nameScope.Register("LeaveErrorHide", leaveErrorHide);
        Grid.SetColumn(leaveErrorHide, 1);
        leaveErrorHide.Classes.Add("ghost");
        BindResource(leaveErrorHide, TemplatedControl.ForegroundProperty, "RspCream");
        BindView(leaveErrorHide, Button.CommandProperty, "LeaveErrorDisclosure.CollapseCommand");
        // The tooltip text describes what the view-model does after collapsing. Nothing in this
        // method reopens the notice.
        ToolTip.SetTip(leaveErrorHide, "Shrink this notice to one line. It opens again if Leave is refused with a different reason.");
        leaveErrorDetails.Children.Add(leaveErrorHide);

        var leaveErrorStrip = new Grid
        {
            Name = "LeaveErrorStrip",
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        nameScope.Register("LeaveErrorStrip", leaveErrorStrip);
        // Bound to IsCollapsed rather than the negation of IsExpanded. Which of the two grids
        // shows is decided entirely by the disclosure object's two flags.
        BindView(leaveErrorStrip, Visual.IsVisibleProperty, "LeaveErrorDisclosure.IsCollapsed");
        leaveErrorPanel.Children.Add(leaveErrorStrip);

        var stripTitle = new TextBlock
        {
            Text = "⚠ STILL IN THIS SESSION",
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(stripTitle, TextBlock.ForegroundProperty, "RspCream");
        leaveErrorStrip.Children.Add(stripTitle);

        // In the one-line strip, long reasons are cut with an ellipsis. The same text is bound
        // into the tooltip just below, so the full reason stays readable on hover.
        var stripDetails = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(stripDetails, 1);
        BindView(stripDetails, TextBlock.TextProperty, "LeaveError");
        BindView(stripDetails, ToolTip.TipProperty, "LeaveError");
        BindResource(stripDetails, TextBlock.ForegroundProperty, "RspCream");
        leaveErrorStrip.Children.Add(stripDetails);

        var leaveErrorShow = new Button
        {
            Name = "LeaveErrorShow",
            Content = "Show details",
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("LeaveErrorShow", leaveErrorShow);
        Grid.SetColumn(leaveErrorShow, 2);
        leaveErrorShow.Classes.Add("ghost");
        BindResource(leaveErrorShow, TemplatedControl.ForegroundProperty, "RspCream");
        BindView(leaveErrorShow, Button.CommandProperty, "LeaveErrorDisclosure.ExpandCommand");
        leaveErrorStrip.Children.Add(leaveErrorShow);

        // Hardware feed notice
        var hardwareNotice = new Border { Padding = new Thickness(16, 10) };
        DockPanel.SetDock(hardwareNotice, Dock.Top);
        // The hint text promises that Emergency Stop stays available. That promise matches the
        // footer button below, which has no binding tied to this notice or to hardware state.
        BindView(hardwareNotice, Visual.IsVisibleProperty, "HasHardwareNotice");
        BindResource(hardwareNotice, Border.BackgroundProperty, "RspStop");
        root.Children.Add(hardwareNotice);

        var hardwareStack = new StackPanel();
        hardwareNotice.Child = hardwareStack;

        var hardwareTitle = new TextBlock
        {
            Text = "⚠ PHYSICAL FEED UNAVAILABLE",
            FontSize = 13,
            FontWeight = FontWeight.Bold
        };
        BindResource(hardwareTitle, TextBlock.ForegroundProperty, "RspNavy");
        hardwareStack.Children.Add(hardwareTitle);

        var hardwareDetails = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        BindView(hardwareDetails, TextBlock.TextProperty, "OverallHardwareNoticeDetails");
        BindResource(hardwareDetails, TextBlock.ForegroundProperty, "RspNavy");
        hardwareStack.Children.Add(hardwareDetails);

        var hardwareHint = new TextBlock
        {
            Text = "No live indications are shown. Control is disabled until the layout feed is live. (Emergency Stop remains available.)",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindResource(hardwareHint, TextBlock.ForegroundProperty, "RspNavy");
        hardwareStack.Children.Add(hardwareHint);

        // Emergency stop footer
        var footer = new Border
        {
            MinHeight = 56,
            Padding = new Thickness(14, 10),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Docked to the bottom before the right-hand rail and side panel are added. The footer
        // therefore spans the full window width beneath them.
        DockPanel.SetDock(footer, Dock.Bottom);
        BindResource(footer, Border.BackgroundProperty, "RspPanel");
        BindResource(footer, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(footer);

        var emergencyStopAll = new Button
        {
            Name = "EmergencyStopAllButton",
            Content = "■  EMERGENCY STOP ALL"
        };
        nameScope.Register("EmergencyStopAllButton", emergencyStopAll);
        emergencyStopAll.Classes.Add("estop");
        // The command is the only thing bound on this button. If the command reports it cannot
        // execute, Avalonia will still disable the button despite the explicit IsEnabled below.
        BindView(emergencyStopAll, Button.CommandProperty, "EmergencyStopAllCommand");
        // The stop button stays enabled whether or not HasHardwareForControl is true. It has no
        // other enabling condition here.
        emergencyStopAll.IsEnabled = true;
        footer.Child = emergencyStopAll;

        // Side panel rail
        var railBorder = new Border { BorderThickness = new Thickness(1, 0, 0, 0) };
        // The rail is added before the side panel, so it takes the outermost right edge. The
        // 300-wide side panel docks just inside it, and hiding the panel leaves the rail in place.
        DockPanel.SetDock(railBorder, Dock.Right);
        BindResource(railBorder, Border.BackgroundProperty, "RspPanel");
        BindResource(railBorder, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(railBorder);

        var panelRail = new ToggleButton { Name = "OperatePanelRail" };
        nameScope.Register("OperatePanelRail", panelRail);
        panelRail.Classes.Add("panelrail");
        // IsChecked binds two-way by default, so clicking the rail flips SidePanelVisible. The
        // side panel and the two glyphs below follow that change through their own bindings.
        BindView(panelRail, ToggleButton.IsCheckedProperty, "SidePanelVisible");
        ToolTip.SetTip(panelRail, "Show or hide the operate panel");
        railBorder.Child = panelRail;

        var railGlyphs = new Panel();
        panelRail.Content = railGlyphs;

        var collapseGlyph = new TextBlock { FontSize = 11, Text = "›" };
        BindResource(collapseGlyph, TextBlock.ForegroundProperty, "RspCreamMuted");
        BindView(collapseGlyph, Visual.IsVisibleProperty, "SidePanelVisible");
        railGlyphs.Children.Add(collapseGlyph);

        var expandGlyph = new TextBlock { FontSize = 11, Text = "‹" };
        BindResource(expandGlyph, TextBlock.ForegroundProperty, "RspCreamMuted");
        // The leading "!" negates the bound boolean. Exactly one of the two glyphs is visible at a
        // time, because one binds SidePanelVisible and the other its negation.
        BindView(expandGlyph, Visual.IsVisibleProperty, "!SidePanelVisible");
        railGlyphs.Children.Add(expandGlyph);

        // Side panel
        var sidePanel = new Border
        {
            Name = "OperateSidePanel",
            Width = 300,
            Padding = new Thickness(14),
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        nameScope.Register("OperateSidePanel", sidePanel);
        DockPanel.SetDock(sidePanel, Dock.Right);
        BindResource(sidePanel, Border.BackgroundProperty, "RspPanel");
        BindView(sidePanel, Visual.IsVisibleProperty, "SidePanelVisible");
        BindResource(sidePanel, Border.BorderBrushProperty, "RspGlassBorder");
        root.Children.Add(sidePanel);

        var sideDock = new DockPanel();
        sidePanel.Child = sideDock;

        var trainsTitle = new TextBlock
        {
            Text = "TRAINS",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(trainsTitle, Dock.Top);
        BindResource(trainsTitle, TextBlock.ForegroundProperty, "RspAccent");
        sideDock.Children.Add(trainsTitle);

        // Docked to the bottom of the side dock before the scroller is added. The caption stays
        // pinned below the scrolling lists instead of scrolling with them.
        var footerCaption = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(footerCaption, Dock.Bottom);
        BindView(footerCaption, TextBlock.TextProperty, "ModuleFooterCaption");
        BindResource(footerCaption, TextBlock.ForegroundProperty, "RspCreamDim");
        sideDock.Children.Add(footerCaption);

        var sideScroller = new ScrollViewer();
        sideDock.Children.Add(sideScroller);

        var sideStack = new StackPanel();
        sideScroller.Content = sideStack;

        // Each template is typed to its row class. An item of another type gets no control from
        // it, and the row markup comes from the numbered Build methods.
        var trains = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OpsTrainRow>((_, _) => (Control)XamlClosure_28.Build_4(serviceProvider))
        };
        BindView(trains, ItemsControl.ItemsSourceProperty, "Trains");
        sideStack.Children.Add(trains);

        var noTrains = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "No trains in the session yet."
        };
        // The empty-state text has its own HasTrains flag rather than watching the item count. The
        // list and this message agree only as far as the view-model keeps the two consistent.
        BindView(noTrains, Visual.IsVisibleProperty, "!HasTrains");
        BindResource(noTrains, TextBlock.ForegroundProperty, "RspCreamDim");
        sideStack.Children.Add(noTrains);

        var turnoutsTitle = new TextBlock
        {
            Text = "TURNOUTS",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 14, 0, 8)
        };
        BindResource(turnoutsTitle, TextBlock.ForegroundProperty, "RspAccent");
        // The title and the list share the HasFallbackTurnouts flag, so the whole section, heading
        // included, disappears together. Turntables below work the same way with
        // HasMovableDevices.
        BindView(turnoutsTitle, Visual.IsVisibleProperty, "HasFallbackTurnouts");
        sideStack.Children.Add(turnoutsTitle);

        var turnouts = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OpsTurnoutRow>((_, _) => (Control)XamlClosure_28.Build_7(serviceProvider))
        };
        BindView(turnouts, ItemsControl.ItemsSourceProperty, "FallbackTurnouts");
        BindView(turnouts, Visual.IsVisibleProperty, "HasFallbackTurnouts");
        sideStack.Children.Add(turnouts);

        var turntablesTitle = new TextBlock
        {
            Text = "TURNTABLES",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 14, 0, 8)
        };
        BindResource(turntablesTitle, TextBlock.ForegroundProperty, "RspAccent");
        BindView(turntablesTitle, Visual.IsVisibleProperty, "HasMovableDevices");
        sideStack.Children.Add(turntablesTitle);

        var turntables = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OpsMovableDeviceRow>((_, _) => (Control)XamlClosure_28.Build_8(serviceProvider))
        };
        BindView(turntables, ItemsControl.ItemsSourceProperty, "MovableDevices");
        BindView(turntables, Visual.IsVisibleProperty, "HasMovableDevices");
        sideStack.Children.Add(turntables);

        var activityTitle = new TextBlock
        {
            Text = "ACTIVITY",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 14, 0, 8)
        };
        BindResource(activityTitle, TextBlock.ForegroundProperty, "RspAccent");
        // Unlike the sections above, the activity heading and list have no visibility binding.
        // They always show, even when Activity is empty.
        sideStack.Children.Add(activityTitle);

        var activity = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OpsSessionActivity>((_, _) => (Control)XamlClosure_28.Build_10(serviceProvider))
        };
        BindView(activity, ItemsControl.ItemsSourceProperty, "Activity");
        sideStack.Children.Add(activity);

        // Track diagram
        var sceneHost = new Grid();
        root.Children.Add(sceneHost);

        var sceneDock = new DockPanel();
        sceneHost.Children.Add(sceneDock);

        var zoomBar = new DiagramZoomBar { Name = "OperateZoom" };
        nameScope.Register("OperateZoom", zoomBar);
        DockPanel.SetDock(zoomBar, Dock.Top);
        // An ElementName binding resolved through nameScope, not through the view, which has no
        // scope yet. The scene it targets is registered a few lines below, after this binding is
        // created.
        zoomBar.Bind(DiagramZoomBar.TargetProperty, new CompiledBinding(
            new CompiledBindingPathBuilder().ElementName(nameScope, "OperateScene").Build()));
        sceneDock.Children.Add(zoomBar);

        var scene = new TrackEditorControl
        {
            Name = "OperateScene",
            FitsDrawnContent = true
        };
        nameScope.Register("OperateScene", scene);
        sceneDock.Children.Add(scene);

        var placementPicker = new TrainPlacementPickerView { Name = "OperatePlacementPicker" };
        nameScope.Register("OperatePlacementPicker", placementPicker);
        // The picker's DataContext is a sub-object of the view-model. The picker is placed in the
        // same Grid cell as sceneDock and after it, so it draws on top of the diagram.
        BindView(placementPicker, StyledElement.DataContextProperty, "TrainPlacement");
        sceneHost.Children.Add(placementPicker);

        // Ending initialization, then attaching the scope, then Complete signals that no more
        // names will be registered. Any later Register call on this scope would break that
        // sequence.
        view.EndInit();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// GetResourceObservable yields the resource found from this element's position in the tree and
    /// yields again when it changes. The result behaves like a dynamic resource reference applied
    /// in code.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// A Binding with only a path and no source reads from the target's DataContext. Paths may
    /// contain dotted members and the "!" negation used above.
    /// </summary>
    private static void BindView(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        target.Bind(property, new Binding(path));
    }
}

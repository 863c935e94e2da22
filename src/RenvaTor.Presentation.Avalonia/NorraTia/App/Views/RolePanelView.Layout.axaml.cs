/*
 * Builds the RolePanelView visual tree and its local styles in code. PopulateLayout first adds
 * class-based styles to the view, then creates a Panel that overlays an "unavailable" message
 * stack and a scrolling five-row Grid. HasDefinition shows one of these and hides the other. All
 * content is bound by path to the DataContext, which supplies titles, sections, decision data and
 * visibility flags. Section bodies are built lazily through data and panel templates that call the
 * class's Build…View and Build…Panel helpers. Theme colours come from keys prefixed "Rsp", so they
 * follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class RolePanelView : UserControl
    {
        /// <summary>
        /// Styles are added to the root first and the element tree is built after them. The name
        /// scope is attached only once every named element has been registered.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, RolePanelView rootObject)
        {
            // Named elements are registered here while the tree is built, and the scope is
            // attached to the root at the end of the method.
            var nameScope = new NameScope();

            // Styles
            var sectionTitle = new Style(x => x.OfType<TextBlock>().Class("sectionTitle"));
            // Applies to any TextBlock carrying the "sectionTitle" class, such as the decision box
            // title further down.
            sectionTitle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13d));
            sectionTitle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            sectionTitle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)));
            // A DynamicResourceExtension in a setter resolves "Rsp.TextHi" from the element's
            // resource chain and updates when that resource changes.
            sectionTitle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Rsp.TextHi")));
            rootObject.Styles.Add(sectionTitle);

            // Any descendant TextBlock with the "ours" class renders bold, including those
            // produced by the section templates, because styles on the root reach the whole
            // subtree.
            var ours = new Style(x => x.OfType<TextBlock>().Class("ours"));
            ours.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
            rootObject.Styles.Add(ours);

            var decision = new Style(x => x.OfType<Button>().Class("decision"));
            // Colours are ARGB uints, so 0xFFFFFFFF is opaque white.
            decision.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
            decision.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
            decision.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
            decision.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5, 12, 5)));
            decision.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 6, 0)));
            decision.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            // 0x00FFFFFF has alpha zero. This 1-pixel border is fully transparent and only
            // reserves the border slot that the focus style later paints.
            decision.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            rootObject.Styles.Add(decision);

            // The selector matches only when both classes are present. It layers SemiBold on top
            // of the plain "decision" setters.
            var decisionPrimary = new Style(x => x.OfType<Button>().Class("decision").Class("primary"));
            decisionPrimary.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            rootObject.Styles.Add(decisionPrimary);

            // ":focus-visible" is a pseudo-class rather than a real class. The 2-pixel outline
            // uses the same theme text colour as section titles.
            var decisionFocus = new Style(x => x.OfType<Button>().Class("decision").Class(":focus-visible"));
            decisionFocus.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Rsp.TextHi")));
            decisionFocus.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)));
            rootObject.Styles.Add(decisionFocus);

            // Template() reaches into the button's control template. The hover background lands on
            // the ContentPresenter named PART_ContentPresenter, which paints the button surface,
            // rather than on Button.Background.
            var decisionHover = new Style(x => x.OfType<Button>().Class("decision").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            // 0x22FFFFFF is white at alpha 34/255, roughly a 13% lightening over whatever
            // background the button has.
            decisionHover.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x22FFFFFFu)));
            decisionHover.Setters.Add(new Setter(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
            rootObject.Styles.Add(decisionHover);

            var decisionPressed = new Style(x => x.OfType<Button>().Class("decision").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            // 0x33000000 is black at alpha 51/255, roughly a 20% darkening while pressed. The
            // foreground is pinned to white so the text stays readable.
            decisionPressed.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x33000000u)));
            decisionPressed.Setters.Add(new Setter(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
            rootObject.Styles.Add(decisionPressed);

            var approx = new Style(x => x.OfType<Border>().Class("approx"));
            approx.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Rsp.SurfaceAlt")));
            approx.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Rsp.Border")));
            approx.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
            approx.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));
            // Decorator.PaddingProperty is the padding Border uses for its child.
            approx.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(4, 0, 4, 0)));
            approx.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 0, 0)));
            approx.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            rootObject.Styles.Add(approx);

            // Child() matches only direct TextBlock children of an "approx" Border, such as the "≈
            // est." text inside the decision header badge.
            var approxText = new Style(x => x.OfType<Border>().Class("approx").Child().OfType<TextBlock>());
            approxText.Setters.Add(new Setter(TextBlock.FontSizeProperty, 9d));
            approxText.Setters.Add(new Setter(TextBlock.FontStyleProperty, FontStyle.Italic));
            approxText.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Rsp.TextLo")));
            rootObject.Styles.Add(approxText);

            // Layout
            var root = new Panel();
            // A Panel stacks its children in the same space, so the unavailable stack and the
            // scroller overlap. Their opposite visibility bindings ensure only one shows.
            rootObject.Content = root;

            var unavailable = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6
            };
            // The leading "!" negates the bound value, so this stack is visible exactly when the
            // scroller below is hidden.
            unavailable.Bind(Visual.IsVisibleProperty, new Binding("!HasDefinition"));
            root.Children.Add(unavailable);

            var unavailableText = new TextBlock
            {
                Text = "Panel definition unavailable.",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // This is set through BindResource rather than a literal brush so the text colour
            // tracks the current theme resource.
            BindResource(unavailableText, TextBlock.ForegroundProperty, "Rsp.TextLo");
            unavailable.Children.Add(unavailableText);

            var errorText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480,
                FontSize = 12
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("LoadError"));
            BindResource(errorText, TextBlock.ForegroundProperty, "Rsp.TextLo");
            // The error text appears only when LoadError is non-null. An empty string still counts
            // as non-null and yields an empty line.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("LoadError") { Converter = ObjectConverters.IsNotNull });
            unavailable.Children.Add(errorText);

            var scroller = new ScrollViewer();
            scroller.Bind(Visual.IsVisibleProperty, new Binding("HasDefinition"));
            root.Children.Add(scroller);

            // Rows are 0 title, 1 header, 2 columns zone, 3 footer and 4 bottom row. Inside a
            // ScrollViewer the content is measured with unbounded height, so the star row sizes to
            // its content.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
                Margin = new Thickness(16)
            };
            scroller.Content = layout;

            // Title row
            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(titleRow, 0);
            layout.Children.Add(titleRow);

            var roleBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // DockPanel fills the remaining space with its last child. Adding the badge first and
            // docking it right lets the title that follows take the rest of the row.
            DockPanel.SetDock(roleBadge, Dock.Right);
            // The RoleAccent value passes through AccentBrushConverter.Instance to become the
            // badge background.
            roleBadge.Bind(Border.BackgroundProperty, new Binding("RoleAccent") { Converter = AccentBrushConverter.Instance });
            // The badge is hidden when RoleBadge is null or empty, so no coloured pill appears
            // without text.
            roleBadge.Bind(Visual.IsVisibleProperty, new Binding("RoleBadge") { Converter = StringConverters.IsNotNullOrEmpty });
            titleRow.Children.Add(roleBadge);

            var roleBadgeText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                FontSize = 12
            };
            roleBadgeText.Bind(TextBlock.TextProperty, new Binding("RoleBadge"));
            roleBadge.Child = roleBadgeText;

            var title = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.Bold
            };
            // This is a nested path. While Panel is null the binding has no value and the title
            // stays blank.
            title.Bind(TextBlock.TextProperty, new Binding("Panel.Title"));
            BindResource(title, TextBlock.ForegroundProperty, "Rsp.TextHi");
            titleRow.Children.Add(title);

            // Header section
            var header = new ContentControl { Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(header, 1);
            header.Bind(ContentControl.ContentProperty, new Binding("HeaderSection"));
            header.Bind(Visual.IsVisibleProperty, new Binding("HeaderSection") { Converter = ObjectConverters.IsNotNull });
            // The template applies only when the content is a RolePanelSectionViewModel. The
            // lambda ignores its arguments and builds a fresh view, which receives the section as
            // its DataContext from the content presenter.
            header.ContentTemplate = new FuncDataTemplate<RolePanelSectionViewModel>((_, _) => BuildHeaderSectionView());
            layout.Children.Add(header);

            // Columns zone
            var columnsZone = new Grid
            {
                Name = "ColumnsZone",
                RowDefinitions = new RowDefinitions("*,Auto"),
                MinHeight = 320
            };
            // Registering the grid, as well as setting its Name, lets name lookups on the view
            // resolve "ColumnsZone" once the scope is attached.
            nameScope.Register("ColumnsZone", columnsZone);
            Grid.SetRow(columnsZone, 2);
            columnsZone.Bind(Visual.IsVisibleProperty, new Binding("HasColumns"));
            layout.Children.Add(columnsZone);

            // BuildColumnsPanel is called to create the items panel for this control. Each
            // ColumnSections entry is rendered by a view from BuildColumnSectionView, with that
            // entry as its DataContext.
            var columns = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildColumnsPanel()),
                ItemTemplate = new FuncDataTemplate<RolePanelSectionViewModel>((_, _) => BuildColumnSectionView())
            };
            Grid.SetRow(columns, 0);
            columns.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColumnSections"));
            columnsZone.Children.Add(columns);

            // Decision box
            var decisionBox = new Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(4, 4, 4, 0),
                Padding = new Thickness(10)
            };
            // The columns take the star row 0 of the zone, and the decision box sits in the auto
            // row 1 beneath them.
            Grid.SetRow(decisionBox, 1);
            BindResource(decisionBox, Border.BackgroundProperty, "Rsp.Surface");
            // A Border does not change DataContext. The bindings inside therefore read
            // DecisionSummary.* and DecisionSection.Title from the panel's view model, and the
            // whole box disappears when DecisionSummary is null.
            decisionBox.Bind(Visual.IsVisibleProperty, new Binding("DecisionSummary") { Converter = ObjectConverters.IsNotNull });
            columnsZone.Children.Add(decisionBox);

            var decisionStack = new StackPanel();
            decisionBox.Child = decisionStack;

            var decisionHeader = new DockPanel();
            decisionStack.Children.Add(decisionHeader);

            var approxBadge = new Border();
            // Same right-dock pattern as the title row. The badge is added before the title so the
            // title fills the remaining width.
            DockPanel.SetDock(approxBadge, Dock.Right);
            approxBadge.Classes.Add("approx");
            approxBadge.Bind(Visual.IsVisibleProperty, new Binding("DecisionSummary.IsApproximate"));
            approxBadge.Child = new TextBlock { Text = "≈ est." };
            decisionHeader.Children.Add(approxBadge);

            var decisionTitle = new TextBlock();
            decisionTitle.Classes.Add("sectionTitle");
            decisionTitle.Bind(TextBlock.TextProperty, new Binding("DecisionSection.Title"));
            decisionHeader.Children.Add(decisionTitle);

            var decisionHeadline = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            decisionHeadline.Bind(TextBlock.TextProperty, new Binding("DecisionSummary.Headline"));
            BindResource(decisionHeadline, TextBlock.ForegroundProperty, "Rsp.TextHi");
            decisionStack.Children.Add(decisionHeadline);

            var decisionDetail = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            decisionDetail.Bind(TextBlock.TextProperty, new Binding("DecisionSummary.Detail"));
            BindResource(decisionDetail, TextBlock.ForegroundProperty, "Rsp.TextLo");
            decisionStack.Children.Add(decisionDetail);

            // Each DecisionActions entry becomes a view from BuildDecisionActionView, whose
            // DataContext is that RolePanelDecisionActionViewModel.
            var decisionActions = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildDecisionActionsPanel()),
                ItemTemplate = new FuncDataTemplate<RolePanelDecisionActionViewModel>((_, _) => BuildDecisionActionView())
            };
            decisionActions.Bind(ItemsControl.ItemsSourceProperty, new Binding("DecisionActions"));
            // Disabling the ItemsControl disables every action view beneath it at once, because
            // descendants' effective enabled state follows their parent.
            decisionActions.Bind(InputElement.IsEnabledProperty, new Binding("CanDecide"));
            decisionActions.Bind(Visual.IsVisibleProperty, new Binding("HasDecisionActions"));
            decisionStack.Children.Add(decisionActions);

            var decisionHint = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 11,
                FontStyle = FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap
            };
            decisionHint.Bind(TextBlock.TextProperty, new Binding("DecisionHint"));
            // The hint and the status below are toggled by their own flags, HasDecisionHint and
            // HasDecisionStatus, rather than by null checks on their text.
            decisionHint.Bind(Visual.IsVisibleProperty, new Binding("HasDecisionHint"));
            BindResource(decisionHint, TextBlock.ForegroundProperty, "Rsp.TextLo");
            decisionStack.Children.Add(decisionHint);

            var decisionStatus = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            decisionStatus.Bind(TextBlock.TextProperty, new Binding("DecisionStatus"));
            decisionStatus.Bind(Visual.IsVisibleProperty, new Binding("HasDecisionStatus"));
            BindResource(decisionStatus, TextBlock.ForegroundProperty, "Rsp.TextHi");
            decisionStack.Children.Add(decisionStatus);

            // Footer sections
            var footer = new ItemsControl
            {
                Margin = new Thickness(0, 12, 0, 0),
                ItemTemplate = new FuncDataTemplate<RolePanelSectionViewModel>((_, _) => BuildFooterSectionView())
            };
            Grid.SetRow(footer, 3);
            footer.Bind(ItemsControl.ItemsSourceProperty, new Binding("FooterSections"));
            footer.Bind(Visual.IsVisibleProperty, new Binding("HasFooterSections"));
            layout.Children.Add(footer);

            // Bottom row
            var bottomRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,*"),
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(bottomRow, 4);
            bottomRow.Bind(Visual.IsVisibleProperty, new Binding("HasBottomRow"));
            layout.Children.Add(bottomRow);

            var bottomLeft = new ContentControl
            {
                ContentTemplate = new FuncDataTemplate<RolePanelSectionViewModel>((_, _) => BuildBottomLeftSectionView())
            };
            Grid.SetColumn(bottomLeft, 0);
            bottomLeft.Bind(ContentControl.ContentProperty, new Binding("BottomLeftSection"));
            // If only one side section exists, the other ContentControl is hidden, but its column
            // still keeps its star share of the width.
            bottomLeft.Bind(Visual.IsVisibleProperty, new Binding("BottomLeftSection") { Converter = ObjectConverters.IsNotNull });
            bottomRow.Children.Add(bottomLeft);

            var bottomRight = new ContentControl
            {
                ContentTemplate = new FuncDataTemplate<RolePanelSectionViewModel>((_, _) => BuildBottomRightSectionView())
            };
            Grid.SetColumn(bottomRight, 1);
            bottomRight.Bind(ContentControl.ContentProperty, new Binding("BottomRightSection"));
            bottomRight.Bind(Visual.IsVisibleProperty, new Binding("BottomRightSection") { Converter = ObjectConverters.IsNotNull });
            bottomRow.Children.Add(bottomRight);

            // Complete must come after every Register call, because it finishes the scope for this
            // tree.
            NameScope.SetNameScope(rootObject, nameScope);
            nameScope.Complete();
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable yields the resource's current value for the key and yields
            // again when it changes, for example on a theme switch. This gives a plain property
            // the same live updates a DynamicResource setter provides.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}

/*
 * Builds the checked-baggage panel entirely in code and installs it as the view's content, with no
 * XAML markup. Every value, choice list, visibility flag and command comes from a binding by
 * property-name string, so all of them resolve against the view's inherited DataContext and a
 * renamed view-model property fails silently at run time, not at compile time. Named controls are
 * registered in one shared NameScope while the tree is built. That scope is attached to the view
 * and completed only after the whole tree exists. Two small template factories render choice
 * objects by their Title and plain strings as styled text blocks.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class PhysicalBaggageView : UserControl
    {
        /// <summary>
        /// Creates every control in a single nested object initializer, then assigns the root to
        /// view.Content, which replaces whatever content the view held before. The method is static
        /// and takes the view as a parameter, so all the state it touches lives on that view: its
        /// Content and its attached name scope. Controls are wired up through AvaloniaProperty
        /// indexers. A `!` prefix, as in `[!Visual.IsVisibleProperty]`, creates a binding. A plain
        /// key, as in `[Grid.ColumnProperty]` or `[NumericUpDown.MinimumProperty]`, sets a fixed
        /// value.
        /// </summary>
        private static void PopulateLayout(PhysicalBaggageView view)
        {
            // Collects the Name of each control that calls RegisterInNameScope during
            // construction. Each of those calls runs after its object initializer, so Name is
            // already set when the control is registered. Names must be unique within one scope,
            // so two registered controls with the same Name would clash here.
            var nameScope = new NameScope();

            // The outermost disclosure is shown only while the view model's IsPhysicalBaggage is
            // true. Because hidden parents hide their children, a false value removes the whole
            // panel from layout, including the message line at the bottom. Each binding below
            // omits a Source, so it inherits the DataContext this expander receives from the view.
            view.Content = new Expander
            {
                Name = "PhysicalBaggageDisclosure",
                Classes = { "section" },
                Header = "Checked baggage",
                [!Visual.IsVisibleProperty] = new Binding("IsPhysicalBaggage"),
                Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new StackPanel
                        {
                            // The tight spacing of 3 keeps the summary, the assignment text and
                            // the actions text together as one block, inside the outer stack that
                            // uses spacing 14. All three lines are read-only text bound to
                            // view-model strings. The third block has no Name, so it is not
                            // registered and cannot be found by name lookup.
                            Spacing = 3,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The summary and assignment lines are registered by name, so
                                    // they can be looked up through the view's name scope once
                                    // PopulateLayout has attached it. They use different style
                                    // classes, "body" and "hint", so the summary reads as main
                                    // text and the assignment as secondary text.
                                    Name = "PhysicalBaggageSummary",
                                    Classes = { "body" },
                                    [!TextBlock.TextProperty] = new Binding("PhysicalBaggageSummaryText"),
                                }.RegisterInNameScope(nameScope),
                                new TextBlock
                                {
                                    Name = "PhysicalBaggageAssignment",
                                    Classes = { "hint" },
                                    [!TextBlock.TextProperty] = new Binding("PhysicalBaggageWorkText"),
                                }.RegisterInNameScope(nameScope),
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    [!TextBlock.TextProperty] = new Binding("PhysicalBaggageActionsText"),
                                },
                            },
                        },
                        new Expander
                        {
                            Name = "PhysicalBaggageCapacityEditor",
                            Classes = { "section" },
                            Header = "Declare baggage equipment before departure",
                            [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageCapacityEditorVisible"),
                            Content = new StackPanel
                            {
                                Spacing = 12,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The capacity editor, shown while
                                        // PhysicalBaggageCapacityEditorVisible is true, stacks its
                                        // parts from top to bottom. It holds a caption, a hint, a
                                        // two-column row with a unit picker and a piece limit, a
                                        // right-aligned add button, a list of declared rows
                                        // limited to 140 pixels high, and a row with the remove
                                        // and save buttons.
                                        Text = "DECLARED PIECE CAPACITY",
                                        Classes = { "caption" },
                                    },
                                    new TextBlock
                                    {
                                        Text = "Name the actual baggage or combine car and its piece limit. Seats stay separate.",
                                        Classes = { "hint" },
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("1*,1*"),
                                        ColumnSpacing = 12,
                                        Children =
                                        {
                                            new StackPanel
                                            {
                                                // The "1*,1*" column definition splits the row into
                                                // two equal halves with a 12-pixel gap between them.
                                                // Column 0 is the left half, which holds the unit
                                                // picker; the piece-limit field sits in column 1.
                                                [Grid.ColumnProperty] = 0,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The unit picker lists BaggageCapacityTypeChoices
                                                        // and writes the chosen item back to
                                                        // BaggageCapacityTypeValue, because SelectedItem
                                                        // binds two-way by default. Both this picker and the
                                                        // piece field to its right are enabled only while
                                                        // CanEditPhysicalBaggageCapacity is true. The choice
                                                        // template shows each item's Title. The placeholder
                                                        // appears while no item is selected.
                                                        Text = "Actual baggage or combine car",
                                                        Classes = { "label" },
                                                    },
                                                    new ComboBox
                                                    {
                                                        Name = "PhysicalBaggageCapacityUnit",
                                                        Classes = { "input" },
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("BaggageCapacityTypeChoices"),
                                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("BaggageCapacityTypeValue"),
                                                        [!InputElement.IsEnabledProperty] = new Binding("CanEditPhysicalBaggageCapacity"),
                                                        PlaceholderText = "Choose actual equipment",
                                                        ItemTemplate = CreateChoiceTemplate(),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new StackPanel
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The piece-limit spinner is bound to
                                                        // BaggageCapacityMaximumPieces, limited to the range
                                                        // 1 to 10000, and steps by 1. FormatString "0" shows
                                                        // the number with no decimal places. The bounds and
                                                        // step are parsed with the invariant culture, so the
                                                        // decimal literals do not depend on the user's
                                                        // regional settings.
                                                        Text = "Maximum baggage pieces in this unit",
                                                        Classes = { "label" },
                                                    },
                                                    new NumericUpDown
                                                    {
                                                        Name = "PhysicalBaggageMaximumPieces",
                                                        Classes = { "input" },
                                                        [!NumericUpDown.ValueProperty] = new Binding("BaggageCapacityMaximumPieces"),
                                                        [NumericUpDown.MinimumProperty] = decimal.Parse("1", CultureInfo.InvariantCulture),
                                                        [NumericUpDown.MaximumProperty] = decimal.Parse("10000", CultureInfo.InvariantCulture),
                                                        [NumericUpDown.FormatStringProperty] = "0",
                                                        [NumericUpDown.IncrementProperty] = decimal.Parse("1", CultureInfo.InvariantCulture),
                                                        [!InputElement.IsEnabledProperty] = new Binding("CanEditPhysicalBaggageCapacity"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                        },
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                        Children =
                                        {
                                            new Button
                                            {
                                                // The "1*,Auto" grid leaves column 0 empty, so the
                                                // star column takes all the spare width and pushes
                                                // the add button in column 1 to the right edge. The
                                                // button runs AddPhysicalBaggageCapacityCommand. Its
                                                // tooltip says that adding a unit that is already
                                                // declared updates that unit rather than duplicating
                                                // it.
                                                Name = "AddPhysicalBaggageCapacity",
                                                Classes = { "ghost" },
                                                Content = "+ Piece capacity",
                                                [ToolTip.TipProperty] = "Add or update the declared piece capacity for the chosen unit.",
                                                [Grid.ColumnProperty] = 1,
                                                [!Button.CommandProperty] = new Binding("AddPhysicalBaggageCapacityCommand"),
                                            }.RegisterInNameScope(nameScope),
                                        },
                                    },
                                    new ListBox
                                    {
                                        Classes = { "rows" },
                                        Name = "PhysicalBaggageCapacityRows",
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageCapacityRows"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalBaggageCapacityRow"),
                                        MaxHeight = 140,
                                        ItemTemplate = CreateChoiceTemplate(),
                                    }.RegisterInNameScope(nameScope),
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("1*,Auto,Auto"),
                                        Children =
                                        {
                                            new Button
                                            {
                                                // The "1*,Auto,Auto" grid right-aligns two buttons
                                                // side by side. The 8-pixel right margin on the
                                                // remove button separates it from the primary save
                                                // button in column 2. Each button runs its own bound
                                                // command. The list above binds its selection
                                                // two-way to SelectedPhysicalBaggageCapacityRow, so
                                                // the view model knows which row is currently
                                                // selected.
                                                Name = "RemovePhysicalBaggageCapacity",
                                                Classes = { "ghost" },
                                                Content = "Remove selected unit",
                                                Margin = new Thickness(0, 0, 8, 0),
                                                [Grid.ColumnProperty] = 1,
                                                [!Button.CommandProperty] = new Binding("RemovePhysicalBaggageCapacityCommand"),
                                            }.RegisterInNameScope(nameScope),
                                            new Button
                                            {
                                                Name = "CreatePhysicalBaggageWork",
                                                Classes = { "primary" },
                                                Content = "Save baggage capacity for this trip",
                                                [Grid.ColumnProperty] = 2,
                                                [!Button.CommandProperty] = new Binding("CreatePhysicalBaggageWorkCommand"),
                                            }.RegisterInNameScope(nameScope),
                                        },
                                    },
                                },
                            },
                        }.RegisterInNameScope(nameScope),
                        new StackPanel
                        {
                            Spacing = 14,
                            [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageCapacitySettled"),
                            Children =
                            {
                                new Border
                                {
                                    // Everything in this stack, from the locations card to the
                                    // history expander, appears only while
                                    // PhysicalBaggageCapacitySettled is true. The first card lists
                                    // where baggage is located. Its "card" class gives this
                                    // read-only block its own bordered style, apart from the
                                    // editable sections.
                                    Classes = { "card" },
                                    Child = new StackPanel
                                    {
                                        Spacing = 10,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The locations list is a plain ItemsControl rather
                                                // than a ListBox, so its rows cannot be selected.
                                                // Each string in PhysicalBaggageLocationRows is
                                                // shown through the text template with the "hint"
                                                // class.
                                                Text = "BAGGAGE LOCATIONS",
                                                Classes = { "caption" },
                                            },
                                            new ItemsControl
                                            {
                                                Name = "PhysicalBaggageLocations",
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageLocationRows"),
                                                ItemTemplate = CreateTextTemplate("hint"),
                                            }.RegisterInNameScope(nameScope),
                                        },
                                    },
                                },
                                new Expander
                                {
                                    Name = "PhysicalBaggageCheckEditor",
                                    Classes = { "section" },
                                    Header = "Ticket Agent: issue baggage check",
                                    [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageCheckEditorVisible"),
                                    Content = new StackPanel
                                    {
                                        Spacing = 12,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The check-issuing section is hidden unless
                                                // PhysicalBaggageCheckEditorVisible is true, and it
                                                // sits inside the settled-capacity stack, so both
                                                // flags must be true for it to show. From top to
                                                // bottom it holds a ticket picker and its status,
                                                // the check number and piece count side by side, a
                                                // description, a hint, and the issue button.
                                                Text = "THE CHECK",
                                                Classes = { "caption" },
                                            },
                                            new StackPanel
                                            {
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The ticket picker binds
                                                        // PhysicalBaggageTicketChoices and writes the
                                                        // selection back to PhysicalBaggageTicketValue. The
                                                        // "detail" text under it, offset 3 pixels from the
                                                        // picker, shows PhysicalBaggageTicketStatus. This
                                                        // picker has no IsEnabled binding, unlike the
                                                        // capacity controls.
                                                        Text = "Passenger ticket this check follows",
                                                        Classes = { "label" },
                                                    },
                                                    new ComboBox
                                                    {
                                                        Name = "PhysicalBaggageTicket",
                                                        Classes = { "input" },
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageTicketChoices"),
                                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("PhysicalBaggageTicketValue"),
                                                        PlaceholderText = "Choose an existing passenger ticket",
                                                        ItemTemplate = CreateChoiceTemplate(),
                                                    }.RegisterInNameScope(nameScope),
                                                    new TextBlock
                                                    {
                                                        Classes = { "detail" },
                                                        Margin = new Thickness(0, 3, 0, 0),
                                                        [!TextBlock.TextProperty] = new Binding("PhysicalBaggageTicketStatus"),
                                                    },
                                                },
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("1*,1*"),
                                                ColumnSpacing = 12,
                                                Children =
                                                {
                                                    new StackPanel
                                                    {
                                                        // A left/right pair of equal columns. The check
                                                        // number text box in column 0 accepts at most 64
                                                        // characters. The piece-count spinner in column 1
                                                        // repeats the capacity spinner's settings: range 1
                                                        // to 10000, step 1, and no decimal places.
                                                        [Grid.ColumnProperty] = 0,
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                // The check number text binds two-way to
                                                                // PhysicalBaggageCheckNumber, which is the default
                                                                // mode for TextBox.Text. Typing more than 64
                                                                // characters is stopped by MaxLength in the control
                                                                // itself.
                                                                Text = "Baggage check number",
                                                                Classes = { "label" },
                                                            },
                                                            new TextBox
                                                            {
                                                                Name = "PhysicalBaggageCheckNumber",
                                                                Classes = { "input" },
                                                                [!TextBox.TextProperty] = new Binding("PhysicalBaggageCheckNumber"),
                                                                MaxLength = 64,
                                                            }.RegisterInNameScope(nameScope),
                                                        },
                                                    },
                                                    new StackPanel
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                // PhysicalBaggagePieceCount is bound here with a
                                                                // minimum of 1, so the control does not offer zero
                                                                // pieces. Unlike the capacity spinner, this one has
                                                                // no IsEnabled binding.
                                                                Text = "Actual pieces to check",
                                                                Classes = { "label" },
                                                            },
                                                            new NumericUpDown
                                                            {
                                                                Name = "PhysicalBaggagePieces",
                                                                Classes = { "input" },
                                                                [!NumericUpDown.ValueProperty] = new Binding("PhysicalBaggagePieceCount"),
                                                                [NumericUpDown.MinimumProperty] = decimal.Parse("1", CultureInfo.InvariantCulture),
                                                                [NumericUpDown.MaximumProperty] = decimal.Parse("10000", CultureInfo.InvariantCulture),
                                                                [NumericUpDown.FormatStringProperty] = "0",
                                                                [NumericUpDown.IncrementProperty] = decimal.Parse("1", CultureInfo.InvariantCulture),
                                                            }.RegisterInNameScope(nameScope),
                                                        },
                                                    },
                                                },
                                            },
                                            new StackPanel
                                            {
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The description box wraps long text onto new lines
                                                        // instead of scrolling sideways, and accepts at most
                                                        // 240 characters. It binds two-way to
                                                        // PhysicalBaggageDescription.
                                                        Text = "Description of the checked items",
                                                        Classes = { "label" },
                                                    },
                                                    new TextBox
                                                    {
                                                        Name = "PhysicalBaggageDescription",
                                                        Classes = { "input" },
                                                        MaxLength = 240,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        [!TextBox.TextProperty] = new Binding("PhysicalBaggageDescription"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new TextBlock
                                            {
                                                Text = "The check follows this ticket. It does not load baggage or charge a fee.",
                                                Classes = { "hint" },
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // The same "1*,Auto" pattern puts the primary issue
                                                        // button at the right edge. The button runs
                                                        // IssuePhysicalBaggageCheckCommand, with the ticket,
                                                        // check number, piece count and description above it
                                                        // bound to view-model properties.
                                                        Name = "IssuePhysicalBaggageCheck",
                                                        Classes = { "primary" },
                                                        Content = "Issue baggage check",
                                                        [Grid.ColumnProperty] = 1,
                                                        [!Button.CommandProperty] = new Binding("IssuePhysicalBaggageCheckCommand"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                        },
                                    },
                                }.RegisterInNameScope(nameScope),
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("1*,Auto,Auto"),
                                    [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageCheckManageVisible"),
                                    Children =
                                    {
                                        new Button
                                        {
                                            // Two visibility flags apply to each button:
                                            // PhysicalBaggageCheckManageVisible on the grid and
                                            // the button's own flag, and a button shows only when
                                            // both are true. A hidden button takes no space, so
                                            // its Auto column shrinks to zero. For example, when
                                            // only the claim button is visible, it stays at the
                                            // right edge in column 2 and the empty column 1 takes
                                            // no width.
                                            Name = "ReleasePhysicalBaggageWork",
                                            Classes = { "ghost" },
                                            Content = "Release Handler assignment",
                                            Margin = new Thickness(0, 0, 8, 0),
                                            [Grid.ColumnProperty] = 1,
                                            [!Button.CommandProperty] = new Binding("ReleasePhysicalBaggageWorkCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageReleaseButtonVisible"),
                                        }.RegisterInNameScope(nameScope),
                                        new Button
                                        {
                                            Name = "ClaimPhysicalBaggageWork",
                                            Classes = { "primary" },
                                            Content = "Take Baggage Handler assignment",
                                            [Grid.ColumnProperty] = 2,
                                            [!Button.CommandProperty] = new Binding("ClaimPhysicalBaggageWorkCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageClaimButtonVisible"),
                                        }.RegisterInNameScope(nameScope),
                                    },
                                },
                                new Border
                                {
                                    Classes = { "card" },
                                    Child = new StackPanel
                                    {
                                        Spacing = 10,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The custody card starts with a picker of saved
                                                // checks. Under it come the check detail text, an
                                                // equipment picker and its status, optional evidence
                                                // and presented-number inputs, a hint, and a
                                                // right-aligned row of handling buttons. Each
                                                // optional part follows its own visibility flag from
                                                // the view model.
                                                Text = "CUSTODY AND HANDLING",
                                                Classes = { "caption" },
                                            },
                                            new StackPanel
                                            {
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The saved-check picker binds
                                                        // PhysicalBaggageCheckChoices and writes the
                                                        // selected item back to PhysicalBaggageCheckValue.
                                                        // The detail text below it is bound separately to
                                                        // PhysicalBaggageCheckDetail and has no binding to
                                                        // the picker itself.
                                                        Text = "Saved baggage check",
                                                        Classes = { "label" },
                                                    },
                                                    new ComboBox
                                                    {
                                                        Name = "PhysicalBaggageCheck",
                                                        Classes = { "input" },
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageCheckChoices"),
                                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("PhysicalBaggageCheckValue"),
                                                        PlaceholderText = "Choose a saved baggage check",
                                                        ItemTemplate = CreateChoiceTemplate(),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new TextBlock
                                            {
                                                Name = "PhysicalBaggageCheckDetail",
                                                Classes = { "body" },
                                                [!TextBlock.TextProperty] = new Binding("PhysicalBaggageCheckDetail"),
                                            }.RegisterInNameScope(nameScope),
                                            new StackPanel
                                            {
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageLegVisible"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // PhysicalBaggageLegVisible controls this stack, the
                                                        // unit picker inside it and the unit status line
                                                        // after it. The picker carries the same flag as its
                                                        // parent, so both the picker and its label follow
                                                        // one condition. The picker's choices and selection
                                                        // come from PhysicalBaggageObservationChoices and
                                                        // PhysicalBaggageObservationValue.
                                                        Text = "Actual baggage unit",
                                                        Classes = { "label" },
                                                    },
                                                    new ComboBox
                                                    {
                                                        Name = "PhysicalBaggageUnit",
                                                        Classes = { "input" },
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageObservationChoices"),
                                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("PhysicalBaggageObservationValue"),
                                                        PlaceholderText = "Choose actual baggage unit",
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageLegVisible"),
                                                        ItemTemplate = CreateChoiceTemplate(),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new TextBlock
                                            {
                                                Name = "PhysicalBaggageUnitStatus",
                                                Classes = { "hint" },
                                                [!TextBlock.TextProperty] = new Binding("PhysicalBaggageUnitStatus"),
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageLegVisible"),
                                            }.RegisterInNameScope(nameScope),
                                            new StackPanel
                                            {
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageObservationConfirmationVisible"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The evidence input appears while
                                                        // PhysicalBaggageObservationConfirmationVisible is
                                                        // true, and the label and text box each carry the
                                                        // same flag as their stack. The text box wraps,
                                                        // accepts at most 240 characters, and keeps a
                                                        // minimum height of 50 pixels, so it looks like a
                                                        // multi-line field even when empty.
                                                        Text = "What you observed",
                                                        Classes = { "label" },
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageObservationConfirmationVisible"),
                                                    },
                                                    new TextBox
                                                    {
                                                        Name = "PhysicalBaggageEvidence",
                                                        Classes = { "input" },
                                                        MaxLength = 240,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        MinHeight = 50,
                                                        [!TextBox.TextProperty] = new Binding("PhysicalBaggageObservationEvidence"),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageObservationConfirmationVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new StackPanel
                                            {
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggagePresentedCheckVisible"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The presented check number follows its own flag,
                                                        // PhysicalBaggagePresentedCheckVisible. It uses the
                                                        // same 64-character limit as the issued check number
                                                        // above, so any number that could be issued fits in
                                                        // this field.
                                                        Text = "Presented check number",
                                                        Classes = { "label" },
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggagePresentedCheckVisible"),
                                                    },
                                                    new TextBox
                                                    {
                                                        Name = "PhysicalBaggagePresentedCheckNumber",
                                                        Classes = { "input" },
                                                        MaxLength = 64,
                                                        [!TextBox.TextProperty] = new Binding("PhysicalBaggagePresentedCheckNumber"),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggagePresentedCheckVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                            new TextBlock
                                            {
                                                Text = "Open handling before load or unload. Claim can finish after the train leaves.",
                                                Classes = { "hint" },
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageHandlingHintVisible"),
                                            },
                                            new WrapPanel
                                            {
                                                HorizontalAlignment = HorizontalAlignment.Right,
                                                [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageHandlingActionVisible"),
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // The WrapPanel right-aligns its seven handling
                                                        // buttons and moves extra buttons onto a new line
                                                        // when the card is too narrow. The 8-pixel right
                                                        // margin and 6-pixel bottom margin on each button
                                                        // space them both along a line and between lines.
                                                        // The whole panel needs
                                                        // PhysicalBaggageHandlingActionVisible, and each
                                                        // button also needs its own flag. Hidden buttons
                                                        // take no space, so only the steps that are
                                                        // currently allowed are packed together.
                                                        Name = "ReceivePhysicalBaggage",
                                                        Classes = { "ghost" },
                                                        Content = "Confirm baggage received",
                                                        [!Button.CommandProperty] = new Binding("ReceivePhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageReceiveButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "TagPhysicalBaggage",
                                                        Classes = { "ghost" },
                                                        Content = "Confirm matching tag attached",
                                                        [!Button.CommandProperty] = new Binding("TagPhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageTagButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "BeginPhysicalBaggageHandling",
                                                        Classes = { "ghost" },
                                                        Content = "Begin handling at actual unit",
                                                        [!Button.CommandProperty] = new Binding("BeginPhysicalBaggageHandlingCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageBeginButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "LoadPhysicalBaggage",
                                                        Classes = { "ghost" },
                                                        Content = "Confirm loaded into selected unit",
                                                        [!Button.CommandProperty] = new Binding("LoadPhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageLoadButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "UnloadPhysicalBaggage",
                                                        Classes = { "ghost" },
                                                        Content = "Confirm unloaded at destination",
                                                        [!Button.CommandProperty] = new Binding("UnloadPhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageUnloadButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "SecurePhysicalBaggage",
                                                        Classes = { "ghost" },
                                                        Content = "Confirm equipment secured",
                                                        [!Button.CommandProperty] = new Binding("SecurePhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageSecureButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                    new Button
                                                    {
                                                        Name = "DeliverPhysicalBaggage",
                                                        Classes = { "primary" },
                                                        Content = "Deliver against matching claim check",
                                                        [!Button.CommandProperty] = new Binding("DeliverPhysicalBaggageCommand"),
                                                        Margin = new Thickness(0, 0, 8, 6),
                                                        [!Visual.IsVisibleProperty] = new Binding("PhysicalBaggageDeliverButtonVisible"),
                                                    }.RegisterInNameScope(nameScope),
                                                },
                                            },
                                        },
                                    },
                                },
                                new Expander
                                {
                                    Name = "PhysicalBaggageHistory",
                                    Classes = { "section" },
                                    Header = "Saved baggage custody and handling history",
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalBaggageActivity"),
                                        ItemTemplate = CreateTextTemplate("body"),
                                    },
                                }.RegisterInNameScope(nameScope),
                            },
                        },
                        new TextBlock
                        {
                            Name = "PhysicalBaggageMessage",
                            Classes = { "hint" },
                            [!TextBlock.TextProperty] = new Binding("PhysicalBaggageMessage"),
                        }.RegisterInNameScope(nameScope),
                    },
                },
            }.RegisterInNameScope(nameScope);

            // Attaches the collected scope to the view, so name lookups that start from the view
            // or its descendants resolve through it. This runs after the whole tree has been
            // built, so every control registered during construction is included.
            NameScope.SetNameScope(view, nameScope);
            // Marks the scope as complete after the last registration. This tells the name scope
            // that no further names are expected from this build.
            nameScope.Complete();
        }

        /// <summary>
        /// Builds the template used by the pickers and the capacity list for
        /// SimulationInspectionChoice items, showing each item's Title. FuncDataTemplate of T
        /// matches only items of type T. The `true` argument turns on recycling, so one built panel
        /// can be reused for a different item. For that reason the builder ignores its item
        /// argument and relies on a binding that follows the current DataContext.
        /// </summary>
        private static IDataTemplate CreateChoiceTemplate() =>
            new FuncDataTemplate<SimulationInspectionChoice>(
                (_, _) => new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            // The binding resolves Title on the item set as this panel's
                            // DataContext. When a recycled panel gets a new item, the text updates
                            // to that item's Title, while a value copied from the lambda's
                            // parameter would still show the old one.
                            [!TextBlock.TextProperty] = new Binding("Title"),
                        },
                    },
                },
                true);

        /// <summary>
        /// Builds a recycling template for string items. Each string is shown as a TextBlock styled
        /// with the class passed in: "hint" for the locations list and "body" for the history list.
        /// The lambda captures textClass, so each call produces a template with its own fixed
        /// style. The empty Binding() has no path, so it binds to the DataContext itself, which is
        /// the string item.
        /// </summary>
        private static IDataTemplate CreateTextTemplate(string textClass) =>
            new FuncDataTemplate<string>(
                (_, _) => new TextBlock
                {
                    Classes = { textClass },
                    [!TextBlock.TextProperty] = new Binding(),
                },
                true);
    }
}

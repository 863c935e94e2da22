/*
 * Builds the whole passenger and freight stop-work panel in code rather than markup. Every visible
 * value, selection, enabled state and command is a binding, by property name, to the view model in
 * the DataContext, so the view holds no passenger state of its own. Build assigns the finished
 * tree to Content and then calls RegisterNames, which walks the logical tree and puts every named
 * element into a fresh NameScope on this control, so lookups by name work only after Build has
 * run. The four template factories at the end decide how list and combo items are drawn: by their
 * Title, by their Name, or as the item itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>The driver/conductor surface for passenger and freight stop work.</summary>
public partial class PhysicalPassengerView : UserControl
{
    /// <summary>
    /// Each call creates a completely new control tree, replaces Content with it, and then
    /// registers a new name scope for that tree. Controls from an earlier tree are never reused.
    /// Bindings are attached at construction, so they resolve whenever a DataContext arrives,
    /// whether before or after this runs.
    /// </summary>
    void Build()
    {
        // Binds this control's own IsVisible, not the Expander's, so when
        // HasPhysicalPassengerService is false the whole surface is removed from layout, including
        // the nested station, ticket and baggage views further down. The `!` indexer form attaches
        // a binding to the property in place of a fixed value.
        this[!IsVisibleProperty] = new Binding("HasPhysicalPassengerService");
        // The outer Expander's open or closed state is two-way bound to
        // PhysicalPassengerWorkExpanded. The view model therefore both keeps and can set whether
        // the section is open. The inner editor Expander has no such binding, so its state lives
        // only in the control.
        Content = new Expander
        {
            Name = "PhysicalPassengerWork",
            Classes = { "section" },
            Header = "Passenger service",
            [!Expander.IsExpandedProperty] = new Binding("PhysicalPassengerWorkExpanded") { Mode = BindingMode.TwoWay },
            Content = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new StackPanel
                    {
                        // The tight spacing of 3 keeps the summary, the stop status and the plan
                        // reason reading as one block, against the 14 used between sections. All
                        // three lines are one-way text bindings, so they change only when the view
                        // model raises changes for those properties.
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock { Classes = { "body" }, Name = "PhysicalPassengerSummary", [!TextBlock.TextProperty] = new Binding("PhysicalPassengerSummary") },
                            new TextBlock { Classes = { "hint" }, Name = "PhysicalPassengerStopStatus", [!TextBlock.TextProperty] = new Binding("PhysicalPassengerStopStatus") },
                            new TextBlock { Classes = { "hint" }, Name = "PhysicalPassengerPlanReason", [!TextBlock.TextProperty] = new Binding("PhysicalPassengerPlanReason") }
                        }
                    },
                    new Border
                    {
                        Classes = { "card" },
                        [!Visual.IsVisibleProperty] = new Binding("HasPhysicalMixedConductorWork"),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock { Text = "PASSENGER AND FREIGHT STOP WORK", Classes = { "caption" } },
                                new TextBlock { Classes = { "body" }, Name = "PhysicalMixedConductorSummary", [!TextBlock.TextProperty] = new Binding("PhysicalMixedConductorSummary") },
                                new TextBlock { Classes = { "hint" }, Name = "PhysicalPassengerSwitchingStatus", [!TextBlock.TextProperty] = new Binding("PhysicalPassengerSwitchingStatus") },
                                new TextBlock { Text = "Your confirmation records what you checked. It does not detect doors or people, and it is not a hardware door command. Use the freight controls for planned coach parking, pickup and return. Boarding or alighting invalidates this report.", Classes = { "hint" } },
                                new Grid
                                {
                                    Children =
                                    {
                                        new Button
                                        {
                                            // This card appears only while
                                            // HasPhysicalMixedConductorWork is true. The Star plus
                                            // Auto column pair is the right-alignment pattern used
                                            // for single buttons throughout: the Star column takes
                                            // all spare width and the button, in column 1, is
                                            // sized to its content. With a Command bound, the
                                            // Button is enabled only while that command reports it
                                            // can execute. No IsEnabled binding is set here, so
                                            // the command alone gates this action.
                                            Classes = { "primary" }, Name = "SecurePhysicalPassengerPlatform",
                                            Content = "Secure passengers and platform for switching",
                                            [!Button.CommandProperty] = new Binding("SecurePhysicalPassengerPlatformCommand"),
                                            [Grid.ColumnProperty] = 1
                                        }
                                    },
                                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
                                }
                            }
                        }
                    },
                    new Expander
                    {
                        Classes = { "section" }, Name = "PhysicalPassengerEditor",
                        Header = "Author seats and passenger groups before departure",
                        Content = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new TextBlock { Text = "Declare seats on actual non-locomotive equipment and enter named groups. Capacity and demand are not inferred. Both live Conductor and Engineer assignments are required to save. Saving does not board anyone or move the train.", Classes = { "hint" } },
                                new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new TextBlock { Text = "ACTUAL EQUIPMENT AND DECLARED SEATS", Classes = { "caption" } },
                                        new Grid
                                        {
                                            ColumnSpacing = 12,
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // The equipment list comes from
                                                    // CapacityEquipmentChoices and is drawn with
                                                    // PhysicalChoice, which shows each item's Title.
                                                    // That template is typed to
                                                    // SimulationInspectionChoice. The choice is written
                                                    // back two-way to SelectedPhysicalPassengerUnit.
                                                    // CanWorkPhysicalPassengers gates the editor's combo
                                                    // boxes, text box and number boxes, but not its
                                                    // buttons, which depend only on their commands. Next
                                                    // to this combo, the seats box is clamped by the
                                                    // control to the range 1 to 10000. FormatString "0"
                                                    // displays it without decimals.
                                                    [Grid.ColumnProperty] = 0,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Actual passenger equipment", Classes = { "label" } },
                                                        new ComboBox
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerUnit", PlaceholderText = "Choose actual passenger equipment",
                                                            ItemTemplate = PhysicalChoice(),
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("CapacityEquipmentChoices"),
                                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerUnit") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers")
                                                        }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Declared seats in this unit", Classes = { "label" } },
                                                        new NumericUpDown
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerSeats", Minimum = 1, Maximum = 10000, FormatString = "0", Increment = 1,
                                                            [!NumericUpDown.ValueProperty] = new Binding("PhysicalPassengerSeats") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers")
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The tooltip says this adds or updates, so a second
                                                    // declaration for the same equipment is expected to
                                                    // change that unit's entry rather than add a new
                                                    // one. That merging is done by
                                                    // AddPhysicalPassengerCapacityCommand, not here. The
                                                    // capacity list below is capped at 140 pixels so
                                                    // that long lists scroll inside it instead of
                                                    // pushing the rest of the editor down. Its rows use
                                                    // PhysicalSimulationRow typed to
                                                    // SimulationInspectionChoice, so only items of that
                                                    // type get the Title row.
                                                    Classes = { "ghost" }, Name = "AddPhysicalPassengerCapacity", Content = "+ Declared seats",
                                                    [ToolTip.TipProperty] = "Add or update the declared seats for the chosen equipment.",
                                                    [!Button.CommandProperty] = new Binding("AddPhysicalPassengerCapacityCommand"),
                                                    [Grid.ColumnProperty] = 1
                                                }
                                            }
                                        },
                                        new ListBox
                                        { Classes = { "rows" }, MaxHeight = 140, Name = "PhysicalPassengerCapacityRows",
                                          ItemTemplate = PhysicalSimulationRow(typeof(SimulationInspectionChoice)), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerCapacityRows"),
                                          [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerCapacityRow") { Mode = BindingMode.TwoWay } },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // This button has no parameter, so what it removes
                                                    // depends on the view model's
                                                    // SelectedPhysicalPassengerCapacityRow. That
                                                    // property is the only selection state the list
                                                    // above writes, two-way. Clearing the selection in
                                                    // the list clears that property too.
                                                    Classes = { "ghost" }, Name = "RemovePhysicalPassengerCapacity", Content = "Remove selected seating entry",
                                                    [!Button.CommandProperty] = new Binding("RemovePhysicalPassengerCapacityCommand"),
                                                    [Grid.ColumnProperty] = 1
                                                }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new TextBlock { Text = "NAMED PASSENGER GROUPS", Classes = { "caption" } },
                                        new Grid
                                        {
                                            ColumnSpacing = 12,
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // The group name is capped at 240 characters by the
                                                    // TextBox itself, so longer typed or pasted text is
                                                    // cut off before it reaches
                                                    // NewPhysicalPassengerGroupName. The passenger count
                                                    // beside it uses the same 1 to 10000 clamp and
                                                    // whole-number display as the seats box. Both inputs
                                                    // share the CanWorkPhysicalPassengers gate with the
                                                    // rest of the editor.
                                                    [Grid.ColumnProperty] = 0,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Group name", Classes = { "label" } },
                                                        new TextBox { Classes = { "input" }, Name = "PhysicalPassengerName", MaxLength = 240, PlaceholderText = "Group name", [!TextBox.TextProperty] = new Binding("NewPhysicalPassengerGroupName") { Mode = BindingMode.TwoWay }, [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers") }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Passenger count", Classes = { "label" } },
                                                        new NumericUpDown
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerCount", Minimum = 1, Maximum = 10000, FormatString = "0", Increment = 1,
                                                            [!NumericUpDown.ValueProperty] = new Binding("NewPhysicalPassengerGroupPassengerCount") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers")
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Grid
                                        {
                                            ColumnSpacing = 12,
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // Boarding and alighting combos are fed from the
                                                    // same PhysicalPlanStopChoices list and drawn with
                                                    // PhysicalStop, which shows each stop's Name.
                                                    // Nothing in this view filters the alighting list to
                                                    // stops after the chosen boarding stop. The
                                                    // placeholder text is the only hint of that order,
                                                    // so any ordering check belongs to the view model or
                                                    // its commands.
                                                    [Grid.ColumnProperty] = 0,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Board at", Classes = { "label" } },
                                                        new ComboBox
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerBoardStop", PlaceholderText = "Choose origin or actual boarding stop",
                                                            ItemTemplate = PhysicalStop(),
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPlanStopChoices"),
                                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("NewPhysicalPassengerGroupBoardingStop") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers")
                                                        }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Alight at", Classes = { "label" } },
                                                        new ComboBox
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerAlightStop", PlaceholderText = "Choose a later actual stop",
                                                            ItemTemplate = PhysicalStop(),
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPlanStopChoices"),
                                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("NewPhysicalPassengerGroupAlightingStop") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanWorkPhysicalPassengers")
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The draft group list below is capped at 180
                                                    // pixels. It shares the Title row template with the
                                                    // capacity list. Its selection goes two-way to
                                                    // SelectedPhysicalPassengerDraftGroup, which the
                                                    // remove-group button depends on.
                                                    // PhysicalPassengerDraftStatus is the text slot
                                                    // where the view model can report results of the
                                                    // add, remove, reload and save commands.
                                                    Classes = { "ghost" }, Name = "AddPhysicalPassengerGroup", Content = "+ Passenger group",
                                                    [!Button.CommandProperty] = new Binding("AddPhysicalPassengerGroupCommand"),
                                                    [Grid.ColumnProperty] = 1
                                                }
                                            }
                                        },
                                        new ListBox { Classes = { "rows" }, MaxHeight = 180, Name = "PhysicalPassengerDraftGroups",
                                          ItemTemplate = PhysicalSimulationRow(typeof(SimulationInspectionChoice)),
                                          [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerDraftGroupRows"),
                                          [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerDraftGroup") { Mode = BindingMode.TwoWay } },
                                        new TextBlock { Name = "PhysicalPassengerDraftStatus", Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerDraftStatus") },
                                        new WrapPanel
                                        {
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // These three buttons sit in a right-aligned
                                                    // WrapPanel rather than a Grid, so on a narrow
                                                    // surface they flow onto extra lines instead of
                                                    // being clipped. Each has an 8-pixel right margin
                                                    // and a 6-pixel bottom margin, so the spacing holds
                                                    // both across and between wrapped lines. Reload and
                                                    // save are separate commands; neither button does
                                                    // anything beyond invoking its bound command.
                                                    Classes = { "ghost" }, Name = "RemovePhysicalPassengerGroup", Content = "Remove selected group", Margin = new Thickness(0, 0, 8, 6),
                                                    [!Button.CommandProperty] = new Binding("RemovePhysicalPassengerGroupCommand")
                                                },
                                                new Button
                                                {
                                                    Classes = { "ghost" }, Name = "ReloadPhysicalPassengerPlan", Content = "Discard draft and reload saved manifest", Margin = new Thickness(0, 0, 8, 6),
                                                    [!Button.CommandProperty] = new Binding("ReloadPhysicalPassengerPlanCommand")
                                                },
                                                new Button
                                                {
                                                    Classes = { "primary" }, Name = "SavePhysicalPassengerPlan", Content = "Save passenger service manifest", Margin = new Thickness(0, 0, 8, 6),
                                                    [!Button.CommandProperty] = new Binding("SavePhysicalPassengerPlanCommand")
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 14,
                        [!Visual.IsVisibleProperty] = new Binding("HasPhysicalPassengerManifest"),
                        Children =
                        {
                            new Expander
                            {
                                // The stack that holds this Expander is shown only when
                                // HasPhysicalPassengerManifest is true. That one flag hides
                                // everything from here to the platform-clear button, including the
                                // nested station, ticket and baggage views. Saved capacity and
                                // receipts use PhysicalSimulationRow typed to object, so every
                                // item, of any type, gets the Title row. The manifest and
                                // cleared-stop lines use PhysicalText, which shows each item
                                // itself. These are plain ItemsControls, so they offer no
                                // selection.
                                Name = "PhysicalPassengerManifest", Classes = { "section" }, Header = "Saved seating, manifest and platform confirmations",
                                Content = new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new TextBlock { Text = "SAVED SEATING AND MANIFEST", Classes = { "caption" } },
                                        new ItemsControl { Name = "PhysicalPassengerSavedCapacity", ItemTemplate = PhysicalSimulationRow(typeof(object)), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerSavedCapacityRows") },
                                        new ItemsControl { Name = "PhysicalPassengerManifestLines", ItemTemplate = PhysicalText(), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerManifestLines") },
                                        new ItemsControl { Name = "PhysicalPassengerClearedStops", ItemTemplate = PhysicalText(), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerClearedStops") },
                                        new TextBlock { Text = "RETAINED SERVICE RECEIPTS", Classes = { "caption" } },
                                        new ItemsControl { Name = "PhysicalPassengerReceipts", ItemTemplate = PhysicalSimulationRow(typeof(object)), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerReceiptRows") }
                                    }
                                }
                            },
                            new Border { Classes = { "card" }, Child = new StackPanel { Spacing = 10, Children = {
                                new TextBlock { Text = "THE PASSENGER GROUP", Classes = { "caption" } },
                                new StackPanel { Children = {
                                    new TextBlock { Text = "Passenger group", Classes = { "label" } },
                                    new ComboBox
                                    {
                                        Classes = { "input" }, Name = "PhysicalPassengerGroup", PlaceholderText = "Choose a passenger group",
                                        ItemTemplate = PhysicalChoice(),
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerGroupChoices"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerGroup") { Mode = BindingMode.TwoWay }
                                    }
                                } },
                                new TextBlock { Name = "PhysicalPassengerSelectedGroupStatus", Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerSelectedGroupStatus") }
                            } } },
                            new Expander
                            {
                                Classes = { "section" }, Name = "PhysicalPassengerAllocationDetails",
                                Header = "Assign passengers to coaches",
                                Content = new StackPanel
                                {
                                    Spacing = 12,
                                    Children =
                                    {
                                        new TextBlock { Text = "COACH ALLOCATION", Classes = { "caption" } },
                                        new TextBlock { Text = "Choose a saved party and assign explicit passenger counts to declared coaches. A party can occupy more than one coach. Counts are not distributed automatically.", Classes = { "hint" } },
                                        new TextBlock { Name = "PhysicalPassengerAllocationParty", Classes = { "title" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerAllocationPartyStatus") },
                                        new Grid
                                        {
                                            ColumnSpacing = 12,
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // The allocation section reads its party heading
                                                    // from PhysicalPassengerAllocationPartyStatus, and
                                                    // its inputs are gated by
                                                    // CanAllocatePhysicalPassengers, not by the editor's
                                                    // CanWorkPhysicalPassengers. Allocation can
                                                    // therefore be enabled while seat and group
                                                    // authoring is locked, and the other way round. The
                                                    // group combo in the card above has no IsEnabled
                                                    // binding at all, so it stays usable whenever the
                                                    // manifest stack is visible. The count box uses the
                                                    // same 1 to 10000 clamp as the editor.
                                                    [Grid.ColumnProperty] = 0,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Declared coach", Classes = { "label" } },
                                                        new ComboBox
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerAllocationCoach", PlaceholderText = "Choose a declared coach",
                                                            ItemTemplate = PhysicalChoice(),
                                                            [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerAllocationVehicleChoices"),
                                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerAllocationVehicle") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanAllocatePhysicalPassengers")
                                                        }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Passengers from this party in the selected coach", Classes = { "label" } },
                                                        new NumericUpDown
                                                        {
                                                            Classes = { "input" }, Name = "PhysicalPassengerAllocationCount", Minimum = 1, Maximum = 10000, FormatString = "0", Increment = 1,
                                                            [!NumericUpDown.ValueProperty] = new Binding("NewPhysicalPassengerAllocationPassengerCount") { Mode = BindingMode.TwoWay },
                                                            [!InputElement.IsEnabledProperty] = new Binding("CanAllocatePhysicalPassengers")
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The tooltip's add-or-update wording means the same
                                                    // coach chosen twice for one party is expected to
                                                    // replace that coach's count rather than add a
                                                    // second entry. The view only invokes the command.
                                                    // The allocation rows list below is capped at 150
                                                    // pixels and writes its selection two-way to
                                                    // SelectedPhysicalPassengerAllocationRow.
                                                    Classes = { "ghost" }, Name = "AddPhysicalPassengerAllocation", Content = "+ Coach count",
                                                    [ToolTip.TipProperty] = "Add or update this party's count in the selected coach.",
                                                    [!Button.CommandProperty] = new Binding("AddPhysicalPassengerAllocationCommand"),
                                                    [Grid.ColumnProperty] = 1
                                                }
                                            }
                                        },
                                        new ListBox { Classes = { "rows" }, MaxHeight = 150, Name = "PhysicalPassengerAllocationRows",
                                      ItemTemplate = PhysicalSimulationRow(typeof(SimulationInspectionChoice)),
                                      [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerAllocationGroupRows"),
                                      [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerAllocationRow") { Mode = BindingMode.TwoWay } },
                                        new TextBlock { Name = "PhysicalPassengerAllocationStatus", Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerAllocationStatus") },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // This three-column grid, Star then Auto then Auto,
                                                    // pushes both buttons to the right edge. The 8-pixel
                                                    // right margin on remove keeps it apart from save in
                                                    // column 2. Adding and removing rows only edits the
                                                    // list shown above. Save is a separate command, and
                                                    // the view has nothing that saves automatically.
                                                    Classes = { "ghost" }, Name = "RemovePhysicalPassengerAllocation", Content = "Remove selected allocation",
                                                    Margin = new Thickness(0, 0, 8, 0),
                                                    [!Button.CommandProperty] = new Binding("RemovePhysicalPassengerAllocationCommand"),
                                                    [Grid.ColumnProperty] = 1
                                                },
                                                new Button
                                                {
                                                    Classes = { "primary" }, Name = "SavePhysicalPassengerAllocation", Content = "Save this party's coach allocations",
                                                    [!Button.CommandProperty] = new Binding("SavePhysicalPassengerAllocationCommand"),
                                                    [Grid.ColumnProperty] = 2
                                                }
                                            }
                                        },
                                        new TextBlock { Name = "PhysicalPassengerSelectedLocation", Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerAllocationSelectedLocation") }
                                    }
                                }
                            },
                            new Expander
                            {
                                Classes = { "section" }, Name = "PhysicalPassengerLocations",
                                Header = "Parked coaches and passenger locations",
                                Content = new StackPanel
                                {
                                    Spacing = 12,
                                    Children =
                                    {
                                        new TextBlock { Name = "PhysicalPassengerLocationSummary", Classes = { "title" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerLocationSummary") },
                                        new ItemsControl { Name = "PhysicalPassengerCoachLocationLines", ItemTemplate = PhysicalText(), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerCoachLocationLines") },
                                        new StackPanel
                                        {
                                            [!Visual.IsVisibleProperty] = new Binding("CanParkPhysicalPassengerCuts"),
                                            Children =
                                            {
                                                new TextBlock { Text = "Actual parked coaches", Classes = { "label" } },
                                                new ComboBox
                                                {
                                                    Classes = { "input" }, Name = "PhysicalPassengerParkedCut", PlaceholderText = "Choose actual parked coaches",
                                                    ItemTemplate = PhysicalChoice(),
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerParkedCutChoices"),
                                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPhysicalPassengerParkedCut") { Mode = BindingMode.TwoWay },
                                                    [!Visual.IsVisibleProperty] = new Binding("CanParkPhysicalPassengerCuts")
                                                }
                                            }
                                        },
                                        new TextBlock { Name = "PhysicalPassengerParkedServiceStatus", Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerParkedCutStatus") },
                                        new ItemsControl { Name = "PhysicalPassengerParkedCoachLines", ItemTemplate = PhysicalText(), [!ItemsControl.ItemsSourceProperty] = new Binding("PhysicalPassengerParkedCoachLocationLines") },
                                        new TextBlock { Text = "Use the passenger group controls for work permitted at the coaches' observed location. To rejoin, confirm this cut secure, use the existing actual pickup instruction, then return and review the full consist before final platform clearance.", Classes = { "hint" }, [!Visual.IsVisibleProperty] = new Binding("CanParkPhysicalPassengerCuts") },
                                        new Grid
                                        {
                                            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The parked-cut combo, the rejoin hint and this
                                                    // button are each shown only while
                                                    // CanParkPhysicalPassengerCuts is true. The combo is
                                                    // also inside a panel bound to the same flag. The
                                                    // location summary, the coach location lines and the
                                                    // parked-cut status stay visible either way. The
                                                    // button takes no parameter, so the equipment it
                                                    // acts on comes from
                                                    // SelectedPhysicalPassengerParkedCut.
                                                    Classes = { "primary" }, Name = "SecurePhysicalPassengerParkedCoaches", Content = "Confirm selected parked equipment secure for coupling",
                                                    [!Button.CommandProperty] = new Binding("SecurePhysicalPassengerParkedCoachesCommand"),
                                                    [!Visual.IsVisibleProperty] = new Binding("CanParkPhysicalPassengerCuts"),
                                                    [Grid.ColumnProperty] = 1
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new PhysicalStationPassengerView(),
                            new PhysicalTicketBookView(),
                            new PhysicalBaggageView(),
                            new Grid
                            {
                                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                                Children =
                                {
                                    new Button
                                    {
                                        // The three nested views above are created with no
                                        // arguments and get their data by inheriting this
                                        // control's DataContext through the tree. RegisterNames
                                        // adds each of them under its own Name, if it has one, but
                                        // does not descend into them, so names inside them are not
                                        // in this control's scope. The alight and board buttons
                                        // act on the group chosen in the passenger-group card,
                                        // through SelectedPhysicalPassengerGroup.
                                        Classes = { "ghost" }, Name = "AlightPhysicalPassengerGroup", Content = "Confirm selected group alighted",
                                        Margin = new Thickness(0, 0, 8, 0),
                                        [!Button.CommandProperty] = new Binding("AlightPhysicalPassengerGroupCommand"),
                                        [Grid.ColumnProperty] = 1
                                    },
                                    new Button
                                    {
                                        Classes = { "primary" }, Name = "BoardPhysicalPassengerGroup", Content = "Confirm selected group boarded",
                                        [!Button.CommandProperty] = new Binding("BoardPhysicalPassengerGroupCommand"),
                                        [Grid.ColumnProperty] = 2
                                    }
                                }
                            },
                            new TextBlock
                            {
                                Text = "These are your reports of passenger work and a clear platform, not sensor readings or physical door commands. Alight the required groups first. Confirm all stop work and wait for the authored dwell before clearing the platform.",
                                Classes = { "hint" }
                            },
                            new Grid
                            {
                                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                Children =
                                {
                                    new Button
                                    {
                                        // Platform clearance is the last control in the manifest
                                        // stack and is gated only by its command. The hint above
                                        // lists the steps the driver is asked to do before
                                        // pressing it, but this view enforces none of them. The
                                        // PhysicalPassengerMessage line after the stack stays
                                        // visible even without a manifest, so the view model can
                                        // report messages from any of these commands there.
                                        Classes = { "primary" }, Name = "ClearPhysicalPassengerPlatform", Content = "Confirm doors closed and platform clear",
                                        [!Button.CommandProperty] = new Binding("ClearPhysicalPassengerPlatformCommand"),
                                        [Grid.ColumnProperty] = 1
                                    }
                                }
                            }
                        }
                    },
                    new TextBlock { Name = "PhysicalPassengerMessage", Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("PhysicalPassengerMessage") }
                }
            }
        };
        // Names can only be registered after Content is assigned, because RegisterNames finds
        // elements by walking LogicalChildren from this control. Calling it earlier would find no
        // tree, so lookups by name would fail.
        RegisterNames();
    }

    /// <summary>
    /// Builds a fresh scope, fills it, then attaches and completes it. Any scope set on this
    /// control by an earlier Build call is replaced, not merged, so names from a discarded tree
    /// cannot be found any more.
    /// </summary>
    void RegisterNames()
    {
        // The scope is new on every call, so duplicate checks apply only within the current tree
        // and never against names from a discarded one.
        var scope = new NameScope();
        RegisterNames(scope, this);
        // The scope is attached to this control only after every name is registered. Lookups from
        // elements inside the tree search upward for the nearest scope, so they find this one,
        // with the full set of names.
        NameScope.SetNameScope(this, scope);
        // Complete is called last, once the scope holds every name. Nothing is registered in this
        // scope after this point.
        scope.Complete();
    }

    /// <summary>
    /// Walks the logical tree depth first from the given parent. Avalonia's NameScope.Register
    /// rejects a second, different element under a name already taken, so every Name in this tree
    /// must be unique. For example, two controls both named "PhysicalPassengerCount" would make
    /// Build fail at this point.
    /// </summary>
    static void RegisterNames(NameScope scope, ILogical parent)
    {
        foreach (var child in parent.LogicalChildren)
        {
            // The property pattern matches only styled elements whose Name is not null. Unnamed
            // panels, grids and text blocks are skipped here, but they are still walked below, so
            // named controls nested inside them are still found.
            if (child is StyledElement { Name: { } name } element)
                scope.Register(name, element);
            // A nested UserControl is registered itself, if it has a name, but its children are
            // not walked. Names inside views such as PhysicalBaggageView therefore stay out of
            // this control's scope and cannot clash with the names here.
            if (child is not UserControl)
                RegisterNames(scope, child);
        }
    }

    /// <summary>
    /// Draws a SimulationInspectionChoice as a single TextBlock bound to its Title. The template
    /// ignores both the item and the scope arguments, relying only on the DataContext binding. Each
    /// call returns a new template, so each combo has its own.
    /// </summary>
    static FuncDataTemplate<SimulationInspectionChoice> PhysicalChoice() => new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") });

    /// <summary>
    /// Draws a SimulationConductorStop by its Name. Both stop combos call this separately, so they
    /// get separate template instances over the same items.
    /// </summary>
    static FuncDataTemplate<SimulationConductorStop> PhysicalStop() => new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });

    /// <summary>
    /// The "." path binds to the item itself, so string lines appear as they are, and any other
    /// object appears as its string conversion. Every line gets the "hint" style.
    /// </summary>
    static FuncDataTemplate<object> PhysicalText() => new((_, _) =>
        new TextBlock { Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding(".") });

    /// <summary>
    /// Unlike the generic factories, the data type here is chosen at run time. The template matches
    /// only items that are instances of that type. With typeof(object) it matches every item. With
    /// typeof(SimulationInspectionChoice), items of any other type are not drawn by it, and the
    /// list falls back to its default item display.
    /// </summary>
    static FuncDataTemplate PhysicalSimulationRow(Type dataType)
    {
        // Each row is a StackPanel holding one "body" TextBlock bound to Title. An item with no
        // Title property shows an empty row rather than raising an error.
        return new(dataType, (_, _) => new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("Title") }
            }
        });
    }
}

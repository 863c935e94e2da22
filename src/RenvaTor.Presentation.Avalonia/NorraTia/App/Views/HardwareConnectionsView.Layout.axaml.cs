/*
 * Builds the whole hardware-connections panel in code and binds every dynamic value, visibility
 * flag and command to view-model properties by path, so the controls show whatever the DataContext
 * exposes. BuildLayout creates a dark-themed expander whose content is a vertical stack: a
 * summary, the saved-connections card, a local runtime section, the connection editor with its
 * save and discard buttons, and a driver-usage card. Controls that other code may need to find are
 * passed through a local helper that registers them in a single NameScope. That scope is attached
 * to the view and completed only after every control has been registered, so all registrations
 * must happen before the final two calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public sealed partial class HardwareConnectionsView : UserControl
{
    private static void BuildLayout(HardwareConnectionsView view)
    {
        // One scope is shared by every Named call below; it is attached to the view only at the
        // end of the method.
        var nameScope = new NameScope();

        // Registers the control under the Name set in its own object initializer and returns it
        // unchanged, so creation, naming and registration fit in one expression; the initializer
        // runs before this call, so the Name is already set.
        T Named<T>(T control) where T : Control
        {
            // The null-forgiving operator only silences the compiler; a control passed here
            // without a Name set would reach Register with null. Names must also be unique within
            // this one scope.
            nameScope.Register(control.Name!, control);
            return control;
        }

        // Visibility and expansion both come from the view model; the two-way expansion binding
        // writes the user's open or closed choice back to HardwareConnectionsExpanded.
        var disclosure = Named(new Expander
        {
            Name = "HardwareConnectionsDisclosure",
            Classes = { "section" },
            Header = "Hardware connections",
            [!Visual.IsVisibleProperty] = new Binding("ShowHardware"),
            [!Expander.IsExpandedProperty] = new Binding("HardwareConnectionsExpanded") { Mode = BindingMode.TwoWay },
        });

        // Wrapping the expander in a ThemeVariantScope forces the dark theme variant on this
        // subtree regardless of the application's theme.
        view.Content = new ThemeVariantScope
        {
            RequestedThemeVariant = ThemeVariant.Dark,
            Child = disclosure,
        };

        var mainPanel = new StackPanel { Spacing = 14 };
        // The stack is attached to the expander before it is filled; adding children later still
        // shows them because the panel's Children collection is live.
        disclosure.Content = mainPanel;

        // Summary of the hardware configuration
        var summaryPanel = new StackPanel { Spacing = 3 };
        // This summary line is not registered by name, so it cannot be looked up through the name
        // scope, unlike the status line below it.
        summaryPanel.Children.Add(new TextBlock
        {
            Classes = { "body" },
            [!TextBlock.TextProperty] = new Binding("HardwareConnectionsSummary"),
        });
        summaryPanel.Children.Add(Named(new TextBlock
        {
            Name = "HardwareConfigurationStatus",
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("HardwareConfigurationStatusText"),
        }));
        mainPanel.Children.Add(summaryPanel);

        // Saved connections card
        var savedPanel = new StackPanel { Spacing = 10 };
        // The card border only frames the saved-connections stack; all the card's rows are added
        // to savedPanel.
        mainPanel.Children.Add(new Border
        {
            Classes = { "card" },
            Child = savedPanel,
        });

        // "*,Auto" lets the title take the remaining width while the actions column sizes to its
        // content and sits at the right edge.
        var savedHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        savedPanel.Children.Add(savedHeader);

        var savedTitle = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        savedTitle.Children.Add(new TextBlock
        {
            Text = "SAVED CONNECTIONS",
            Classes = { "caption" },
        });
        savedTitle.Children.Add(Named(new TextBlock
        {
            Name = "HardwareConnectionSlotSummary",
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("HardwareConnectionSlotSummary"),
        }));
        savedHeader.Children.Add(savedTitle);

        var savedActions = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two-way binding writes the checkbox state back to HardwareShowOpenSlots, which the view
        // model can use to change which slot choices are offered.
        savedActions.Children.Add(Named(new CheckBox
        {
            Name = "HardwareShowOpenSlots",
            Content = "Show open slots",
            [!CheckBox.IsCheckedProperty] = new Binding("HardwareShowOpenSlots") { Mode = BindingMode.TwoWay },
        }));
        savedActions.Children.Add(new Button
        {
            Classes = { "ghost" },
            Content = "↻ Refresh",
            [!Button.CommandProperty] = new Binding("RefreshHardwareCommand"),
        });
        savedHeader.Children.Add(savedActions);

        // The indeterminate bar is visible only while IsHardwareBusy is true, giving a thin
        // activity strip 3 units high without any progress value.
        savedPanel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            [!Visual.IsVisibleProperty] = new Binding("IsHardwareBusy"),
            Height = 3,
        });

        // The selection writes back to SelectedHardwareConnection; the box is hidden when there
        // are no choices and disabled when CanChangeHardwareConnectionSlot is false. The template
        // ignores both factory arguments and builds a fresh item control per entry, whose bindings
        // resolve against that HardwareSlotChoice as its DataContext.
        savedPanel.Children.Add(Named(new ComboBox
        {
            Name = "HardwareConnectionChoice",
            Classes = { "input" },
            [!ComboBox.ItemsSourceProperty] = new Binding("HardwareConnectionChoices"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedHardwareConnection") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("HasHardwareConnectionChoices"),
            [!InputElement.IsEnabledProperty] = new Binding("CanChangeHardwareConnectionSlot"),
            PlaceholderText = "Choose a saved connection slot",
            ItemTemplate = new FuncDataTemplate<HardwareSlotChoice>((_, _) => BuildSlotChoiceItem()),
        }));

        // The star column 0 stays empty and pushes the two buttons in columns 1 and 2 to the
        // right; the 8-unit right margin on the first button is the gap between them.
        var savedButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        savedButtons.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Name = "HardwareConnectionNew",
            Classes = { "ghost" },
            Content = "+ New connection",
            Margin = new Thickness(0, 0, 8, 0),
            [!Button.CommandProperty] = new Binding("BeginNewHardwareConnectionCommand"),
        }));
        // Both the label and the command come from the view model, so the button text can change
        // with the state the view model reports.
        savedButtons.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "primary" },
            [!ContentControl.ContentProperty] = new Binding("ConnectHardwareCommandLabel"),
            [!Button.CommandProperty] = new Binding("ConnectSelectedHardwareCommand"),
        });
        savedPanel.Children.Add(savedButtons);

        // Local runtime connections
        var runtimeSection = new StackPanel
        {
            Spacing = 14,
            [!Visual.IsVisibleProperty] = new Binding("IsHardwareDriverOverrideVisible"),
        };
        mainPanel.Children.Add(runtimeSection);

        var runtimePanel = new StackPanel { Spacing = 10 };
        runtimeSection.Children.Add(new Border
        {
            Classes = { "card" },
            Child = runtimePanel,
        });

        var runtimeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        runtimePanel.Children.Add(runtimeHeader);

        var runtimeTitle = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0),
        };
        runtimeTitle.Children.Add(new TextBlock
        {
            Text = "CONNECT AND RUN",
            Classes = { "caption" },
        });
        runtimeTitle.Children.Add(Named(new TextBlock
        {
            Name = "HardwareRuntimeStatus",
            Classes = { "title" },
            [!TextBlock.TextProperty] = new Binding("HardwareRuntimeStatusText"),
        }));
        runtimeHeader.Children.Add(runtimeTitle);

        runtimeHeader.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Name = "HardwareRuntimeRefresh",
            Classes = { "ghost" },
            Content = "↻ Status",
            Margin = new Thickness(0, 0, 8, 0),
            [!Button.CommandProperty] = new Binding("RefreshHardwareRuntimeCommand"),
        }));
        runtimeHeader.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 2,
            Name = "HardwareConnect",
            Classes = { "primary" },
            Content = "Connect selected",
            [!Button.CommandProperty] = new Binding("ToggleHardwareRuntimeCommand"),
        }));

        runtimePanel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("HardwareRuntimeDriverPackHint"),
        });

        runtimePanel.Children.Add(new ProgressBar
        {
            Height = 3,
            IsIndeterminate = true,
            [!Visual.IsVisibleProperty] = new Binding("IsHardwareRuntimeInstalling"),
        });

        // The "!" in the path negates the boolean, so the box is enabled only while
        // IsHardwareRuntimeInstalling is false, the opposite of when the install progress bar
        // above is shown.
        runtimePanel.Children.Add(Named(new ComboBox
        {
            Name = "HardwareRuntimeChoice",
            Classes = { "input" },
            [!ComboBox.ItemsSourceProperty] = new Binding("HardwareRuntimeConnectionChoices"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedHardwareRuntimeConnectionChoice") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("HasHardwareRuntimeConnectionChoices"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsHardwareRuntimeInstalling"),
            PlaceholderText = "Choose a local connection",
            ItemTemplate = new FuncDataTemplate<HardwareRuntimeConnectionChoice>((_, _) => BuildRuntimeChoiceItem()),
        }));

        // Bound to the same HardwareRuntimeConnectionChoices collection as the combo box, so each
        // local connection appears both as a selectable entry and as its own row built by
        // BuildRuntimeRow.
        runtimePanel.Children.Add(Named(new ItemsControl
        {
            Name = "HardwareRuntimeRows",
            [!ItemsControl.ItemsSourceProperty] = new Binding("HardwareRuntimeConnectionChoices"),
            ItemTemplate = new FuncDataTemplate<HardwareRuntimeConnectionChoice>((_, _) => BuildRuntimeRow()),
        }));

        runtimePanel.Children.Add(new TextBlock
        {
            Text = "Disconnect closes the interface; it does not switch off track power.",
            Classes = { "hint" },
        });

        // Same right-aligned pair layout as the saved-connection buttons: empty star column, then
        // two Auto columns for the buttons.
        var disconnectButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        disconnectButtons.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Name = "HardwareDisconnect",
            Classes = { "ghost" },
            Content = "Disconnect selected",
            Margin = new Thickness(0, 0, 8, 0),
            [!Button.CommandProperty] = new Binding("DisconnectSelectedHardwareCommand"),
        }));
        disconnectButtons.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 2,
            Name = "HardwareDisconnectAll",
            Classes = { "ghost" },
            Content = "Disconnect all",
            [!Button.CommandProperty] = new Binding("DisconnectAllHardwareCommand"),
        }));
        runtimePanel.Children.Add(disconnectButtons);

        runtimePanel.Children.Add(Named(new TextBlock
        {
            Name = "HardwareRuntimeMessage",
            [!TextBlock.TextProperty] = new Binding("HardwareRuntimeMessage"),
            [!Visual.IsVisibleProperty] = new Binding("HasHardwareRuntimeMessage"),
            Classes = { "hint" },
        }));

        // The feedback view is created here without any bindings set on it, so it takes its
        // DataContext from this section's inherited data context.
        runtimeSection.Children.Add(new HardwareLayoutFeedbackView());

        // The template is used only when CurrentPage holds a UserAccountViewModel; the content is
        // stretched horizontally to fill the section width.
        runtimeSection.Children.Add(new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding("CurrentPage"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ContentTemplate = new FuncDataTemplate<UserAccountViewModel>((_, _) => BuildUserAccountContent()),
        });

        // Connection editor
        mainPanel.Children.Add(new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding("DialogPage"),
            [!Visual.IsVisibleProperty] = new Binding("IsDialogOpen"),
            ContentTemplate = new FuncDataTemplate<HardwareConnectionEditorViewModel>((_, _) => BuildConnectionEditorContent()),
        });

        // This warning shows only while HasBlockingDesignEditor is true.
        mainPanel.Children.Add(new TextBlock
        {
            Text = "Unsaved hardware changes: save or discard before opening another design editor or changing files.",
            [!Visual.IsVisibleProperty] = new Binding("HasBlockingDesignEditor"),
            Classes = { "hint" },
        });

        // The save and discard buttons share the IsDialogOpen binding with the editor above, so
        // they appear and disappear together with it.
        var editorButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            [!Visual.IsVisibleProperty] = new Binding("IsDialogOpen"),
        };
        editorButtons.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Name = "HardwareConnectionDiscard",
            Classes = { "ghost" },
            Content = "Discard edits",
            Margin = new Thickness(0, 0, 8, 0),
            [!Button.CommandProperty] = new Binding("DiscardHardwareConnectionEditCommand"),
        }));
        editorButtons.Children.Add(Named(new Button
        {
            [Grid.ColumnProperty] = 2,
            Name = "HardwareConnectionSave",
            Classes = { "primary" },
            Content = "Save configuration",
            [!Button.CommandProperty] = new Binding("SaveHardwareConnectionFromEditorCommand"),
        }));
        mainPanel.Children.Add(editorButtons);

        // The message line is hidden when HasHardwareConnectionsMessage is false, so an empty
        // status message takes no space.
        mainPanel.Children.Add(Named(new TextBlock
        {
            Name = "HardwareConnectionsMessage",
            [!TextBlock.TextProperty] = new Binding("HardwareConnectionsStatusMessage"),
            [!Visual.IsVisibleProperty] = new Binding("HasHardwareConnectionsMessage"),
            Classes = { "hint" },
        }));

        // Driver usage card
        var driverUsagePanel = new StackPanel { Spacing = 8 };
        // The whole driver-usage card is governed by IsHardwareSectionVisible, independently of
        // the runtime section's own visibility binding.
        mainPanel.Children.Add(Named(new Border
        {
            Name = "DriverUsageCard",
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("IsHardwareSectionVisible"),
            Child = driverUsagePanel,
        }));

        var driverUsageHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        driverUsageHeader.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            Text = "HARDWARE DRIVER USE",
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Center,
        });

        var driverUsageActions = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        driverUsageActions.Children.Add(new Button
        {
            Classes = { "ghost" },
            Content = "↻ Refresh",
            [!Button.CommandProperty] = new Binding("RefreshDriverUsageCommand"),
        });
        // Unlike the other buttons, export has no command binding; its enabled state comes from
        // CanExportDriverUsage and its action from the Click handler attached below.
        var driverUsageExport = Named(new Button
        {
            Name = "DriverUsageExport",
            Classes = { "ghost" },
            Content = "Export for an offline computer",
            [!InputElement.IsEnabledProperty] = new Binding("CanExportDriverUsage"),
        });
        // The handler belongs to the view instance passed in, so each view built by this method
        // routes the click to its own ExportDriverUsage method.
        driverUsageExport.Click += view.ExportDriverUsage;
        driverUsageActions.Children.Add(driverUsageExport);
        driverUsageHeader.Children.Add(driverUsageActions);
        driverUsagePanel.Children.Add(driverUsageHeader);

        // The driver-usage lines wrap, so long driver lists and disclosure text grow downward
        // instead of being clipped; two of them hide themselves through their Has… flags.
        driverUsagePanel.Children.Add(Named(new TextBlock
        {
            Name = "DriverUsageStatusLine",
            [!TextBlock.TextProperty] = new Binding("DriverUsageStatusLineText"),
            Classes = { "body" },
            TextWrapping = TextWrapping.Wrap,
        }));
        driverUsagePanel.Children.Add(Named(new TextBlock
        {
            Name = "DriverUsageDriversLine",
            [!TextBlock.TextProperty] = new Binding("DriverUsageDriversLineText"),
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("HasDriverUsageDriversLine"),
        }));
        driverUsagePanel.Children.Add(Named(new TextBlock
        {
            Name = "DriverUsageDisclosureText",
            [!TextBlock.TextProperty] = new Binding("DriverUsageDisclosureText"),
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
        }));
        driverUsagePanel.Children.Add(Named(new TextBlock
        {
            Name = "DriverUsageMessageLine",
            [!TextBlock.TextProperty] = new Binding("DriverUsageMessageLineText"),
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("HasDriverUsageMessageLine"),
        }));

        // Attaching the scope to the view lets name lookups on the view find every control
        // registered through Named.
        NameScope.SetNameScope(view, nameScope);
        // Completing the scope closes it to further registrations, so it must come after the last
        // Named call; any control registered after this point would fail.
        nameScope.Complete();
    }
}

/*
 * Builds the parts of the hardware connections view that are made in code. InitializeComponent
 * hands the whole view to BuildLayout, and BuildLayout's FuncDataTemplates call the static
 * builders here for each item or page. Each builder returns a new control tree that binds by path
 * to its own DataContext, which is the template's item: a HardwareSlotChoice, a
 * HardwareRuntimeConnectionChoice, a UserAccountViewModel or a HardwareConnectionEditorViewModel.
 * The editor's inputs bind two-way, so edits write straight back to the editor view model, while
 * labels and hints only read from it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// The item builders of the code-built panel (.Layout BuildLayout): the saved-slot and runtime choices,
/// the runtime rows, the account content and the connection editor.
/// </summary>
public sealed partial class HardwareConnectionsView
{
    /// <summary>The .axaml of this view is another version; the panel is built in code.</summary>
    private void InitializeComponent() => BuildLayout(this);

    /// <summary>One saved slot: its label and, for a filled slot, driver and endpoint.</summary>
    private static Control BuildSlotChoiceItem()
    {
        var panel = new StackPanel { Spacing = 1 };
        // nameof ties these paths to the HardwareSlotChoice members, so renaming a property there
        // breaks the build instead of quietly leaving the text empty.
        panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(HardwareSlotChoice.Label)) });
        // BoolConverters.Not inverts IsOpen, so the detail line shows only for a filled slot. An
        // open slot, with IsOpen true, hides it, and the hidden line takes no space.
        panel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding(nameof(HardwareSlotChoice.Detail)),
            [!Visual.IsVisibleProperty] = new Binding(nameof(HardwareSlotChoice.IsOpen)) { Converter = Avalonia.Data.Converters.BoolConverters.Not },
        });
        return panel;
    }

    /// <summary>One runtime connection in the picker: its name.</summary>
    private static Control BuildRuntimeChoiceItem() =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Source.DisplayName") };

    /// <summary>One runtime connection row: name, driver and phase.</summary>
    private static Control BuildRuntimeRow()
    {
        // The star column gives the names the spare width and pushes the phase in the Auto column
        // to the right edge. The vertical margin of 2 spaces adjacent rows.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
        var names = new StackPanel { Spacing = 1 };
        // The paths begin with Source because the row's item exposes its values through a Source
        // property. Unlike the nameof paths, these strings are not checked at compile time.
        names.Children.Add(new TextBlock { Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("Source.DisplayName") });
        names.Children.Add(new TextBlock { Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("Source.DriverType") });
        row.Children.Add(names);
        row.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "hint" },
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Source.Phase"),
        });
        return row;
    }

    /// <summary>The account page beside the runtime: the layout feedback filter and its message.</summary>
    private static Control BuildUserAccountContent()
    {
        var panel = new StackPanel { Spacing = 6 };
        // Wrapping keeps a long status message within the page width instead of clipping it.
        panel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(UserAccountViewModel.HardwareRuntimeStatus)),
        });
        return panel;
    }

    /// <summary>The connection editor: driver, name, endpoint, transport and the clear choice.</summary>
    private static Control BuildConnectionEditorContent()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.SlotDescription)) });
        // Drivers supplies the list, and the chosen entry writes back to Driver two-way. Each
        // entry renders its Label through a template built once per item.
        panel.Children.Add(new ComboBox
        {
            Classes = { "input" },
            PlaceholderText = "Choose a driver type",
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.Drivers)),
            [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.Driver)) { Mode = BindingMode.TwoWay },
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<HardwareDriverChoice>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(HardwareDriverChoice.Label)) }),
        });
        // Field puts a label over a two-way TextBox. Port and Baud rate are plain text boxes as
        // well, so the baud rate reaches the view model as text in BaudText.
        panel.Children.Add(Field("Name", nameof(HardwareConnectionEditorViewModel.Name)));
        panel.Children.Add(Field("Endpoint", nameof(HardwareConnectionEditorViewModel.Endpoint)));
        panel.Children.Add(new TextBlock { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.EndpointHint)) });
        panel.Children.Add(Field("Mode", nameof(HardwareConnectionEditorViewModel.Mode)));
        panel.Children.Add(Field("Port", nameof(HardwareConnectionEditorViewModel.Port)));
        panel.Children.Add(Field("Baud rate", nameof(HardwareConnectionEditorViewModel.BaudText)));
        panel.Children.Add(new TextBlock { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.TransportModeHint)) });
        var checks = new WrapPanel();
        checks.Children.Add(Check("Enabled", nameof(HardwareConnectionEditorViewModel.Enabled)));
        checks.Children.Add(Check("Primary", nameof(HardwareConnectionEditorViewModel.Primary)));
        checks.Children.Add(Check("Connect automatically", nameof(HardwareConnectionEditorViewModel.AutoConnect)));
        var clear = Check("Clear this slot", nameof(HardwareConnectionEditorViewModel.Clear));
        // The indexer sets visibility after Check returns, because Check sets none. As a result,
        // Clear this slot appears only while IsExisting is true.
        clear[!Visual.IsVisibleProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.IsExisting));
        checks.Children.Add(clear);
        panel.Children.Add(checks);
        panel.Children.Add(new TextBlock { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.CapabilityMessage)) });
        panel.Children.Add(new TextBlock { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(HardwareConnectionEditorViewModel.Preview)) });
        // The template's root is this card Border, not the panel itself.
        return new Border { Classes = { "card" }, Child = panel };

        // These local helpers are static, so they capture no state, and each call builds new
        // controls.
        static Control Field(string label, string path)
        {
            var field = new StackPanel { Spacing = 2 };
            field.Children.Add(new TextBlock { Classes = { "label" }, Text = label });
            field.Children.Add(new TextBox { Classes = { "input" }, [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay } });
            return field;
        }

        // The right margin of 12 keeps the check boxes apart as the WrapPanel flows them onto new
        // lines when the width runs out.
        static CheckBox Check(string label, string path) =>
            new() { Content = label, Margin = new Thickness(0, 0, 12, 0), [!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding(path) { Mode = BindingMode.TwoWay } };
    }
}

/*
 * Builds each cab function entry in code: a toggle button for the item with a caption under it
 * explaining why the item is locked. Item state comes from bindings, while clicks reach the
 * surrounding view's command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// The factory ignores its arguments; the bindings below find the item through the data context
    /// of the control it builds.
    /// </summary>
    public static FuncDataTemplate<CabFunctionButton> FunctionButtonTemplate { get; } =
        new FuncDataTemplate<CabFunctionButton>((_, _) => BuildFunctionButton());

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private static Control BuildFunctionButton()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 4, 4),
            MaxWidth = 260
        };

        var button = new ToggleButton();
        button.Classes.Add("fn");
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive"));
        // BoolConverters.Not turns IsLocked true into IsEnabled false.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsLocked") { Converter = BoolConverters.Not });
        button.Bind(ToolTip.TipProperty, new Binding("LockReason"));
        // The command belongs to the view's data context, so the binding climbs to the nearest
        // UserControl instead of using the item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.RunFunctionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(button);

        var reason = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        reason.Bind(TextBlock.TextProperty, new Binding("LockReason"));
        reason.Bind(Visual.IsVisibleProperty, new Binding("HasLockReason"));
        // The colour follows the "Rsp.Offline" resource and updates if that resource changes.
        reason.Bind(TextBlock.ForegroundProperty, reason.GetResourceObservable("Rsp.Offline"));
        panel.Children.Add(reason);

        return panel;
    }
}

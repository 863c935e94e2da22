using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>Cab UI: flat control, feedback, movement entry, and controlling assets.</summary>
public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// Loads the paired XAML; without this call the view shows nothing and no bindings exist.
    /// </summary>
    public EngineerCabView() => InitializeComponent();
}

/*
 * Creates the baggage panel view; its whole setup is the single InitializeComponent call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalBaggageView : UserControl
{
    public PhysicalBaggageView()
    {
        InitializeComponent();
    }
}

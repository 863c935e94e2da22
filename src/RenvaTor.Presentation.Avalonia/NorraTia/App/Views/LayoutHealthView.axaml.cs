/*
 * Avalonia user control that only loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Views;

public partial class LayoutHealthView : UserControl
{
    public LayoutHealthView()
    {
        // Loads the controls declared in the matching markup file.
        InitializeComponent();
    }
}

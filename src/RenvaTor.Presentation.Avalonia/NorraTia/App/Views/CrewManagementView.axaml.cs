/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class CrewManagementView : UserControl
{
    public CrewManagementView()
    {
        // Builds the child controls declared in the paired markup file.
        InitializeComponent();
    }
}

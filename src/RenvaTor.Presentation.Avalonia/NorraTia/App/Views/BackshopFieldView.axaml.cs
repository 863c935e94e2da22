/*
 * Avalonia user control whose constructor loads its paired XAML layout via InitializeComponent.
 */
using Avalonia.Controls;
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Views;

public partial class BackshopFieldView : UserControl
{
    public BackshopFieldView()
    {
        InitializeComponent();
    }
}

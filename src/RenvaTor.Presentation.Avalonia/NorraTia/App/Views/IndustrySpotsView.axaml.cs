/*
 * Avalonia user control whose code only loads its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class IndustrySpotsView : UserControl
{
    public IndustrySpotsView() => InitializeComponent();
}

using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// The Fleet Roster: the layout's rolling stock, one line each.
/// </summary>
public partial class RosterView : UserControl
{
    public RosterView()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// The resumable sessions, each with Resume and End.
/// </summary>
public partial class SessionListView : UserControl
{
    public SessionListView()
    {
        InitializeComponent();
    }
}

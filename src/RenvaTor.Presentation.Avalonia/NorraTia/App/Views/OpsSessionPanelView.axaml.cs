/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined content.
 */
namespace NorraTia.App.Views
{
    public partial class OpsSessionPanelView : Avalonia.Controls.UserControl
    {
        public OpsSessionPanelView()
        {
            InitializeComponent(true);
        }
    }
}

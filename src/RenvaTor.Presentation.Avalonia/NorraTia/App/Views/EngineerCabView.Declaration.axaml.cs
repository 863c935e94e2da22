using Avalonia.Controls;

namespace NorraTia.App.Views
{
    public partial class EngineerCabView : UserControl
    {
    }
}

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
}

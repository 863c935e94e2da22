using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// 角色面板。列表 Enter → PulseDigCommand。
/// </summary>
public partial class RolePanelView : UserControl
{
}

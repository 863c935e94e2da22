using Avalonia.Controls;

namespace NorraTia.App.Views;

public sealed partial class HardwareConnectionsView : UserControl;

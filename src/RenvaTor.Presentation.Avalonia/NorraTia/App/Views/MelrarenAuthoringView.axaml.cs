using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Melraren rules authoring: the conversation, the prompt and the proposal to confirm or discard.
/// </summary>
public partial class MelrarenAuthoringView : UserControl
{
    public MelrarenAuthoringView()
    {
        InitializeComponent();
    }
}

namespace NorraTia.App.ViewModels;

/// <summary>Which editor the layout editor screen is: the track layout, or the CTC panel.</summary>
public enum EditorMode
{
    LayoutEditor,
    PanelEditor,
}

namespace NorraTia.App.Navigation;

/// <summary>What choosing a desktop menu entry does.</summary>
public enum MenuCommandKind
{
    Navigate,
    InvokeAction,
    About,
    Website,
}

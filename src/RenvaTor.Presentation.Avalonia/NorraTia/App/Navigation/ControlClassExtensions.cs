using Avalonia;

namespace NorraTia.App.Navigation;

/// <summary>Style classes added as a control is built, so the styling chains onto its construction.</summary>
public static class ControlClassExtensions
{
    /// <summary>Adds the style class to the control and returns the control.</summary>
    public static T Class<T>(this T control, string name) where T : StyledElement
    {
        control.Classes.Add(name);
        return control;
    }
}

using Avalonia.Media;

namespace NorraTia.App.Services;

// Resolves preferences into ThemePalettes and exposes the current values.
public interface IInterfaceThemeProvider
{
    InterfacePreferences Current { get; }

    ThemePalette CurrentPalette { get; }

    /// <summary>
    /// Carries only EventArgs, so listeners must reread Current and CurrentPalette when it fires.
    /// </summary>
    event EventHandler? Changed;

    void Apply(InterfacePreferences preferences);
}

// Receives resolved palette entries; the Avalonia implementation writes DynamicResource keys.
public interface IThemeResourceSink
{
    void Set(string key, Color color);
}

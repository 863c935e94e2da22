/*
 * Holds the current interface preferences and their resolved palette, and publishes the palette as
 * application resources. Apply resolves the palette, writes every color through the sink, then
 * raises Changed; the constructor resolves the default palette but writes nothing.
 */
using Avalonia;
using Avalonia.Media;

namespace NorraTia.App.Services;

public sealed class ApplicationThemeResourceSink : IThemeResourceSink
{
    public void Set(string key, Color color)
    {
        var app = global::Avalonia.Application.Current;
        if (app is null)
        {
            return;
        }

        // Writes are posted to the UI dispatcher; if no Application exists yet, the color is
        // silently dropped.
        UiDispatch.Post(() => Write(app, key, color));
    }

    private static void Write(global::Avalonia.Application app, string key, Color color)
    {
        app.Resources[key] = new SolidColorBrush(color);
        // Each key gets a brush under its own name and the raw color under the name plus "Color".
        app.Resources[key + "Color"] = color;
    }
}

public sealed class InterfaceThemeProvider : IInterfaceThemeProvider
{
    private readonly IThemeResourceSink _sink;

    public InterfaceThemeProvider(IThemeResourceSink sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        Current = InterfacePreferences.Default;
        CurrentPalette = ThemePalettes.Resolve(Current.InterfaceStyle, Current.PhosphorColor);
    }

    public InterfacePreferences Current { get; private set; }

    public ThemePalette CurrentPalette { get; private set; }

    public event EventHandler? Changed;

    public void Apply(InterfacePreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        Current = preferences;
        CurrentPalette = ThemePalettes.Resolve(preferences.InterfaceStyle, preferences.PhosphorColor);
        foreach (var (key, color) in CurrentPalette.ToResources())
        {
            _sink.Set(key, color);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}

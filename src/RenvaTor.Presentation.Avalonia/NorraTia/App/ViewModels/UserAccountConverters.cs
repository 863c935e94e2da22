/*
 * One-way value converters for account-setup bindings, where ConvertBack throws. One looks up a
 * brush in the application resources for the current theme variant, falling back to a fixed key
 * and then to white. The other replaces null or empty text with "Open slot". Each exposes a shared
 * static Instance for use from XAML.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;

namespace NorraTia.App.ViewModels;

/// <summary>Binds a XAML brush resource key string to the actual <see cref="IBrush"/> resource.</summary>
public sealed class BrushKeyConverter : IValueConverter
{
    public static readonly BrushKeyConverter Instance = new();
    private const string FallbackKey = "RspCream";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value becomes null here and so goes straight to the fallback brush.
        var key = value as string;
        var app = Avalonia.Application.Current;
        if (app is null)
        {
            // Without a running application there are no resources to search, so white is returned
            // directly.
            return Brushes.White;
        }

        // The lookup uses the application's actual theme variant so that theme-dependent brushes
        // resolve to the active theme's value; Default is used when none is set.
        var theme = app.ActualThemeVariant ?? ThemeVariant.Default;
        if (!string.IsNullOrWhiteSpace(key)
            && app.Resources.TryGetResource(key, theme, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        // This is reached when the key is blank, is missing from the resources, or names a
        // resource that is not a brush.
        if (app.Resources.TryGetResource(FallbackKey, theme, out var fallbackResource)
            && fallbackResource is IBrush fallback)
        {
            return fallback;
        }

        return Brushes.White;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Replaces empty open-slot labels with readable proposal text.</summary>
public sealed class OpenSlotLabelConverter : IValueConverter
{
    public static readonly OpenSlotLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value as string;
        // Only null or empty text is replaced; whitespace passes through unchanged, and non-string
        // values also give "Open slot".
        return string.IsNullOrEmpty(text) ? "Open slot" : text;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

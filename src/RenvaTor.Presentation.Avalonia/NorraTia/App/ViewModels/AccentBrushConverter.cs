/*
 * Turns bound values into brushes for Avalonia bindings. AccentBrushConverter uses a parsed color
 * string and otherwise falls back to the application's accent theme resource.
 * SeverityBandBrushConverter maps severity words onto three status brush resources. Both look
 * resources up under the application's current theme variant and return a fixed brush when no
 * application or matching brush exists. Neither converts back.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Data.Converters;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Input;

namespace NorraTia.App.ViewModels
{
    public sealed class AccentBrushConverter : IValueConverter
    {
        public static readonly AccentBrushConverter Instance = new();

        private const string FallbackKey = "Rsp.Accent";

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Null, blank or unparsable strings and non-string values skip this branch and fall
            // through to the theme lookup, so a bad color never throws.
            if (value is string s && !string.IsNullOrWhiteSpace(s) && Color.TryParse(s, out var c))
                return new SolidColorBrush(c);

            var app = Avalonia.Application.Current;
            if (app is null) return Brushes.White;
            // Looking up under the active variant lets theme-specific dictionaries supply the
            // matching brush, with Default used when no variant is reported.
            var variant = app.ActualThemeVariant ?? ThemeVariant.Default;
            if (app.Resources.TryGetResource(FallbackKey, variant, out var res) && res is IBrush b) return b;
            return Brushes.White;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public sealed class SeverityBandBrushConverter : IValueConverter
    {
        public static readonly SeverityBandBrushConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Input is trimmed and lowercased first, so " Warning " yields "Rsp.Degraded";
            // non-strings and unlisted words give a null key.
            var key = (value as string)?.Trim().ToLowerInvariant() switch
            {
                "good" or "info" or "ok" or "clear" => "Rsp.Online",
                "warn" or "warning" or "caution" or "degraded" => "Rsp.Degraded",
                "stop" or "offline" or "critical" or "danger" => "Rsp.Offline",
                _ => null,
            };
            // Transparent here means an unknown severity draws no band at all.
            if (key is null) return Brushes.Transparent;
            var app = Avalonia.Application.Current;
            if (app is null) return Brushes.Transparent;
            var variant = app.ActualThemeVariant ?? ThemeVariant.Default;
            if (app.Resources.TryGetResource(key, variant, out var res) && res is IBrush b) return b;
            return Brushes.Transparent;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Bundles a realtime session service with an authority level into one immutable value.
    /// </summary>
    public sealed record OpsEnterOperateArgs(NorraTia.App.Services.IOpsSessionRealtime Realtime, NorraTia.Domain.Enums.RenvaTor.AuthorityLevel Authority);
}

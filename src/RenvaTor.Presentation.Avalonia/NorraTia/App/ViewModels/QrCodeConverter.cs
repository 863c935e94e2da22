using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Turns a QR matrix payload into an Avalonia <see cref="Bitmap"/> for the
/// Pairing Host's QR image. Quiet-zone convention: 10 modules per side.
/// </summary>
public sealed class QrCodeConverter : IValueConverter
{
    public static readonly QrCodeConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A blank payload gives no image rather than a QR code of empty text.
        if (value is not string payload || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        // Any encoding or decoding failure leaves the image empty instead of raising an error
        // through the binding.
        try
        {
            var png = QrPayloadEncoder.EncodePng(payload, 10);
            // An empty encoder result is treated as no image.
            if (png.Length == 0)
            {
                return null;
            }

            using var stream = new MemoryStream(png);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The binding is one-way; an image cannot be turned back into a payload.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using ZXing;
using ZXing.Common;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Shared ZXing decode of one camera frame's pixels. Threading is the caller's
/// job; this is thread-free pure decode.
/// </summary>
public static class QrCodeDecodeCore
{
    /// <summary>
    /// A new reader per decode, so concurrent calls share no reader.
    /// </summary>
    private static BarcodeReaderGeneric CreateReader() =>
        new()
        {
            AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true, PossibleFormats = new[] { BarcodeFormat.QR_CODE } }
        };

    // Plain luminance, with an inverted fallback.
    public static string? DecodeLuminance(byte[] luminance, int width, int height)
    {
        // Needs at least one byte per pixel.
        if (luminance is null || width <= 0 || height <= 0 || luminance.Length < width * height) return null;
        return Decode(new PlanarYUVLuminanceSource(luminance, width, height, 0, 0, width, height, false));
    }

    // RGBA32 frames.
    public static string? DecodeRgba(byte[] rgba, int width, int height)
    {
        // Four bytes per pixel, computed as long; 640×480 needs 1,228,800 bytes.
        if (rgba is null || width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4) return null;
        return Decode(new RGBLuminanceSource(rgba, width, height, RGBLuminanceSource.BitmapFormat.RGBA32));
    }

    private static string? Decode(LuminanceSource source)
    {
        try
        {
            var decoder = CreateReader();
            // The inverted retry catches light-on-dark codes. A decoder exception is reported as
            // null, just like a miss.
            return (decoder.Decode(source) ?? decoder.Decode(source.invert()))?.Text;
        }
        catch (Exception) { return null; }
    }
}

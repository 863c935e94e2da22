using System;
using QRCoder;

namespace NorraTia.App.Services;

/// <summary>
/// Turns the pinned host's QR payload string into displayable PNG bytes. This class only renders the payload, never builds or interprets it.
/// </summary>
public static class QrPayloadEncoder
{
    public static byte[] EncodePng(string payload, int pixelsPerModule = 10)
    {
        // A blank payload gives a zero-length array instead of an image, and callers must treat
        // that as "no code".
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Array.Empty<byte>();
        }
        using var generator = new QRCodeGenerator();
        // Level Q lets a scan recover when roughly a quarter of the code is damaged or covered.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule);
    }
}

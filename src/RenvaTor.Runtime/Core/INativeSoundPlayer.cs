/*
 * Starts playing a file path with a content type, and maps a content type to a string through
 * Unavailable.
 */
namespace RenvaTor.Runtime.Core;

internal interface INativeSoundPlayer
{
    string Unavailable(string contentType);

    NativeSoundPlayStart Start(string path, string contentType);
}

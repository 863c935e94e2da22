namespace RenvaTor.Runtime.Core;

/// <summary>
/// The automation source documents a layout definition was read from, kept as the exact bytes that
/// were parsed: the automation objects and the fast clock (each absent when the package has none).
/// </summary>
internal sealed record AutomationSourceDocuments(ReadOnlyMemory<byte>? AutomationObjects, ReadOnlyMemory<byte>? FastClock)
{
    /// <summary>The arrays are copied, so later changes to the caller's buffers do not reach here.</summary>
    internal static AutomationSourceDocuments Capture(byte[]? automationObjects, byte[]? fastClock) =>
        new(automationObjects is null ? null : automationObjects.ToArray(),
            fastClock is null ? null : fastClock.ToArray());
}

/*
 * Defines result records for native ops realtime calls and a stream wrapper that owns both the
 * frame stream and the response object. Disposing the wrapper disposes the frames first and then
 * the response.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;





namespace RenvaTor.Presentation.Accounts;









public sealed record NativeOpsRealtimeOutcome(
    string Outcome,
    JsonElement? Result,
    string? Reason);













public sealed record NativeOpsRealtimeAttachment(
    NativeOpsRealtimeStream? Stream,
    string? Refusal,
    bool Absent);












public sealed class NativeOpsRealtimeStream : IAsyncDisposable
{
    private readonly IDisposable _response;

    public NativeOpsRealtimeStream(
        Stream frames,
        IDisposable response)
    {
        _response = response;
        Frames = frames;
    }

    public Stream Frames { get; }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await Frames.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // This sits in finally so that the response is still disposed when disposing the
            // frames throws.
            _response.Dispose();
        }
    }
}

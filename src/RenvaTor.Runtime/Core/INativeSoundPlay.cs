/*
 * Disposable sound playback that reports whether it is playing and can be stopped.
 */
namespace RenvaTor.Runtime.Core;

internal interface INativeSoundPlay : IDisposable
{
    bool Playing { get; }

    void Stop();
}

/*
 * Pauses a node benchmark for a duration, labelled by pause kind and probe name, and takes a
 * cancellation token.
 */
namespace RenvaTor.Runtime.Core;

internal interface INodeBenchmarkPacer
{
    void Pause(NodeBenchmarkPause kind, string probe, TimeSpan duration, CancellationToken cancellation);
}

/*
 * Drives a realtime ops link by attaching, sending a named command with string-keyed arguments,
 * and answering an invocation by its id.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace RenvaTor.Presentation.Accounts;

public interface INativeOpsRealtimeClient
{
    string MirrorUrl { get; }

    /// <summary>
    /// lastEventId is nullable, so a caller can attach without a prior event id.
    /// </summary>
    Task<NativeOpsRealtimeAttachment> AttachAsync(
        string? lastEventId,
        CancellationToken cancellationToken = default);

    Task<NativeOpsRealtimeOutcome> SendCommandAsync(
        string op,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken cancellationToken = default);

    Task<NativeOpsRealtimeOutcome> AnswerInvocationAsync(
        string invocationId,
        object? result,
        string? error,
        CancellationToken cancellationToken = default);
}

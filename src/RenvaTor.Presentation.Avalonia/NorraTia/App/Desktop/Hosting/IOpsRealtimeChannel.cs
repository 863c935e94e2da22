namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// One realtime channel to the ops mirror: handlers registered by method name, and invocations that
/// carry their arguments as a list and answer with an untyped result.
/// </summary>
internal interface IOpsRealtimeChannel : IAsyncDisposable
{
    /// <summary>Opens the channel; inbound frames reach the registered handlers until it is disposed.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Raised once when the channel's stream ends or fails after it started; the exception is null for a clean end.</summary>
    event Action<Exception?>? Closed;

    IDisposable On(string methodName, Type[] parameterTypes, Func<IReadOnlyList<object?>, Task<object?>> handler);

    Task<object?> InvokeCoreAsync(string methodName, Type? returnType, object?[] args, CancellationToken cancellationToken = default);
}

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// One realtime channel to the ops mirror: handlers registered by method name, and invocations that
/// carry their arguments as a list and answer with an untyped result.
/// </summary>
internal interface IOpsRealtimeChannel
{
    IDisposable On(string methodName, Type[] parameterTypes, Func<IReadOnlyList<object?>, Task<object?>> handler);

    Task<object?> InvokeCoreAsync(string methodName, Type? returnType, object?[] args, CancellationToken cancellationToken = default);
}

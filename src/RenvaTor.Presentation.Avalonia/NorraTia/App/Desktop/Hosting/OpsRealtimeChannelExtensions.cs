/*
 * Adapts strongly typed handlers and calls to a channel that speaks only in object arrays and
 * runtime types. For subscriptions, each On overload hands the channel the parameter types in
 * declaration order. When a message arrives, it unpacks the channel's argument list by position
 * with Arg and calls the typed delegate. For calls, each InvokeAsync overload packs its arguments
 * into an array and passes either null or typeof(TResult) as the result type. Cast then narrows
 * whatever object comes back. No state is kept here, so every subscription's lifetime is governed
 * by the IDisposable the channel returns.
 */
namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Typed extension surface over the object-array–based <see cref="IOpsRealtimeChannel"/>:
/// generic <c>On</c> and <c>InvokeAsync</c> overloads that funnel every call through the
/// channel's <c>On(methodName, Type[], handler)</c> and
/// <c>InvokeCoreAsync(methodName, Type, args, ct)</c> members.
/// </summary>
internal static class OpsRealtimeChannelExtensions
{
    // ── On<T…> ────────────────────────────────────────────────────────────

    public static IDisposable On<T1>(this IOpsRealtimeChannel channel, string methodName, Action<T1> handler)
        => channel.On(methodName, [typeof(T1)], args =>
        {
            // Arg never throws. A missing or wrongly typed entry reaches the handler as default,
            // so a reference parameter gets null and an int gets 0.
            handler(Arg<T1>(args, 0));
            // A void handler has nothing to send back, so it is fitted to the channel's
            // asynchronous callback shape with an already-completed null result.
            return Task.FromResult<object?>(null);
        });

    /// <summary>
    /// The Type array and the Arg indexes must stay in the same order. Reordering one without the
    /// other would hand values to the wrong parameters.
    /// </summary>
    public static IDisposable On<T1, T2>(this IOpsRealtimeChannel channel, string methodName, Action<T1, T2> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2)], args =>
        {
            handler(Arg<T1>(args, 0), Arg<T2>(args, 1));
            return Task.FromResult<object?>(null);
        });

    public static IDisposable On<T1, T2, T3>(this IOpsRealtimeChannel channel, string methodName, Action<T1, T2, T3> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3)], args =>
        {
            handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2));
            return Task.FromResult<object?>(null);
        });

    public static IDisposable On<T1, T2, T3, T4>(this IOpsRealtimeChannel channel, string methodName, Action<T1, T2, T3, T4> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3), typeof(T4)], args =>
        {
            handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2), Arg<T4>(args, 3));
            return Task.FromResult<object?>(null);
        });

    public static IDisposable On<T1, T2, T3, T4, T5>(this IOpsRealtimeChannel channel, string methodName, Action<T1, T2, T3, T4, T5> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)], args =>
        {
            handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2), Arg<T4>(args, 3), Arg<T5>(args, 4));
            return Task.FromResult<object?>(null);
        });

    /// <summary>
    /// A result-returning handler is awaited and its value boxed to object? for the channel.
    /// ConfigureAwait(false) avoids resuming on a captured context such as the UI thread.
    /// </summary>
    public static IDisposable On<T1, TResult>(
        this IOpsRealtimeChannel channel,
        string methodName,
        Func<T1, Task<TResult>> handler)
        => channel.On(methodName, [typeof(T1)], async args => (object?)await handler(Arg<T1>(args, 0)).ConfigureAwait(false));

    public static IDisposable On<T1, T2, TResult>(
        this IOpsRealtimeChannel channel,
        string methodName,
        Func<T1, T2, Task<TResult>> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2)], async args => (object?)await handler(Arg<T1>(args, 0), Arg<T2>(args, 1)).ConfigureAwait(false));

    public static IDisposable On<T1, T2, T3, TResult>(
        this IOpsRealtimeChannel channel,
        string methodName,
        Func<T1, T2, T3, Task<TResult>> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3)], async args => (object?)await handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2)).ConfigureAwait(false));

    public static IDisposable On<T1, T2, T3, T4, TResult>(
        this IOpsRealtimeChannel channel,
        string methodName,
        Func<T1, T2, T3, T4, Task<TResult>> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3), typeof(T4)], async args => (object?)await handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2), Arg<T4>(args, 3)).ConfigureAwait(false));

    /// <summary>
    /// Five parameters is the widest form. A method needing more must be registered through
    /// channel.On directly.
    /// </summary>
    public static IDisposable On<T1, T2, T3, T4, T5, TResult>(
        this IOpsRealtimeChannel channel,
        string methodName,
        Func<T1, T2, T3, T4, T5, Task<TResult>> handler)
        => channel.On(methodName, [typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)], async args => (object?)await handler(Arg<T1>(args, 0), Arg<T2>(args, 1), Arg<T3>(args, 2), Arg<T4>(args, 3), Arg<T5>(args, 4)).ConfigureAwait(false));

    /// <summary>
    /// Example for On&lt;string, int&gt; with args ["abc"]: index 0 yields "abc", and index 1 is
    /// not below Count 1, so it yields 0. A boxed long at an int slot also fails the pattern test
    /// and yields 0.
    /// </summary>
    private static T Arg<T>(IReadOnlyList<object?> args, int index)
        => index < args.Count && args[index] is T typed ? typed : default!;

    // ── InvokeAsync / InvokeCoreAsync ─────────────────────────────────────

    public static Task InvokeAsync(this IOpsRealtimeChannel channel, string methodName, CancellationToken cancellationToken = default)
        => channel.InvokeCoreAsync(methodName, null, [], cancellationToken);

    /// <summary>
    /// The untyped overloads pass null as the result type. They return the call's task only as a
    /// plain Task, so any value the channel produces is discarded.
    /// </summary>
    public static Task InvokeAsync(this IOpsRealtimeChannel channel, string methodName, object? arg1, CancellationToken cancellationToken = default)
        => channel.InvokeCoreAsync(methodName, null, [arg1], cancellationToken);

    public static Task InvokeAsync(this IOpsRealtimeChannel channel, string methodName, object? arg1, object? arg2, CancellationToken cancellationToken = default)
        => channel.InvokeCoreAsync(methodName, null, [arg1, arg2], cancellationToken);

    public static Task InvokeAsync(this IOpsRealtimeChannel channel, string methodName, object? arg1, object? arg2, object? arg3, CancellationToken cancellationToken = default)
        => channel.InvokeCoreAsync(methodName, null, [arg1, arg2, arg3], cancellationToken);

    /// <summary>
    /// The result type is given to the channel as typeof(TResult), and the awaited object is
    /// narrowed by Cast.
    /// </summary>
    public static async Task<TResult?> InvokeAsync<TResult>(this IOpsRealtimeChannel channel, string methodName, CancellationToken cancellationToken = default)
        => Cast<TResult>(await channel.InvokeCoreAsync(methodName, typeof(TResult), [], cancellationToken).ConfigureAwait(false));

    public static async Task<TResult?> InvokeAsync<TResult>(this IOpsRealtimeChannel channel, string methodName, object? arg1, CancellationToken cancellationToken = default)
        => Cast<TResult>(await channel.InvokeCoreAsync(methodName, typeof(TResult), [arg1], cancellationToken).ConfigureAwait(false));

    public static async Task<TResult?> InvokeAsync<TResult>(this IOpsRealtimeChannel channel, string methodName, object? arg1, object? arg2, CancellationToken cancellationToken = default)
        => Cast<TResult>(await channel.InvokeCoreAsync(methodName, typeof(TResult), [arg1, arg2], cancellationToken).ConfigureAwait(false));

    public static async Task<TResult?> InvokeAsync<TResult>(this IOpsRealtimeChannel channel, string methodName, object? arg1, object? arg2, object? arg3, CancellationToken cancellationToken = default)
        => Cast<TResult>(await channel.InvokeCoreAsync(methodName, typeof(TResult), [arg1, arg2, arg3], cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Array overload for callers that build the argument list themselves.
    /// </summary>
    public static Task InvokeCoreAsync(this IOpsRealtimeChannel channel, string methodName, object?[] args, CancellationToken cancellationToken = default)
        => channel.InvokeCoreAsync(methodName, null, args, cancellationToken);

    /// <summary>
    /// The caller's array is forwarded unchanged, so its length and order must match the Hub
    /// method's parameters.
    /// </summary>
    public static async Task<TResult?> InvokeCoreAsync<TResult>(this IOpsRealtimeChannel channel, string methodName, object?[] args, CancellationToken cancellationToken = default)
        => Cast<TResult>(await channel.InvokeCoreAsync(methodName, typeof(TResult), args, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// A null or mismatched value becomes default. For an int TResult, a null reply therefore comes
    /// back as 0, indistinguishable from a real zero unless TResult is a nullable type.
    /// </summary>
    private static TResult? Cast<TResult>(object? value)
        => value is TResult typed ? typed : default;
}
